/*
 * Installs, checks and removes certificates in the LocalMachine certificate stores. The CA
 * certificate is added directly to the Root store through X509Store. The device certificate is
 * written to a temporary PFX file, imported into the My store by a PowerShell script run through
 * IPowerShellRunner, and then inspected by a second script. Presence checks and removal match
 * certificates in Root and My by issuer name against one constant. Every public method logs a
 * failure before rethrowing it, except AreCertificatesInstalled, which returns false.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Services;

/// <summary>
/// Service for managing certificates in the Windows certificate store.
/// </summary>
public class CertificateService : ICertificateService
{
    private readonly ILogger<CertificateService> _logger;
    private readonly IPowerShellRunner _psRunner;
    private const string TorleRiaIssuer = "TorleRia";

    public CertificateService(
        ILogger<CertificateService> logger,
        IPowerShellRunner psRunner)
    {
        _logger = logger;
        _psRunner = psRunner;
    }

    /// <summary>
    /// Installs the CA certificate in the Local Machine's Root store.
    /// </summary>
    public async Task InstallCaCertificateAsync(string pemCertificate)
    {
        // X509Store calls are synchronous, so Task.Run moves them off the caller's thread.
        await Task.Run(() =>
        {
            try
            {
                // DecodePemCertificate accepts either a PEM certificate block or bare base64.
                var certBytes = DecodePemCertificate(pemCertificate);
                var cert = new X509Certificate2(certBytes);

                using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);

                // Check if already installed
                var existing = store.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    cert.Thumbprint,
                    validOnly: false);

                // Matching by thumbprint makes a repeat install of the same certificate only log,
                // with no second Add.
                if (existing.Count == 0)
                {
                    store.Add(cert);
                    _logger.LogInformation("CA certificate installed: {Subject}", cert.Subject);
                }
                else
                {
                    _logger.LogInformation("CA certificate already installed");
                }

                store.Close();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to install CA certificate");
                throw;
            }
        });
    }

    /// <summary>
    /// Imports the device certificate (PFX) into LocalMachine\My via PowerShell and validates it.
    /// </summary>
    public async Task InstallDeviceCertificateAsync(string pemCertificate, string? password = null)
    {
        try
        {
            byte[] certBytes;
            // Input with a PEM header holds the certificate and its private key, which are joined
            // into a PFX under the given password; anything else is treated as bare base64 of the
            // certificate bytes.
            if (pemCertificate.Contains("-----BEGIN"))
            {
                // The same string is passed as both the certificate PEM and the key PEM, so the
                // input must contain both the certificate block and the private key block.
                using var pemDevice = X509Certificate2.CreateFromPem(pemCertificate, pemCertificate);
                // Exporting with a null password gives a PFX with no password, which matches the
                // script branch below that omits -Password.
                certBytes = pemDevice.Export(X509ContentType.Pfx, password);
            }
            else
            {
                certBytes = Convert.FromBase64String(pemCertificate);
            }

            // A GUID in the file name keeps concurrent installs from writing to the same temporary
            // file.
            var tempPfx = Path.Combine(Path.GetTempPath(), $"torleria-{Guid.NewGuid()}.pfx");
            await File.WriteAllBytesAsync(tempPfx, certBytes);

            try
            {
                // The path is embedded in a single-quoted PowerShell literal, so each single quote
                // is doubled; for example, a path containing O'Neil becomes O''Neil.
                var quotedPath = tempPfx.Replace("'", "''");
                string script;

                if (string.IsNullOrEmpty(password))
                {
                    script = $@"
                        $cert = Import-PfxCertificate -FilePath '{quotedPath}' `
                            -CertStoreLocation Cert:\LocalMachine\My `
                            -Exportable

                        Write-Output ('Thumbprint:' + $cert.Thumbprint)
                        Write-Output ('Subject:' + $cert.Subject)
                        Write-Output ('HasPrivateKey:' + $cert.HasPrivateKey)
                    ";
                }
                else
                {
                    // Pass the password through the environment so it never appears in the command line
                    Environment.SetEnvironmentVariable("TORLERIA_PFX_PWD", password);
                    // The PowerShell child process inherits this process's environment when it
                    // starts, so the variable has to be set before ExecuteCommandAsync launches
                    // it.
                    script = $@"
                        $pwd = ConvertTo-SecureString -String $env:TORLERIA_PFX_PWD -AsPlainText -Force
                        $cert = Import-PfxCertificate -FilePath '{quotedPath}' `
                            -CertStoreLocation Cert:\LocalMachine\My `
                            -Exportable `
                            -Password $pwd

                        Write-Output ('Thumbprint:' + $cert.Thumbprint)
                        Write-Output ('Subject:' + $cert.Subject)
                        Write-Output ('HasPrivateKey:' + $cert.HasPrivateKey)
                    ";
                }

                // The runner reports failure on a non-zero exit code or on any text written to
                // stderr, and that failure is turned into an exception here.
                var result = await _psRunner.ExecuteCommandAsync(script);
                if (!result.Success)
                {
                    throw new InvalidOperationException("Failed to import certificate: " + result.ErrorMessage);
                }

                _logger.LogInformation("Device certificate installed via PowerShell");
                _logger.LogInformation("  Output: {Output}", result.Output);

                // Validation runs while the temporary file still exists; if it throws, the finally
                // block still cleans up.
                await ValidateInstalledCertificateAsync();
            }
            finally
            {
                // The variable is cleared on both branches; clearing a variable that was never set
                // has no effect.
                Environment.SetEnvironmentVariable("TORLERIA_PFX_PWD", null);
                if (File.Exists(tempPfx))
                {
                    File.Delete(tempPfx);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install device certificate");
            throw;
        }
    }

    /// <summary>
    /// Validates the installed device certificate has proper CNG key container.
    /// </summary>
    private async Task ValidateInstalledCertificateAsync()
    {
        // The script takes the first certificate in My whose subject contains the name, and the
        // throw when none is found reaches the runner as stderr text, which makes the result a
        // failure.
        var script = @"
            $cert = Get-ChildItem Cert:\LocalMachine\My | Where-Object { $_.Subject -like '*TorleRia*' } | Select-Object -First 1

            if (-not $cert) {
                throw 'Certificate not found in store'
            }

            Write-Output ('Algorithm:' + $cert.PublicKey.Oid.FriendlyName)
            Write-Output ('KeySize:' + $cert.PublicKey.Key.KeySize)
            Write-Output ('HasPrivateKey:' + $cert.HasPrivateKey)

            # Check if CNG provider
            if ($cert.PrivateKey) {
                Write-Output ('ProviderType:' + $cert.PrivateKey.CspKeyContainerInfo.ProviderType)
            }
        ";

        var result = await _psRunner.ExecuteCommandAsync(script);
        if (!result.Success)
        {
            throw new InvalidOperationException("Certificate validation failed: " + result.ErrorMessage);
        }

        _logger.LogInformation("Certificate validation: {Output}", result.Output);
    }

    /// <summary>
    /// Checks if TorleRia certificates are installed.
    /// </summary>
    public bool AreCertificatesInstalled()
    {
        // Any exception, including an access error on a store, is reported as false, the same
        // result as certificates being absent.
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            var ca = store.Certificates.Find(
                X509FindType.FindByIssuerName,
                TorleRiaIssuer,
                validOnly: false);

            store.Close();

            using var deviceStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            deviceStore.Open(OpenFlags.ReadOnly);

            var device = deviceStore.Certificates.Find(
                X509FindType.FindByIssuerName,
                TorleRiaIssuer,
                validOnly: false);

            deviceStore.Close();

            // Both stores need at least one match, so a CA certificate without a device
            // certificate returns false.
            return ca.Count > 0 && device.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check certificates");
            return false;
        }
    }

    /// <summary>
    /// Removes all TorleRia certificates from the store.
    /// </summary>
    public async Task RemoveCertificatesAsync()
    {
        await Task.Run(() =>
        {
            try
            {
                // Remove CA certificate
                using var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                rootStore.Open(OpenFlags.ReadWrite);

                // Find returns a separate collection, so removing certificates from the store
                // inside the loop does not change the sequence being enumerated.
                var cas = rootStore.Certificates.Find(
                    X509FindType.FindByIssuerName,
                    TorleRiaIssuer,
                    validOnly: false);

                foreach (var cert in cas)
                {
                    rootStore.Remove(cert);
                    _logger.LogInformation("Removed CA certificate: {Subject}", cert.Subject);
                }

                // If an exception is thrown later, certificates already removed from Root stay
                // removed; the error is logged and rethrown.
                rootStore.Close();

                // Remove device certificate
                using var myStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                myStore.Open(OpenFlags.ReadWrite);

                var devices = myStore.Certificates.Find(
                    X509FindType.FindByIssuerName,
                    TorleRiaIssuer,
                    validOnly: false);

                foreach (var cert in devices)
                {
                    myStore.Remove(cert);
                    _logger.LogInformation("Removed device certificate: {Subject}", cert.Subject);
                }

                myStore.Close();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove certificates");
                throw;
            }
        });
    }

    /// <summary>
    /// Decodes only the first certificate block. Input without both markers is treated as bare
    /// base64 after trimming, and invalid base64 throws FormatException.
    /// </summary>
    private static byte[] DecodePemCertificate(string pem)
    {
        var beginMarker = "-----BEGIN CERTIFICATE-----";
        var endMarker = "-----END CERTIFICATE-----";

        var start = pem.IndexOf(beginMarker, StringComparison.Ordinal);
        var end = pem.IndexOf(endMarker, StringComparison.Ordinal);

        if (start < 0 || end < 0)
        {
            // Try raw base64
            return Convert.FromBase64String(pem.Trim());
        }

        // Example: for "-----BEGIN CERTIFICATE-----\n<base64>\n-----END CERTIFICATE-----", start
        // is 0 and the 27-character marker is skipped. The substring "\n<base64>\n" then loses its
        // line breaks, leaving only the base64 text.
        var base64 = pem.Substring(start + beginMarker.Length, end - start - beginMarker.Length)
            .Replace("\r", "")
            .Replace("\n", "")
            .Trim();

        return Convert.FromBase64String(base64);
    }
}
