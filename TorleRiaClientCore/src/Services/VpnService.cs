/*
 * Manages the machine's IKEv2 VPN connection named "TorleRia". InitializeAsync activates with a
 * code, installs the CA and device certificates, recreates the profile, adds certificate filters
 * and IPsec settings through PowerShell, and then saves the returned configuration. ConnectAsync,
 * DisconnectAsync and GetStatusAsync call WindowsVpnManager on the thread pool and track an
 * in-memory Status. Every Status change goes through SetStatus, which raises StatusChanged only
 * when the value actually differs. AssignedIp comes from the stored configuration at construction
 * or from a new activation.
 */
namespace TorleRia.Client.Core.Services;

using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Main VPN service implementation
/// </summary>
public class VpnService : IVpnService
{
    private readonly ILogger<VpnService> _logger;
    private readonly ICertificateService _certificateService;
    private readonly IConfigurationService _configService;
    private readonly IActivationService _activationService;
    private readonly WindowsVpnManager _vpnManager;
    private readonly IPowerShellRunner _psRunner;
    /// <summary>
    /// This one name is used by every PowerShell command and WindowsVpnManager call here. It
    /// matches the literal that ResetService removes, so the two must stay equal for a reset to
    /// delete the profile.
    /// </summary>
    private const string VpnConnectionName = "TorleRia";

    /// <summary>
    /// Starts at the enum's default value and is only changed through SetStatus.
    /// </summary>
    public ConnectionStatus Status { get; private set; }
    public string? AssignedIp { get; private set; }

    /// <summary>
    /// Raised with the new status, and only when SetStatus sees a different value.
    /// </summary>
    public event EventHandler<ConnectionStatus>? StatusChanged;

    public VpnService(
        ILogger<VpnService> logger,
        ICertificateService certificateService,
        IConfigurationService configService,
        IActivationService activationService,
        WindowsVpnManager vpnManager,
        IPowerShellRunner psRunner)
    {
        _logger = logger;
        _certificateService = certificateService;
        _configService = configService;
        _activationService = activationService;
        _vpnManager = vpnManager;
        _psRunner = psRunner;

        // Load existing configuration
        _ = LoadExistingConfigurationAsync();
    }

    /// <summary>
    /// Started from the constructor without being awaited, so AssignedIp can still be null right
    /// after construction until the load finishes. A null configuration leaves AssignedIp
    /// unchanged.
    /// </summary>
    private async Task LoadExistingConfigurationAsync()
    {
        var config = await _configService.LoadConfigurationAsync();
        if (config != null)
        {
            AssignedIp = config.AssignedIp;
            _logger.LogInformation("Loaded existing configuration. Assigned IP: {Ip}", AssignedIp);
        }
    }

    /// <summary>
    /// The CA is installed before the device certificate, and the profile is created before the
    /// filter and IPsec steps, which address it by name. Failures in activation, certificate
    /// install or profile creation are logged as errors and rethrown. In that case nothing is saved
    /// and AssignedIp is not updated. Failures in the filter and IPsec steps are only logged and do
    /// not stop the save.
    /// </summary>
    public async Task InitializeAsync(string activationCode)
    {
        _logger.LogInformation("Initializing VPN with activation code");

        try
        {
            // 1. Activate with server and get configuration
            var config = await _activationService.ActivateDeviceAsync(activationCode);

            _logger.LogInformation("Installing certificates...");

            // 2. Install CA certificate first
            await _certificateService.InstallCaCertificateAsync(config.CaCertificate);

            // 3. Install device certificate
            await _certificateService.InstallDeviceCertificateAsync(
                config.DeviceCertificate,
                config.CertificatePassword);

            // 4. Remove existing VPN profile if it exists
            if (_vpnManager.VpnProfileExists(VpnConnectionName))
            {
                _logger.LogInformation("Removing existing VPN profile");
                _vpnManager.DeleteVpnProfile(VpnConnectionName);
            }

            // 5. Create VPN profile
            _logger.LogInformation("Creating IKEv2 VPN profile...");
            await CreateVpnProfileAsync(config.VpnServer);

            // 6. Configure certificate filters so the right client cert is picked
            await ConfigureCertificateFiltersAsync();

            // 7. Configure IPsec parameters (match server: AES-256-GCM, SHA-256, DH14)
            await ConfigureIpsecParametersAsync();

            // 8. Save configuration
            await _configService.SaveConfigurationAsync(config);

            AssignedIp = config.AssignedIp;
            _logger.LogInformation("VPN initialized successfully. Assigned IP: {Ip}", AssignedIp);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize VPN");
            throw;
        }
    }

    private async Task CreateVpnProfileAsync(string serverAddress)
    {
        // Doubling single quotes keeps the address inside a PowerShell single-quoted string; for
        // example, a'b becomes 'a''b'.
        var escapedServerAddress = serverAddress?.Replace("'", "''");
        // The backticks are PowerShell line continuations. -AllUserConnection creates the
        // machine-wide profile that the later Set- commands and ResetService also target.
        var command = $@"
            Add-VpnConnection -Name '{VpnConnectionName}' `
                -ServerAddress '{escapedServerAddress}' `
                -TunnelType IKEv2 `
                -AuthenticationMethod MachineCertificate `
                -EncryptionLevel Maximum `
                -AllUserConnection `
                -Force
        ";

        var result = await _psRunner.ExecuteCommandAsync(command);

        // Throwing here aborts InitializeAsync before the filters, the IPsec settings and the
        // saved configuration.
        if (!result.Success)
        {
            throw new InvalidOperationException($"Failed to create VPN profile: {result.ErrorMessage}");
        }

        _logger.LogInformation("VPN profile created successfully");
    }

    private async Task ConfigureCertificateFiltersAsync()
    {
        _logger.LogInformation("Configuring certificate filters...");

        try
        {
            // Find the installed CA certificate by subject name
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            // FindBySubjectName matches any subject containing "TorleRia", and validOnly is false,
            // so a certificate that fails validation is still found. Only the first match is used.
            var caCert = store.Certificates
                .Find(X509FindType.FindBySubjectName, VpnConnectionName, false)
                .FirstOrDefault();

            store.Close();

            // Without the CA, the profile is left with no certificate filters and initialization
            // continues.
            if (caCert == null)
            {
                _logger.LogWarning("CA certificate not found for filter configuration");
                return;
            }

            // The thumbprint lets PowerShell fetch the same CA as a certificate object, which
            // -MachineCertificateIssuerFilter requires. The OID 1.3.6.1.5.5.7.3.2 is client
            // authentication, so only client-auth certificates chained to this CA are offered. The
            // doubled braces are C# escapes for the literal braces of the PowerShell script block.
            var command = $@"
                $cert = Get-ChildItem Cert:\LocalMachine\Root | Where-Object {{ $_.Thumbprint -eq '{caCert.Thumbprint}' }} | Select-Object -First 1;
                if ($cert) {{
                    Set-VpnConnection -Name '{VpnConnectionName}' `
                        -MachineCertificateIssuerFilter $cert `
                        -MachineCertificateEKUFilter @('1.3.6.1.5.5.7.3.2') `
                        -AllUserConnection -Force
                }}
            ";

            var result = await _psRunner.ExecuteCommandAsync(command);

            if (result.Success)
            {
                _logger.LogInformation("Certificate filters configured successfully");
            }
            else
            {
                _logger.LogWarning("Failed to configure certificate filters: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to configure certificate filters");
        }
    }

    private async Task ConfigureIpsecParametersAsync()
    {
        _logger.LogInformation("Configuring IPsec parameters...");

        try
        {
            // Match server configuration:
            // - Auth: AEAD-AES256-GCM-128 equivalent → GCMAES256
            // - Encryption: aes256gcm128 → GCMAES256
            // - Integrity (Prf): sha256 → SHA256
            // - DH: modp2048 (Group14) → Group14
            // - PFS: modp2048 → PFS2048
            var command = $@"
                Set-VpnConnectionIPsecConfiguration `
                    -ConnectionName '{VpnConnectionName}' `
                    -AuthenticationTransformConstants 'GCMAES256' `
                    -CipherTransformConstants 'GCMAES256' `
                    -EncryptionMethod 'AES256' `
                    -IntegrityCheckMethod 'SHA256' `
                    -DHGroup 'Group14' `
                    -PfsGroup 'PFS2048' `
                    -AllUserConnection -Force
            ";

            // A failed result or an exception is only logged, so the profile keeps whatever IPsec
            // settings it had after creation.
            var result = await _psRunner.ExecuteCommandAsync(command);

            if (result.Success)
            {
                _logger.LogInformation("IPsec configuration complete");
            }
            else
            {
                _logger.LogWarning("Failed to configure IPsec: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to configure IPsec parameters");
        }
    }

    /// <summary>
    /// Only Connected returns early; any other state, including Connecting or Error, starts a new
    /// attempt. ConnectVpn blocks, so it runs on the thread pool. If it returns false, an exception
    /// is thrown, Status becomes Error, and the exception reaches the caller.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (Status == ConnectionStatus.Connected)
        {
            _logger.LogInformation("Already connected");
            return;
        }

        SetStatus(ConnectionStatus.Connecting);

        try
        {
            await Task.Run(() =>
            {
                if (!_vpnManager.ConnectVpn(VpnConnectionName))
                {
                    throw new InvalidOperationException("VPN connection was cancelled or failed");
                }
            });
            SetStatus(ConnectionStatus.Connected);
            _logger.LogInformation("VPN connected");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection failed");
            SetStatus(ConnectionStatus.Error);
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        // Only Connected or Connecting lead to a disconnect; Disconnected, Disconnecting and Error
        // return without doing anything.
        if (Status != ConnectionStatus.Connected && Status != ConnectionStatus.Connecting)
        {
            _logger.LogInformation("Not connected");
            return;
        }

        SetStatus(ConnectionStatus.Disconnecting);

        try
        {
            await Task.Run(() => _vpnManager.DisconnectVpn(VpnConnectionName));
            SetStatus(ConnectionStatus.Disconnected);
            _logger.LogInformation("VPN disconnected");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Disconnect failed");
            // The exception is swallowed and Status is forced to Disconnected, so this method
            // never throws to its caller.
            SetStatus(ConnectionStatus.Disconnected); // Set to disconnected anyway
        }
    }

    public async Task<VpnStatus> GetStatusAsync()
    {
        try
        {
            // Brings Status in line with the live state. A connection made elsewhere sets
            // Connected, and a dropped one sets Disconnected. When not connected, other states
            // such as Connecting or Error are left as they are. For example, Status Connecting
            // with no live connection stays Connecting.
            var isConnected = await Task.Run(() => _vpnManager.IsVpnConnected(VpnConnectionName));

            if (isConnected && Status != ConnectionStatus.Connected)
            {
                SetStatus(ConnectionStatus.Connected);
            }
            else if (!isConnected && Status == ConnectionStatus.Connected)
            {
                SetStatus(ConnectionStatus.Disconnected);
            }

            // The returned Status string comes from the live check, not from the enum, so it is
            // only ever "Connected" or "Disconnected" here.
            return new VpnStatus
            {
                Status = isConnected ? "Connected" : "Disconnected",
                ProfileName = VpnConnectionName,
                AssignedIp = AssignedIp
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get VPN status");
            // The error result carries neither the profile name nor the assigned IP.
            return new VpnStatus { Status = "Error" };
        }
    }

    /// <summary>
    /// Both the stored configuration and the certificates must be present; either one alone gives
    /// false.
    /// </summary>
    public bool IsProfileInstalled()
    {
        return _configService.HasStoredConfiguration() &&
               _certificateService.AreCertificatesInstalled();
    }

    /// <summary>
    /// The equality guard means setting the same status twice logs nothing and raises no second
    /// event.
    /// </summary>
    private void SetStatus(ConnectionStatus status)
    {
        if (Status != status)
        {
            var previousStatus = Status;
            Status = status;
            _logger.LogInformation("Status changed: {Previous} -> {Current}", previousStatus, status);
            StatusChanged?.Invoke(this, status);
        }
    }
}
