/*
 * Tests PhotonPixHub and its boards through StubBoards. The hub lists boards by serial number,
 * writes DAC settings into the board state, ramps high voltage over time, drops boards that stop
 * answering and skips boards another hub holds open. HighVoltageRamp and ParseSerialNumber are
 * tested on their own, and the simulator hub supplies six boards without any plugged hardware.
 */
using Dravario.DAQ.PhotonPix;
using Dravario.DAQ.PhotonPix.Hardware;
using Dravario.DAQ.PhotonPix.Testing;
using Dravario.FTDI;

namespace PhotonPixControl.Tests.Ftdi;

[Collection("FTDI stand-in")]
public class PhotonPixTests
{
    private const string Board = "PhotonPix B431-A234";

    [Fact]
    public void HubNamesBoardsByTheirSerialAndWritesTheDacs()
    {
        var boards = new StubBoards();
        boards.Plug(Board);
        boards.Plug("PhotonPix a100-b200");
        using var hub = new PhotonPixHub();

        hub.UpdatePhotonPixList();
        // Serials are upper-cased and the list is sorted, so the board plugged second comes first.
        Assert.Equal(new[] { "A100-B200", "B431-A234" }, hub.PhotonPixList.Select(p => p.SerialNumber));
        var pix = hub.PhotonPixList[1];

        pix.Threshold = 1700;
        // Only the low 12 bits are kept, so 0x1ABC becomes 0xABC both on the board and when read
        // back.
        pix.ZeroCross = 0x1ABC;
        pix.PhotocathodeOn = true;
        pix.HighVoltage = 1200;

        var state = boards.State(Board);
        Assert.Equal(1700, state["threshold"]);
        Assert.Equal(0xABC, state["zero_cross"]);
        Assert.Equal(0xABC, pix.ZeroCross);
        Assert.Equal(1, state["photocathode"]);
        // high voltage goes through its ramp: 1200 codes take about 1.5 s
        Assert.InRange(state.GetValueOrDefault("high_voltage"), 0, 100);
        // HighVoltage reports the target while the board value still lags behind.
        Assert.Equal(1200, pix.HighVoltage);

        // The 1.6 s sleep covers the ramp, but the value reaches the board only when
        // AdvanceHighVoltage runs.
        Thread.Sleep(1600);
        pix.AdvanceHighVoltage();
        Assert.Equal(1200, boards.State(Board)["high_voltage"]);
        Assert.Equal(1200, pix.HighVoltageNow);

        Assert.True(pix.AlarmOff);
        boards.Plug(Board, "alarm");
        Assert.False(pix.AlarmOff);
    }

    [Fact]
    public void HubDropsAnUnpluggedBoardAndReopensAReplug()
    {
        var boards = new StubBoards();
        boards.Plug(Board);
        using var hub = new PhotonPixHub();
        hub.UpdatePhotonPixList();
        var pix = Assert.Single(hub.PhotonPixList);

        hub.UpdatePhotonPixList();
        // An update with nothing changed keeps the same board object.
        Assert.Same(pix, Assert.Single(hub.PhotonPixList));

        boards.Unplug(Board);
        // This write fails because the board is gone.
        pix.Threshold = 5;
        // the failed write lets the next update enumerate at once
        hub.UpdatePhotonPixList();
        Assert.Empty(hub.PhotonPixList);

        boards.Plug(Board);
        // UpdatePixList takes the enumeration from the caller, and the replugged board is reopened
        // as a new object.
        hub.UpdatePixList(FtDeviceInfo.EnumerateDevices());
        var replugged = Assert.Single(hub.PhotonPixList);
        Assert.NotSame(pix, replugged);
        replugged.Threshold = 42;
        Assert.Equal(42, boards.State(Board)["threshold"]);
    }

    [Fact]
    public void HubSkipsABoardItCannotOpen()
    {
        var boards = new StubBoards();
        boards.Plug(Board);
        // other opens the board first, so hub cannot open it and leaves it out of its list.
        using var other = new PhotonPixHub();
        other.UpdatePhotonPixList();
        using var hub = new PhotonPixHub();

        hub.UpdatePhotonPixList();

        Assert.Single(other.PhotonPixList);
        Assert.Empty(hub.PhotonPixList);
    }

    [Fact]
    public void HighVoltageRampClampsLimitsAndMovesWithTime()
    {
        var ramp = new HighVoltageRamp();
        var t0 = TimeSpan.FromSeconds(10);

        // SetTarget clamps 5000 to 4095; ?? 0 lets the check pass whether it returns a value to
        // write or null.
        Assert.Equal(0, ramp.SetTarget(5000, t0) ?? 0);
        Assert.Equal(4095, ramp.Target);
        // The ramp moves 819 codes per second, so 2 s gives 1638.
        Assert.Equal(1638, ramp.Advance(t0 + TimeSpan.FromSeconds(2)));
        // Advancing again at the same time changes nothing, and null means there is no new value
        // to write.
        Assert.Null(ramp.Advance(t0 + TimeSpan.FromSeconds(2)));
        // Reaching the top takes 4095 / 819 = 5 s, so the ramp is over by 6 s.
        Assert.Equal(4095, ramp.Advance(t0 + TimeSpan.FromSeconds(6)));
        Assert.False(ramp.IsRamping);

        ramp.Limit = 1000;
        // Lowering Limit leaves the current target where it is, and the next SetTarget clamps to
        // the new limit.
        Assert.Equal(4095, ramp.Target);
        var t1 = t0 + TimeSpan.FromSeconds(10);
        Assert.Null(ramp.SetTarget(3000, t1));
        Assert.Equal(1000, ramp.Target);
        // The ramp goes down at the same rate: 4095 - 819 after 1 s, and (4095 - 1000) / 819 ≈ 3.8
        // s to reach 1000, well before 9 s.
        Assert.Equal(4095 - 819, ramp.Advance(t1 + TimeSpan.FromSeconds(1)));
        Assert.Equal(1000, ramp.Advance(t1 + TimeSpan.FromSeconds(9)));

        ramp.Limit = -5;
        // A negative limit clamps to 0.
        Assert.Equal(0, ramp.Limit);
    }

    [Fact]
    public void ParseSerialNumberFindsTheFirstSerial()
    {
        // A serial is four characters, a hyphen and four more, taken from anywhere in the text and
        // upper-cased.
        Assert.Equal("B431-A234", Utils.ParseSerialNumber("PhotonPix b431-a234 A"));
        Assert.Equal("C100-D200", Utils.ParseSerialNumber("xC100-D200-E300"));
        // Three characters before the hyphen, or three after it, give an empty string.
        Assert.Equal("", Utils.ParseSerialNumber("PhotonPix B43-A234"));
        Assert.Equal("", Utils.ParseSerialNumber("B431-A23"));
    }

    [Fact]
    public void SimulatorHubStartsWithItsBoardsAndRampsHighVoltage()
    {
        var hub = new CrazyFuckerHub();
        hub.UpdatePhotonPixList();

        Assert.Equal(6, hub.PhotonPixList.Count);
        var sim = hub.PhotonPixList[0];
        Assert.Equal("Run-Sim", sim.SerialNumber);
        // The first simulated board has no current high voltage until a ramp starts.
        Assert.Null(sim.HighVoltageNow);

        sim.HighVoltageLimit = 100;
        // The limit of 100 clamps the requested 200.
        sim.HighVoltage = 200;
        Thread.Sleep(200);
        sim.AdvanceHighVoltage();
        Assert.Equal(100, sim.HighVoltage);
        Assert.Equal(100, sim.HighVoltageNow);
    }
}
