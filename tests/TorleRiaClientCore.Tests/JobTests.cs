/*
 * Runs each client job end to end on a fresh ClientServices, which wipes the temporary profile
 * first. Activation reaches a LicenseApiStandIn on a free loopback port through TORLERIA_API_URL.
 * The other tests call the VPN, reset, logging and PowerShell services directly and check the
 * statuses, exceptions and files that their failure paths leave behind. Because the tests share
 * environment variables, they rely on parallel runs being turned off.
 */
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;
using TorleRia.Client.Core.Services;
using TorleRia.Stubs.LicenseApi;

namespace TorleRia.Client.Core.Tests;

/// <summary>
/// One test a job, through the services as the app joins them. RAS, DPAPI, the LocalMachine
/// certificate stores and the VpnClient cmdlets are missing here, so the code's own failure paths
/// decide what follows.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task Activate_is_refused_by_the_License_API_and_stores_nothing()
    {
        // The trailing slash is needed for an HttpListener prefix, and it is trimmed off for the
        // API URL below.
        var prefix = $"http://127.0.0.1:{ClientServices.FreeLoopbackPort()}/";
        using var licenseApi = new LicenseApiStandIn(prefix);
        // This is left running in the background; disposing the listener at the end stops
        // IsListening and ends its loop.
        _ = licenseApi.RunAsync();
        // GetApiBaseUrl reads this at call time, so the requests below reach the listener and get
        // its 404.
        Environment.SetEnvironmentVariable("TORLERIA_API_URL", prefix.TrimEnd('/'));
        var client = new ClientServices();

        var refused = await Assert.ThrowsAsync<ActivationException>(() => client.Vpn.InitializeAsync("ABCD-1234"));
        Assert.Equal("Invalid activation code. Please check and try again.", refused.Message);
        Assert.False(client.Configuration.HasStoredConfiguration());

        var empty = await Assert.ThrowsAsync<ActivationException>(() => client.Vpn.InitializeAsync("   "));
        Assert.Equal("Activation code cannot be empty", empty.Message);
    }

    [Fact]
    public async Task Connect_without_RAS_rethrows_and_ends_in_Error()
    {
        var vpn = new ClientServices().Vpn;
        var reported = new List<ConnectionStatus>();
        vpn.StatusChanged += (_, status) => reported.Add(status);

        // Without RAS the native call fails, and ConnectAsync passes the exception on after
        // reporting Error.
        await Assert.ThrowsAsync<DllNotFoundException>(vpn.ConnectAsync);

        Assert.Equal([ConnectionStatus.Connecting, ConnectionStatus.Error], reported);
        Assert.Equal(ConnectionStatus.Error, vpn.Status);
    }

    [Fact]
    public async Task Refresh_status_without_RAS_reports_Error()
    {
        // A status refresh reports the same failure as the string Error instead of throwing.
        var status = await new ClientServices().Vpn.GetStatusAsync();

        Assert.Equal("Error", status.Status);
    }

    [Fact]
    public async Task Disconnect_when_not_connected_changes_nothing()
    {
        var vpn = new ClientServices().Vpn;
        var raised = false;
        vpn.StatusChanged += (_, _) => raised = true;

        await vpn.DisconnectAsync();

        // Disconnected is the starting status, so no event is raised.
        Assert.False(raised);
        Assert.Equal(ConnectionStatus.Disconnected, vpn.Status);
    }

    [Fact]
    public async Task Reset_deletes_the_configuration_folders_although_profile_and_certificate_steps_fail()
    {
        var client = new ClientServices();
        var local = ClientServices.AppFolder(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Directory.CreateDirectory(ClientServices.AppFolder(Environment.SpecialFolder.ApplicationData)).FullName;
        File.WriteAllText(Path.Combine(local, "device.config.enc"), "stored");

        // Profile and certificate removal fail here, yet reset still deletes both folders and the
        // stored configuration.
        await client.Reset.ResetForReactivationAsync();

        Assert.False(Directory.Exists(local));
        Assert.False(Directory.Exists(roaming));
        Assert.False(client.Configuration.HasStoredConfiguration());
        Assert.False(client.Vpn.IsProfileInstalled());
    }

    [Fact]
    public void Log_file_takes_each_entry_and_goes_on_after_its_folder_is_deleted()
    {
        _ = new ClientServices();
        var folder = ClientServices.AppFolder(Environment.SpecialFolder.LocalApplicationData);
        var logFile = Path.Combine(folder, "Logs", "torleria.log");
        using var provider = new FileLoggerProvider(logFile);
        var logger = provider.CreateLogger("TorleRia.Reset");

        logger.LogError(new InvalidOperationException("store is locked"), "Removing {What} failed", "certificates");
        // This is read before the folder is deleted, while the file holds the first entry.
        var written = File.ReadAllText(logFile);
        Directory.Delete(folder, recursive: true);
        // Append makes the Logs folder again, so the file starts anew with this entry.
        logger.LogWarning("Reset complete");

        Assert.Contains("[Error] TorleRia.Reset: Removing certificates failed", written);
        Assert.Contains("System.InvalidOperationException: store is locked", written);
        Assert.Contains("[Warning] TorleRia.Reset: Reset complete", File.ReadAllText(logFile));
    }

    [Fact]
    public async Task Named_script_runs_with_quoted_text_and_switch_parameters()
    {
        var client = new ClientServices();
        var scripts = Directory.CreateDirectory(client.Configuration.GetScriptsPath()).FullName;
        File.WriteAllText(Path.Combine(scripts, "Show-Parameters.ps1"),
            "param([string]$Name, [switch]$Force, [switch]$Quiet)\n\"$Name|$Force|$Quiet\"");

        // The name mixes single and double quotes to show that the text arrives unchanged. A true
        // switch is passed and a false one is left out, so the script prints True and False.
        var result = await client.PowerShell.ExecuteScriptAsync("Show-Parameters.ps1",
            new() { ["Name"] = "O'Brien \"Bob\"", ["Force"] = true, ["Quiet"] = false });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("O'Brien \"Bob\"|True|False", result.Output);
    }
}
