using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using PhotonPixControl.Tests.Ftdi;

[assembly: AvaloniaTestApplication(typeof(PhotonPixControl.Tests.App.TestAppBuilder))]
// The App registers its services once per process, as the program does.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace PhotonPixControl.Tests.App;

/// <summary>
/// Starts the real App headless, with its settings folder (XDG_CONFIG_HOME) holding config.json,
/// the legacy state file and state.json, as a user's machine would.
/// </summary>
public static class TestAppBuilder
{
    public static string ConfigHome { get; } = Directory.CreateTempSubdirectory("config").FullName;

    /// <summary>
    /// Set before any test runs, so that no test reads or writes the real ~/.config.
    /// </summary>
    [ModuleInitializer]
    internal static void UseATemporarySettingsFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    public static string StatePath => Path.Combine(ConfigHome, "Dravario", "PhotonPixControl", "state.json");

    public static AppBuilder BuildAvaloniaApp()
    {
        const string detectors = """
            [
              { "Description": "B431-A234", "HighVoltage": 1000, "ZeroCross": 1500, "Threshold": 1700, "PhotoCathode": true, "Label": "left" },
              { "Description": "C100-D200", "HighVoltage": 3000, "ZeroCross": 100, "Threshold": 200, "PhotoCathode": true, "Label": "" },
              { "Description": "E555-F666", "HighVoltage": 900, "Label": "spare" },
              { "Description": "E555-F666", "HighVoltage": 800, "Label": "spare" }
            ]
            """;
        File.WriteAllText(Path.Combine(ConfigHome, "config.json"),
            $$"""{ "Detectors": {{detectors}}, "TextFieldsScrollable": true, "remotePort": 50153 }""");
        Directory.CreateDirectory(Path.Combine(ConfigHome, "Dravario", "LINPixCtrlMulti"));
        File.WriteAllText(Path.Combine(ConfigHome, "Dravario", "LINPixCtrlMulti", "state.json"), """{ "TextFieldsScrollable": false }""");
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, $$"""{ "Detectors": {{detectors.Replace("900, \"Label\": \"spare\"", "900, \"Label\": \"from state\"")}} }""");
        new StubBoards();

        return AppBuilder.Configure<DesktopApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>
/// The App with the desktop lifetime that Program.Main gives it, so that App creates its window and
/// starts the remote endpoint. The lifetime is set before App registers its services, after which
/// Avalonia refuses it; the headless session runs the dispatcher in place of the lifetime's Start.
/// </summary>
public class DesktopApp : PhotonPixControl.App
{
    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
        base.RegisterServices();
    }
}
