/*
 * Sets up the WPF application: one running copy per machine, a dependency-injection host with
 * debug and file logging, and the startup and shutdown order. The constructor takes a named system
 * mutex and builds the host; OnStartup starts the host and, when the VPN service reports no
 * installed profile, shows the activation dialog modally before the main window appears. OnExit
 * disconnects an active connection, stops and disposes the host, then releases the mutex. Two
 * static helpers let other code resolve services and reopen activation through the shared host.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Services;
using TorleRia.Client.Core.Models;
using TorleRia.Client.ViewModels;
using TorleRia.Client.Views;

namespace TorleRia.Client;

/// <summary>
/// Application entry point and dependency injection setup
/// </summary>
public partial class App : Application
{
    private static System.Threading.Mutex? _singleInstanceMutex;
    private readonly IHost _host;

    /// <summary>
    /// The mutex is requested with initiallyOwned true, so createdNew is false only when another
    /// process already holds that name; the Global prefix makes the name visible across user
    /// sessions.
    /// </summary>
    public App()
    {
        // Prevent multiple instances of the application
        _singleInstanceMutex = new System.Threading.Mutex(true, "Global\\TorleRiaVPNClient_B2C3D4E5", out bool createdNew);
        if (!createdNew)
        {
            System.Windows.MessageBox.Show("TorleRia VPN is already running.", "TorleRia VPN", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            System.Environment.Exit(0);
            return;
        }

        // Singletons share one instance for the app's lifetime, while the activation view model
        // and window are transient so each resolve yields a new window, since a closed WPF window
        // cannot be shown again.
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) =>
            {
                // Core Services
                services.AddSingleton<IConfigurationService, ConfigurationService>();
                services.AddSingleton<IPowerShellRunner, PowerShellRunner>();
                services.AddSingleton<ICertificateService, CertificateService>();
                services.AddSingleton<IActivationService, ActivationService>();
                services.AddSingleton<IResetService, ResetService>();
                services.AddSingleton<WindowsVpnManager>();
                services.AddSingleton<IVpnService, VpnService>();
                services.AddHttpClient<IActivationService, ActivationService>();
                
                // ViewModels
                services.AddSingleton<MainViewModel>();
                services.AddTransient<ActivationViewModel>();
                
                // Views
                services.AddSingleton<MainWindow>();
                services.AddTransient<ActivationWindow>();
            })
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddDebug();
                
                // File logging for troubleshooting (logs to %LocalAppData%\TorleRia\Logs)
                var logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TorleRia", "Logs");
                Directory.CreateDirectory(logDir);
                // The date is read once at host build, so a run that crosses midnight keeps
                // writing to the file named for its start day.
                var logFile = System.IO.Path.Combine(logDir, $"torleria-{DateTime.Now:yyyy-MM-dd}.log");
                logging.AddProvider(new FileLoggerProvider(logFile));

                // Debug and Trace entries are dropped by this filter for every provider, including
                // the file logger.
                logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
            })
            .Build();
    }

    /// <summary>
    /// A dialog result of false or null both count as cancelled and shut down before the main
    /// window is ever shown.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        await _host.StartAsync();

        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        var vpnService = _host.Services.GetRequiredService<IVpnService>();
        
        // Check if VPN profile is installed, if not show activation
        if (!vpnService.IsProfileInstalled())
        {
            var activationWindow = _host.Services.GetRequiredService<ActivationWindow>();
            var result = activationWindow.ShowDialog();
            
            if (result != true)
            {
                // User cancelled activation, exit
                Shutdown();
                return;
            }
            
            // Refresh status after activation
            var viewModel = _host.Services.GetRequiredService<MainViewModel>();
            // MainViewModel is a singleton, so this refreshes the same instance the rest of the
            // app resolves, picking up the profile just installed.
            await viewModel.RefreshStatusCommand.ExecuteAsync(null);
        }
        
        mainWindow.Show();
        
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The process ends once OnExit returns, so each step is waited for here. Task.Run keeps
        // the continuations off this blocked UI thread.
        // Disconnect VPN on app exit if connected
        try
        {
            var vpnService = _host.Services.GetService<IVpnService>();
            // Only a Connected status triggers a disconnect, and any failure is swallowed so
            // shutdown still stops the host and releases the mutex.
            if (vpnService != null && vpnService.Status == ConnectionStatus.Connected)
            {
                Task.Run(vpnService.DisconnectAsync).GetAwaiter().GetResult();
            }
        }
        catch { }

        using (_host)
        {
            // The five-second timeout caps how long hosted services may take to stop; the using
            // block then disposes the host.
            Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
        }

        // ReleaseMutex succeeds only on the thread that owns the mutex, which the constructor
        // acquired; clearing the field afterwards prevents a second release or dispose.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        base.OnExit(e);
    }

    /// <summary>
    /// Gets a service from the DI container
    /// </summary>
    public static T GetService<T>() where T : class
    {
        // GetRequiredService throws instead of returning null when T is not registered.
        return ((App)Current)._host.Services.GetRequiredService<T>();
    }

    /// <summary>
    /// Shows the activation window
    /// </summary>
    public static void ShowActivationWindow()
    {
        // Invoke marshals onto the UI thread and blocks the caller until the modal dialog closes.
        Current.Dispatcher.Invoke(() =>
        {
            // Any activation window already open is closed first, so at most one is shown at a
            // time.
            foreach (var window in Current.Windows)
            {
                if (window is ActivationWindow)
                    ((System.Windows.Window)window).Close();
            }
            
            var app = (App)Current;
            var activationWindow = app._host.Services.GetRequiredService<ActivationWindow>();
            var mainWindow = app._host.Services.GetRequiredService<MainWindow>();
            
            if (mainWindow != null)
            {
                // Setting the owner keeps the dialog above the main window and centres it there.
                activationWindow.Owner = mainWindow;
                activationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            
            activationWindow.ShowDialog();
        });
    }
}
