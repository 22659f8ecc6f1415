/*
 * Undoes a device activation so that a new code can be applied. It removes the machine-wide
 * "TorleRia" VPN profile, then certificates whose names contain "TorleRia" from the LocalMachine
 * personal and root stores, then the per-user "TorleRia" folders under local and roaming app data,
 * in that order. Each step catches its own exceptions and only logs a warning, so a failure in one
 * step does not stop the later ones. ResetForReactivationAsync does not rethrow from any of them.
 */
namespace TorleRia.Client.Core.Services;

using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Service for resetting VPN configuration to allow re-activation with a new code
/// </summary>
public class ResetService : IResetService
{
    private readonly ILogger<ResetService> _logger;
    private readonly IPowerShellRunner _psRunner;
    private readonly IConfigurationService _configService;

    public ResetService(
        ILogger<ResetService> logger,
        IPowerShellRunner psRunner,
        IConfigurationService configService)
    {
        _logger = logger;
        _psRunner = psRunner;
        _configService = configService;
    }

    /// <summary>
    /// Reset all VPN configuration (certificates + VPN profile) to allow re-activation
    /// </summary>
    public async Task ResetForReactivationAsync()
    {
        _logger.LogInformation("Starting reset for re-activation...");

        // 1. Remove VPN profile
        await RemoveVpnProfileAsync();

        // 2. Remove device certificates from LocalMachine\My
        RemoveDeviceCertificates();

        // 3. Remove CA certificates from LocalMachine\Root
        RemoveCaCertificates();

        // 4. Clear configuration files
        ClearConfigurationFiles();

        _logger.LogInformation("Reset complete - ready for re-activation");
    }

    /// <summary>
    /// Runs Remove-VpnConnection through the PowerShell runner for the all-users profile. -Force
    /// skips the confirmation prompt and -ErrorAction SilentlyContinue asks PowerShell not to
    /// report an error when no such profile exists. A failed result or a thrown exception is only
    /// logged, so the reset continues either way.
    /// </summary>
    private async Task RemoveVpnProfileAsync()
    {
        try
        {
            _logger.LogInformation("Removing VPN profile...");

            var command = "Remove-VpnConnection -Name 'TorleRia' -AllUserConnection -Force -ErrorAction SilentlyContinue";
            var result = await _psRunner.ExecuteCommandAsync(command);

            if (result.Success)
            {
                _logger.LogInformation("VPN profile removed successfully");
            }
            else
            {
                _logger.LogWarning("Failed to remove VPN profile: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error removing VPN profile");
        }
    }

    private void RemoveDeviceCertificates()
    {
        try
        {
            _logger.LogInformation("Removing device certificates from LocalMachine\\My...");

            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            // The match is a case-insensitive substring test on Subject or Issuer. A device
            // certificate with subject "CN=device-42" issued by "CN=TorleRia CA" is therefore
            // removed through its issuer. ToList fixes the set before any removal and also
            // supplies the count logged afterwards.
            var certificatesToRemove = store.Certificates
                .Where(cert =>
                    cert.Subject.Contains("TorleRia", StringComparison.OrdinalIgnoreCase) ||
                    cert.Issuer.Contains("TorleRia", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var cert in certificatesToRemove)
            {
                _logger.LogInformation(
                    "Removing device certificate: {Subject} (Thumbprint: {Thumbprint})",
                    cert.Subject,
                    cert.Thumbprint);

                store.Remove(cert);
            }

            store.Close();
            _logger.LogInformation("Removed {Count} device certificate(s)", certificatesToRemove.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error removing device certificates");
        }
    }

    private void RemoveCaCertificates()
    {
        try
        {
            _logger.LogInformation("Removing CA certificates from LocalMachine\\Root...");

            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            // The root store is matched on Subject only. A self-signed CA such as "CN=TorleRia CA"
            // matches, and so does any other root whose subject contains the text in any letter
            // case.
            var certificatesToRemove = store.Certificates
                .Where(cert =>
                    cert.Subject.Contains("TorleRia", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var cert in certificatesToRemove)
            {
                _logger.LogInformation(
                    "Removing CA certificate: {Subject} (Thumbprint: {Thumbprint})",
                    cert.Subject,
                    cert.Thumbprint);

                store.Remove(cert);
            }

            store.Close();
            _logger.LogInformation("Removed {Count} CA certificate(s)", certificatesToRemove.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error removing CA certificates");
        }
    }

    /// <summary>
    /// Deletes the local and roaming "TorleRia" directories recursively. The Exists checks skip a
    /// directory that is absent. Both deletions share one try block, so if the local deletion
    /// throws, the roaming directory is not attempted in this call.
    /// </summary>
    private void ClearConfigurationFiles()
    {
        try
        {
            _logger.LogInformation("Clearing configuration files...");

            // Clear user-level config from LocalAppData
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var userConfigDir = Path.Combine(localAppData, "TorleRia");
            if (Directory.Exists(userConfigDir))
            {
                Directory.Delete(userConfigDir, recursive: true);
                _logger.LogInformation("Removed config directory: {Path}", userConfigDir);
            }

            // Clear roaming config from ApplicationData
            var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var roamingConfigDir = Path.Combine(roamingAppData, "TorleRia");
            if (Directory.Exists(roamingConfigDir))
            {
                Directory.Delete(roamingConfigDir, recursive: true);
                _logger.LogInformation("Removed config directory: {Path}", roamingConfigDir);
            }

            _logger.LogInformation("Configuration files cleared");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error clearing configuration files");
        }
    }
}
