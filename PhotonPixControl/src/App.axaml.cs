/*
 * Starts the Avalonia UI with one shared main view model and, on the desktop lifetime, also hosts
 * a gRPC remote-control endpoint on Kestrel beside the window. The configuration singleton is
 * filled by layering the legacy state file and then the current one, so the current file wins. On
 * desktop exit the view model's state is saved back to the current file before the endpoint is
 * stopped. `OnFrameworkInitializationCompleted` resolves services from `Ioc.Default`, so it relies
 * on `RegisterServices` having configured the container first.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dravario.Base.Utils;
using PhotonPixControl.Configuration;
using PhotonPixControl.ViewModels;
using PhotonPixControl.Views;

namespace PhotonPixControl;

public class App : Application
{
    /// <summary>
    /// The current state file is saved on exit and is overlaid last on load.
    /// </summary>
    private static readonly string _statePath = AppDataPaths.ForApp("PhotonPixControl", "state.json");

    /// <summary>
    /// Only ever read here, as a lower-priority layer under the current state file.
    /// </summary>
    private static readonly string _legacyStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dravario", "LINPixCtrlMulti", "state.json");

    private WebApplication _webApp;
    private Task _webAppTask;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Removes the first registered binding data validator before any view is created, so
        // bindings made afterwards don't use it.
        BindingPlugins.DataValidators.RemoveAt(0);

        MainViewModel viewModel = Ioc.Default.GetRequiredService<MainViewModel>();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel
            };
            // Only the desktop lifetime gets the endpoint and the save on exit; a single-view host
            // gets neither.
            StartWebService();
            desktop.Exit += OnExit;
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            singleView.MainView = new MainView
            {
                DataContext = viewModel
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void StartWebService()
    {
        PhotonPixControlConfiguration conf = Ioc.Default.GetRequiredService<PhotonPixControlConfiguration>();

        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.UseKestrel(options =>
        {
            if (IPAddress.TryParse(conf.remoteBind, out IPAddress address))
            {
                options.Listen(address, conf.remotePort, UseHttp2);
                return;
            }

            if (conf.remoteBind != "localhost")
            {
                Console.WriteLine("Invalid remoteBind '" + conf.remoteBind + "', using localhost");
            }
            options.ListenLocalhost(conf.remotePort, UseHttp2);
        });
        builder.Services.AddGrpc();

        _webApp = builder.Build();
        _webApp.MapGrpcService<PhotonPixRemoteService>();

        // The host runs in the background without being awaited, so the fault continuation is the
        // only place its startup or runtime errors become visible.
        _webAppTask = _webApp.RunAsync();
        _webAppTask.ContinueWith(
            t => Console.WriteLine("Remote control endpoint failed: " + t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// HTTP/2 only, which gRPC needs; with no TLS configured, clients must connect over plaintext
    /// HTTP/2.
    /// </summary>
    private static void UseHttp2(ListenOptions listenOptions)
    {
        listenOptions.Protocols = HttpProtocols.Http2;
    }

    private void OnExit(object sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        try
        {
            // The live detector state is copied into the configuration before saving, and a
            // failure is reported so shutdown still stops the endpoint.
            Ioc.Default.GetService<MainViewModel>()?.MirrorStateToConfig();
            JsonSettingsStore.Save(_statePath, Ioc.Default.GetRequiredService<PhotonPixControlConfiguration>());
        }
        catch (Exception ex)
        {
            Console.WriteLine("Saving the state failed: " + ex.Message);
        }

        // Signals the host to shut down, then blocks until its run task ends; errors from that
        // wait are swallowed so exit can finish.
        _webApp?.Lifetime.StopApplication();
        try
        {
            _webAppTask?.Wait();
        }
        catch
        {
        }
    }

    public override void RegisterServices()
    {
        base.RegisterServices();

        // Captured locals combined with `??=` keep a single instance even if a factory delegate
        // ran more than once.
        PhotonPixControlConfiguration conf = null;
        MainViewModel mainViewModel = null;

        Ioc.Default.ConfigureServices(
            new ServiceCollection()
                .AddSingleton<PhotonPixControlConfiguration>(_ =>
                {
                    conf ??= new PhotonPixControlConfiguration();
                    conf.InterpolateFromConfigJSON(null);
                    JsonSettingsStore.OverlayFromFile(_legacyStatePath, conf);
                    JsonSettingsStore.OverlayFromFile(_statePath, conf);
                    return conf;
                })
                .AddSingleton<MainViewModel>(_ =>
                {
                    mainViewModel ??= new MainViewModel();
                    return mainViewModel;
                })
                .BuildServiceProvider());
    }
}
