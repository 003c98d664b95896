using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.Base.Utils;
using Dravario.Proto.DAQ.PhotonPixV1;
using Dravario.UI.Controls;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using PhotonPixControl.Configuration;
using PhotonPixControl.Models;
using PhotonPixControl.ViewModels;
using PhotonPixControl.Views;
using PhotonPixControl.Tests.Ftdi;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PhotonPixControl.Tests.App;

/// <summary>
/// The program's jobs through the real App on its desktop path: its view model, its window and its
/// remote endpoint, over the FTDI stand-in's boards.
/// </summary>
[Collection("FTDI stand-in")]
[TestCaseOrderer("PhotonPixControl.Tests.App.ExitLastOrderer", "PhotonPixControl.Tests")]
public class AppTests
{
    private const string Left = "PhotonPix B431-A234";
    private const string Other = "PhotonPix A999-A999";

    private static MainViewModel Vm => Ioc.Default.GetRequiredService<MainViewModel>();
    private static PhotonPixControlConfiguration Config => Ioc.Default.GetRequiredService<PhotonPixControlConfiguration>();

    private static PhotonPixRowEntry? Row(string serial, MainViewModel? vm = null) =>
        (vm ?? Vm).Detectors.FirstOrDefault(d => d.Description == serial);

    private static bool Connected(string serial) => Row(serial)?.Connected == true;

    /// <summary>
    /// Lets the UI thread run until the condition holds (the view model ticks every 100 ms).
    /// </summary>
    private static async Task Pump(Func<bool> condition, int milliseconds = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.UtcNow < until)
            await Task.Delay(20);
        Assert.True(condition(), "timed out");
    }

    /// <summary>
    /// Runs the UI thread until the task has ended, for a test that cannot await.
    /// </summary>
    private static void RunUntilDone(Task task)
    {
        var frame = new DispatcherFrame();
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
        Dispatcher.UIThread.PushFrame(frame);
        task.GetAwaiter().GetResult();
    }

    private static bool Sorted => Vm.Detectors.Select(d => d.Description)
        .SequenceEqual(Vm.Detectors.Select(d => d.Description).Order(StringComparer.Ordinal));

    /// <summary>
    /// Unplugs every board, then plugs these in, and waits until their rows are up and sorted.
    /// </summary>
    private static async Task<StubBoards> Plug(params string[] names)
    {
        Vm.CloseActiveDetector();
        var boards = new StubBoards();
        // until the hub itself has let go of the earlier boards
        await Pump(() => !Vm.HasAtLeastOneDetector && Vm.Detectors.All(d => !d.Connected));
        foreach (var name in names) boards.Plug(name);
        await Pump(() => names.All(n => Connected(n[10..])) && Sorted);
        return boards;
    }

    private static IClassicDesktopStyleApplicationLifetime Desktop =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>
    /// The window that App created, shown as the lifetime's Start shows it.
    /// </summary>
    private static MainWindow AppWindow()
    {
        var window = (MainWindow)Desktop.MainWindow!;
        window.Show();
        return window;
    }

    private static readonly Method<PhotonPixRemoteSettings, PhotonPixRemoteSettings> SyncMethod = new(
        MethodType.Unary, PhotonPixRemote.Descriptor.FullName, "Sync",
        Marshallers.Create(m => m.ToByteArray(), PhotonPixRemoteSettings.Parser.ParseFrom),
        Marshallers.Create(m => m.ToByteArray(), PhotonPixRemoteSettings.Parser.ParseFrom));

    /// <summary>
    /// PhotonPixRemote.Sync as a remote client calls it, on the configured endpoint.
    /// </summary>
    private static async Task<PhotonPixRemoteSettings> Sync(PhotonPixRemoteSettings request)
    {
        using var channel = GrpcChannel.ForAddress($"http://{Config.remoteBind}:{Config.remotePort}");
        return await channel.CreateCallInvoker().AsyncUnaryCall(SyncMethod, null, new CallOptions(), request);
    }

    private static void Click(Window window, Control control)
    {
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
    }

    private static void Type(Window window, CommandTextBox box, string text)
    {
        box.Focus();
        box.SelectAll();
        window.KeyTextInput(text);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        window.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
    }

    private static void Press(Window window, Key key, PhysicalKey physicalKey)
    {
        window.KeyPress(key, RawInputModifiers.None, physicalKey, null);
        window.KeyRelease(key, RawInputModifiers.None, physicalKey, null);
    }

    private static CommandTextBox[] Editors(Window window) =>
        window.GetLogicalDescendants().OfType<CommandTextBox>().OrderBy(Grid.GetRow).ToArray();

    [AvaloniaFact]
    public void WindowOpensWithHeaderControlsSettingsAndTable()
    {
        var window = AppWindow();

        Assert.NotNull(window.GetLogicalDescendants().OfType<Image>().Single().Source);
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("All Photocathodes", texts);
        Assert.Contains("Master Alarm", texts);
        Assert.Single(window.GetLogicalDescendants().OfType<NonClickableToggleButton>());
        Assert.Equal(3, Editors(window).Length);
        Assert.Single(window.GetLogicalDescendants().OfType<CheckBox>());
        Assert.Equal(9, window.GetLogicalDescendants().OfType<DataGrid>().Single().Columns.Count);
    }

    [AvaloniaFact]
    public void ConfigurationIsOverlaidAndItsLimitsDerived()
    {
        // config.json, then the legacy state file, then state.json
        Assert.False(Config.TextFieldsScrollable);
        Assert.Equal("from state", Config.Detectors.First(d => d.Description == "E555-F666").Label);
        Assert.Equal(50153, Config.remotePort);
        Assert.Equal(new Dictionary<string, int> { ["B431-A234"] = 1000, ["C100-D200"] = 3000, ["E555-F666"] = 800 }, Config.HighVoltageLimits);

        var dir = Directory.CreateTempSubdirectory().FullName;
        var bad = Path.Combine(dir, "config.json");
        File.WriteAllText(bad, "{ \"Detectors\": [ oops");
        var defaults = new PhotonPixControlConfiguration();
        defaults.InterpolateFromConfigJSON(bad);
        Assert.Empty(defaults.Detectors);
        Assert.Equal(("localhost", 50053), (defaults.remoteBind, defaults.remotePort));

        File.WriteAllText(bad, "{ \"IgnorePhotocathodeSettingFromConfig\": true, \"remoteBind\": \"127.0.0.1\" }");
        defaults.InterpolateFromConfigJSON(bad);
        Assert.True(defaults.IgnorePhotocathodeSettingFromConfig);
        Assert.Equal("127.0.0.1", defaults.remoteBind);
    }

    [AvaloniaFact]
    public async Task TableShowsBoardsWithConfiguredValuesAndOfflineRows()
    {
        var boards = await Plug(Left, Other);

        var left = Row("B431-A234")!;
        Assert.True(left.LoadedFromConfig);
        Assert.Equal(1000, left.HighVoltageLimit);
        await Pump(() => boards.State(Left).GetValueOrDefault("high_voltage") == 1000);
        Assert.Equal(new Dictionary<string, int> { ["high_voltage"] = 1000, ["zero_cross"] = 1500, ["threshold"] = 1700, ["photocathode"] = 1 }, boards.State(Left));
        Assert.False(Row("A999-A999")!.LoadedFromConfig);

        var spare = Assert.Single(Vm.Detectors, d => d.Description == "E555-F666");
        Assert.False(spare.Connected);
        Assert.Equal((0.40, 900, 800), (spare.RowOpacity, spare.HighVoltage, spare.HighVoltageLimit));
        Assert.True(Sorted);

        boards.Unplug(Other);
        boards.Unplug(Left);
        await Pump(() => Row("A999-A999") == null && Row("B431-A234") is { Connected: false });
    }

    [AvaloniaFact]
    public async Task IgnorePhotocathodeSettingFromConfigLeavesTheBoardsPhotocathodeAlone()
    {
        Config.IgnorePhotocathodeSettingFromConfig = true;
        try
        {
            var boards = await Plug("PhotonPix C100-D200");
            await Pump(() => boards.State("PhotonPix C100-D200").GetValueOrDefault("threshold") == 200);
            Assert.Equal(0, boards.State("PhotonPix C100-D200")["photocathode"]);
            Assert.Null(Row("C100-D200")!.Controller!.PhotocathodeOn);
        }
        finally
        {
            Config.IgnorePhotocathodeSettingFromConfig = false;
        }
    }

    [AvaloniaFact]
    public async Task EditingTheSelectedDetectorWritesTheBoard()
    {
        var boards = await Plug(Left);
        var window = AppWindow();
        await Pump(() => Row("B431-A234")!.Threshold == 1700);
        window.GetLogicalDescendants().OfType<DataGrid>().Single().SelectedItem = Row("B431-A234");
        Assert.True(Vm.IsOpen);
        var (hv, z0, threshold) = (Editors(window)[0], Editors(window)[1], Editors(window)[2]);
        Assert.Equal("1700", threshold.Text);

        Type(window, hv, "1200");
        // the configured level caps high voltage at 1000
        await Pump(() => Vm.HvValue == 1000);
        Type(window, hv, "500");
        Type(window, threshold, "99999");
        z0.Focus();
        Press(window, Key.Up, PhysicalKey.ArrowUp);
        Press(window, Key.Down, PhysicalKey.ArrowDown);
        Press(window, Key.Down, PhysicalKey.ArrowDown);
        Assert.Equal("1400", z0.Text);

        // dragging up by two steps of 20 pixels
        var start = z0.TranslatePoint(new Point(10, 10), window)!.Value;
        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start - new Point(0, 45));
        window.MouseUp(start - new Point(0, 45), MouseButton.Left);
        Assert.Equal("1600", z0.Text);

        Click(window, window.GetLogicalDescendants().OfType<CheckBox>().Single());
        Assert.True(Vm.IsOpen);
        await Pump(() => boards.State(Left) is { } s && s["high_voltage"] == 500 && s["threshold"] == 4095
            && s["zero_cross"] == 1600 && s["photocathode"] == 0);
        Assert.Equal(4095, Row("B431-A234")!.Threshold);
    }

    [AvaloniaFact]
    public async Task EnterOutsideTheTextBoxesClosesTheDetector()
    {
        await Plug(Left, Other);
        var window = AppWindow();
        var grid = window.GetLogicalDescendants().OfType<DataGrid>().Single();
        grid.SelectedItem = Row("A999-A999");
        await Pump(() => Row("A999-A999")!.Active);

        grid.Focus();
        Press(window, Key.Enter, PhysicalKey.Enter);

        Assert.Null(Vm.SelectedDetector);
        Assert.False(Vm.IsOpen);
        Assert.Equal((0, 0, 0), (Vm.HvValue, Vm.Z0Value, Vm.LlValue));
        await Pump(() => !Row("A999-A999")!.Active);

        // an offline row closes the same way
        grid.SelectedItem = Row("E555-F666");
        await Pump(() => Row("E555-F666")!.Active);
        grid.Focus();
        Press(window, Key.Enter, PhysicalKey.Enter);
        Assert.Equal((null, 0), (Vm.CurrentDescription, Vm.HvValue));
        await Pump(() => !Row("E555-F666")!.Active);
    }

    [AvaloniaFact]
    public async Task AllPhotocathodesSwitchesEveryBoard()
    {
        var boards = await Plug(Left, Other);
        var window = AppWindow();
        var button = window.GetLogicalDescendants().OfType<ToggleButton>()
            .Single(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "All Photocathodes"));
        await Pump(() => button.IsEnabled);

        Click(window, button);
        Assert.Equal((1, 1), (boards.State(Left)["photocathode"], boards.State(Other)["photocathode"]));
        await Pump(() => button.IsChecked == true);

        Click(window, button);
        Assert.Equal((0, 0), (boards.State(Left)["photocathode"], boards.State(Other)["photocathode"]));
        await Pump(() => button.IsChecked == false && Vm.Detectors.All(d => !d.PhotoCathode));
    }

    [AvaloniaFact]
    public async Task MasterAlarmShowsTheBoardsAlarmsAndCannotBeClicked()
    {
        var boards = await Plug(Left, Other);
        var window = AppWindow();
        var alarm = window.GetLogicalDescendants().OfType<NonClickableToggleButton>().Single();
        await Pump(() => !Vm.MasterAlarm && alarm.IsEnabled);
        Click(window, alarm);
        Assert.False(alarm.IsChecked);

        boards.Plug(Other, "alarm");
        await Pump(() => Vm.MasterAlarm && alarm.IsChecked == true);
        Assert.True(Row("A999-A999")!.Alarm);
        Assert.False(Row("B431-A234")!.Alarm);
        Click(window, alarm);
        Assert.True(alarm.IsChecked);
    }

    /// <summary>
    /// Runs last (see ExitLastOrderer) and does not await: the lifetime's shutdown also ends the
    /// headless dispatcher, so nothing can resume on it afterwards.
    /// </summary>
    [AvaloniaFact]
    public void ExitWritesTheLiveValuesToStateJson()
    {
        RunUntilDone(Plug(Left));
        Vm.ApplyToDetector(Row("B431-A234")!, null, 321, 1234, null, "saved");
        RunUntilDone(Pump(() => Row("B431-A234")!.Threshold == 1234));

        Desktop.Shutdown();

        var restarted = new PhotonPixControlConfiguration();
        JsonSettingsStore.OverlayFromFile(TestAppBuilder.StatePath, restarted);
        var saved = restarted.Detectors.Single(d => d.Description == "B431-A234");
        Assert.Equal((321, 1234, "saved"), ((int)saved.ZeroCross, (int)saved.Threshold, saved.Label));
        Assert.Contains(restarted.Detectors, d => d.Description == "E555-F666");
    }

    [AvaloniaFact]
    public async Task RemoteSyncReturnsASnapshotAndAppliesSettings()
    {
        var boards = await Plug(Left, Other);

        var snapshot = await Sync(new PhotonPixRemoteSettings());
        Assert.Equal(new[] { "A999-A999", "B431-A234" }, snapshot.Detectors.Keys.Order());
        Assert.Equal(1000u, snapshot.Detectors["B431-A234"].HighVoltageLimit);
        Assert.Equal(1700u, snapshot.Detectors["B431-A234"].Threshold);
        Assert.False(snapshot.Detectors["A999-A999"].HasThreshold);

        var request = new PhotonPixRemoteSettings { AllPhotocathodesOn = true };
        request.Detectors["A999-A999"] = new PhotonPixDetectorSettings { HighVoltage = 300, Threshold = 1234, Label = "right" };
        await Sync(request);

        Assert.Equal("right", Row("A999-A999")!.Label);
        Assert.Equal((1234, 1), (boards.State(Other)["threshold"], boards.State(Left)["photocathode"]));
        await Pump(() => boards.State(Other)["high_voltage"] == 300);
        var after = await Sync(new PhotonPixRemoteSettings());
        Assert.Equal((300u, true), (after.Detectors["A999-A999"].HighVoltage, after.MasterPhotocathodesOn));
    }

    [AvaloniaFact]
    public async Task RemoteSyncRefusesABadRequestWhole()
    {
        var boards = await Plug(Left, Other);

        async Task Refused(string detector, PhotonPixDetectorSettings settings, string message)
        {
            var request = new PhotonPixRemoteSettings();
            request.Detectors["A999-A999"] = new PhotonPixDetectorSettings { Threshold = 7 };
            request.Detectors[detector] = settings;
            var error = await Assert.ThrowsAsync<RpcException>(() => Sync(request));
            Assert.Equal(StatusCode.InvalidArgument, error.StatusCode);
            Assert.Contains(message, error.Status.Detail);
        }

        await Refused("X000-X000", new(), "no detector 'X000-X000'");
        await Refused("B431-A234", new() { ZeroCross = 4096 }, "zero_cross: 0..4095");
        await Refused("B431-A234", new() { HighVoltage = 1001 }, "high_voltage: 0..1000");
        Assert.False(boards.State(Other).ContainsKey("threshold"));
    }

    [AvaloniaFact]
    public async Task RunSimInTheConfigurationStartsTheSimulator()
    {
        Config.Detectors.Add(new PhotonPixDetectorConfig { Description = "Run-Sim" });
        try
        {
            var simulated = new MainViewModel();
            await Pump(() => Row("Run-Sim", simulated) is { Connected: true, LoadedFromConfig: true } && Row("Cr23-Fu46", simulated) != null);
        }
        finally
        {
            Config.Detectors.RemoveAll(d => d.Description == "Run-Sim");
        }
    }
}

/// <summary>
/// Puts ExitWritesTheLiveValuesToStateJson after the other tests of its class.
/// </summary>
public class ExitLastOrderer : ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name == nameof(AppTests.ExitWritesTheLiveValuesToStateJson));
}
