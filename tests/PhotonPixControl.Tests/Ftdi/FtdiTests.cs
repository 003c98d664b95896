/*
 * Tests FTDI enumeration and the four-interface FT4222 chip wrapper, with StubBoards plugging and
 * unplugging boards and exposing their state. Each plugged board shows up as four interfaces, A to
 * D, at consecutive location ids. Ft4222CnfMode1.Find groups these into chips, and opening a chip
 * opens all four. The tests also cover FtStream reads and writes and the length rules of
 * FtProgramData.
 */
using Dravario.FTDI;
using Dravario.FTDI.Devices;

namespace PhotonPixControl.Tests.Ftdi;

/// <summary>
/// Sharing this collection with PhotonPixTests keeps the board setups of the two classes from
/// running at the same time.
/// </summary>
[Collection("FTDI stand-in")]
public class FtdiTests
{
    [Fact]
    public void EnumerationListsTheFourInterfacesOfEachBoard()
    {
        var boards = new StubBoards();
        boards.Plug("PhotonPix B431-A234");
        boards.Plug("PhotonPix C100-D200");

        var devices = FtDeviceInfo.EnumerateDevices();

        // Two boards with four interfaces each give 8 entries, indexed 0 to 7.
        Assert.Equal(8, devices.Count);
        var first = devices.Where(d => d.Description.StartsWith("PhotonPix B431-A234")).ToList();
        Assert.Equal(new[] { "A", "B", "C", "D" }, first.Select(d => d.Description[^1..]));
        Assert.Equal(Enumerable.Range((int)first[0].LocId, 4).Select(l => (uint)l), first.Select(d => d.LocId));
        Assert.All(devices, d => Assert.True(d.IsClosed && d.IsHighSpeed));
        Assert.Equal(Enumerable.Range(0, 8), devices.Select(d => d.Index));

        var viaInterface = FtDeviceEnumerator.Instance.EnumerateDevices();
        Assert.Equal(devices.Select(d => d.Description), viaInterface.Select(d => d.Description));

        // the same device at another location is equal and hashes alike
        Assert.Single(new HashSet<FtDeviceInfo> { Info("X A", 0x10), Info("X A", 0x20) });
    }

    /// <summary>
    /// Sets only the description and location, the two fields these tests vary.
    /// </summary>
    private static FtDeviceInfo Info(string description, uint location) => new() { Description = description, LocId = location };

    [Fact]
    public void FindKeepsOnlyCompleteChips()
    {
        var infos = new[]
        {
            Info("Good A", 0x10), Info("Good B", 0x11), Info("Good C", 0x12), Info("Good D", 0x13),
            Info("Partial A", 0x20), Info("Partial B", 0x21), Info("Partial D", 0x23),
            Info("Moved A", 0x30), Info("Moved B", 0x31), Info("Moved C", 0x35), Info("Moved D", 0x33),
            Info("Other", 0x40),
        };

        // Only Good passes: Partial lacks C, Moved has C at 0x35 instead of 0x32 so its locations
        // are not consecutive, and Other stands alone.
        var chip = Assert.Single(Ft4222CnfMode1.Find(infos));

        Assert.Equal(new[] { "Good A", "Good B", "Good C", "Good D" },
            new[] { chip.A, chip.B, chip.C, chip.D }.Select(i => i.Description));
    }

    [Fact]
    public void OpenChipShowsInTheEnumerationDrivesItsGpiosAndOpensByDescription()
    {
        var boards = new StubBoards();
        boards.Plug("PhotonPix B431-A234");
        var info = Assert.Single(Ft4222CnfMode1.Find(FtDeviceInfo.EnumerateDevices()));

        using (var chip = new Ft4222CnfMode1(info))
        {
            var listed = FtDeviceInfo.EnumerateDevices();
            // Opening the chip opens all four interfaces, and the enumeration shows every one of
            // them as open.
            Assert.All(listed, d => Assert.True(d.IsOpen));
            Assert.Equal(chip.DeviceC.Handle, listed.Single(d => d.Description.EndsWith('C')).FtHandle);

            // GPIO 2 on interface D drives the photocathode, as the state check below shows, and
            // GPIO 3 reads the alarm.
            chip.DeviceD.WriteGpio(2, true);
            Assert.False(chip.DeviceD.ReadGpio(3));
            // Plugging the board again with "alarm" raises GPIO 3 on the chip that is already
            // open.
            boards.Plug("PhotonPix B431-A234", "alarm");
            Assert.True(chip.DeviceD.ReadGpio(3));
            Assert.Equal(1, boards.State("PhotonPix B431-A234")["photocathode"]);
        }

        Assert.All(FtDeviceInfo.EnumerateDevices(), d => Assert.True(d.IsClosed));

        // with interface B held elsewhere the chip does not open, and A is closed again
        using (Ft4222Device.OpenByLocation(info.B))
            Assert.ThrowsAny<Exception>(() => new Ft4222CnfMode1(info));
        // A failed open leaves no interface open, A included.
        Assert.All(FtDeviceInfo.EnumerateDevices(), d => Assert.True(d.IsClosed));

        // Open takes the serial part of the description.
        using var byIndex = Ft4222CnfMode1.Open("B431-A234");
        Assert.Equal("PhotonPix B431-A234 B", byIndex.DeviceB.Info.Description);
    }

    [Fact]
    public void FtStreamWritesThenReads()
    {
        var boards = new StubBoards();
        boards.Plug("PhotonPix B431-A234");
        using var device = Ft4222Device.OpenByIndex(0);
        using var stream = new FtStream(device) { ReadTimeout = 100, WriteTimeout = 200 };

        stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
        var buffer = new byte[8];
        // Asked for 6 bytes at offset 2, Read returns the 4 written bytes and leaves the rest of
        // the buffer zero.
        int read = stream.Read(buffer, 2, 6);

        Assert.Equal(4, read);
        Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 4, 0, 0 }, buffer);
        // With nothing left to read, Read returns 0 within ReadTimeout instead of blocking.
        Assert.Equal(0, stream.Read(buffer, 0, 8));
    }

    [Fact]
    public void ProgramDataValidationRules()
    {
        Assert.True(new FtProgramData { Manufacturer = "Dravario", Description = "PhotonPix B431-A234", SerialNumber = "B431" }.IsValid);

        // A 15-character serial number is too long.
        var longSerial = new FtProgramData { SerialNumber = new string('1', 15) };
        Assert.Contains("serial number", Assert.ThrowsAny<Exception>(longSerial.Validate).Message);

        // 20 + 19 = 39 characters fail, while 19 + 19 = 38 on the next line pass.
        var longNames = new FtProgramData { Manufacturer = new string('m', 20), Description = new string('d', 19) };
        Assert.Contains("40", Assert.ThrowsAny<Exception>(longNames.Validate).Message);
        Assert.True(new FtProgramData { Manufacturer = new string('m', 19), Description = new string('d', 19) }.IsValid);

        // The four strings add up to 10 + 60 + 10 + 14 = 94 characters and are rejected as a
        // whole.
        var tooMuch = new FtProgramData
        {
            Manufacturer = new string('m', 10),
            ManufacturerId = new string('i', 60),
            Description = new string('d', 10),
            SerialNumber = new string('s', 14),
        };
        Assert.Contains("96", Assert.ThrowsAny<Exception>(tooMuch.Validate).Message);
    }
}
