using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using TorleRia.Client.Core.Services;

// The tests share environment variables and the temporary profile, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleRia.Client.Core.Tests;

/// <summary>
/// The core's services wired as App.xaml.cs wires them, on a fresh temporary profile.
/// </summary>
internal sealed class ClientServices
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "torleria-tests-" + Guid.NewGuid().ToString("N"));

    public ConfigurationService Configuration { get; }
    public PowerShellRunner PowerShell { get; }
    public CertificateService Certificates { get; }
    public ActivationService Activation { get; }
    public ResetService Reset { get; }
    public VpnService Vpn { get; }

    public ClientServices(HttpMessageHandler? handler = null)
    {
        if (Directory.Exists(Home))
        {
            Directory.Delete(Home, recursive: true);
        }

        // GetFolderPath answers "" for a folder that doesn't exist, so both are made first.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!);
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!);

        Configuration = new ConfigurationService(NullLogger<ConfigurationService>.Instance);
        PowerShell = new PowerShellRunner(NullLogger<PowerShellRunner>.Instance, Configuration);
        Certificates = new CertificateService(NullLogger<CertificateService>.Instance, PowerShell);
        Activation = new ActivationService(NullLogger<ActivationService>.Instance, Configuration,
            handler is null ? new HttpClient() : new HttpClient(handler));
        Reset = new ResetService(NullLogger<ResetService>.Instance, PowerShell, Configuration);
        Vpn = new VpnService(NullLogger<VpnService>.Instance, Certificates, Configuration, Activation,
            new WindowsVpnManager(NullLogger<WindowsVpnManager>.Instance), PowerShell);
    }

    /// <summary>
    /// LocalApplicationData and ApplicationData resolve from these here, so no test touches a
    /// user's own files.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "roaming"));
    }

    public static string AppFolder(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder), "TorleRia");

    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
