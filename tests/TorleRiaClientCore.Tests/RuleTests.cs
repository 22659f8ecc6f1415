/*
 * Checks the rules beneath the jobs one at a time. ReplyHandler replaces the network with one
 * fixed reply to produce activation errors, and a closed loopback port produces the network error.
 * ImportRecorder takes the runner's place to catch the PFX handed to the import. The rest check
 * the API URL order, PowerShell results, unreadable stored configuration, JSON keys, status letter
 * case and, through reflection, RAS structure sizes.
 */
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;
using TorleRia.Client.Core.Services;

namespace TorleRia.Client.Core.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Serves one fixed reply, in place of a server that would refuse or answer oddly.
    /// </summary>
    private sealed class ReplyHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets the same status and body whatever its URL, so the API URL is never
        /// contacted.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// The variable is set before the services are built, and the exception thrown for a fixed code
    /// is returned so that each test checks only its message.
    /// </summary>
    private static async Task<ActivationException> ActivationFailure(HttpMessageHandler? handler, string apiUrl)
    {
        Environment.SetEnvironmentVariable("TORLERIA_API_URL", apiUrl);
        var activation = new ClientServices(handler).Activation;
        return await Assert.ThrowsAsync<ActivationException>(() => activation.ActivateDeviceAsync("ABCD-1234"));
    }

    [Theory]
    [InlineData(HttpStatusCode.Gone, "This activation code has expired or already been used.")]
    [InlineData(HttpStatusCode.BadRequest, "Invalid activation code format.")]
    [InlineData(HttpStatusCode.InternalServerError, "Activation failed: InternalServerError")]
    public async Task Activation_refusals_give_their_messages(HttpStatusCode status, string message)
    {
        // The empty object as body leaves the status alone to choose the message. Gone and
        // BadRequest have fixed texts, and any other status gets the general text with the enum
        // name, so 500 gives Activation failed: InternalServerError.
        var error = await ActivationFailure(new ReplyHandler(status, "{}"), "http://127.0.0.1:9");

        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{\"device_id\": ")]
    public async Task Activation_reply_without_a_configuration_is_an_invalid_response(string body)
    {
        // A 200 whose body is the JSON null or cut off mid-object carries no configuration, and
        // both cases end in the same message.
        var error = await ActivationFailure(new ReplyHandler(HttpStatusCode.OK, body), "http://127.0.0.1:9");

        Assert.Equal("Invalid response from activation server", error.Message);
    }

    [Fact]
    public async Task Activation_server_out_of_reach_keeps_the_network_error()
    {
        // With no handler, a real HttpClient tries a port nothing listens on. The error keeps the
        // fixed prefix and holds the HttpRequestException as its inner exception.
        var error = await ActivationFailure(null, $"http://127.0.0.1:{ClientServices.FreeLoopbackPort()}");

        Assert.StartsWith("Unable to connect to activation server. ", error.Message);
        Assert.IsType<HttpRequestException>(error.InnerException);
    }

    [Fact]
    public void Api_url_comes_from_the_environment_then_appsettings_then_the_default()
    {
        var configuration = new ClientServices().Configuration;
        var appSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // The file is written next to the test binary and deleted in finally, so no other test
        // reads it.
        File.WriteAllText(appSettings, "{\"ApiBaseUrl\": \"http://127.0.0.1:5081\"}");
        try
        {
            Environment.SetEnvironmentVariable("TORLERIA_API_URL", "http://127.0.0.1:5080");
            Assert.Equal("http://127.0.0.1:5080", configuration.GetApiBaseUrl());

            Environment.SetEnvironmentVariable("TORLERIA_API_URL", null);
            Assert.Equal("http://127.0.0.1:5081", configuration.GetApiBaseUrl());
        }
        finally
        {
            File.Delete(appSettings);
        }

        // With the variable cleared and the file gone, the built-in default is returned.
        Assert.Equal("https://api.vpn-vendor.example", configuration.GetApiBaseUrl());
    }

    [Fact]
    public async Task Stored_configuration_that_cannot_be_read_loads_as_null()
    {
        var configuration = new ClientServices().Configuration;
        // Text that can't be read as a stored configuration sits in its place, and loading gives
        // null instead of throwing.
        File.WriteAllText(Path.Combine(ClientServices.AppFolder(Environment.SpecialFolder.LocalApplicationData), "device.config.enc"), "unreadable");

        Assert.Null(await configuration.LoadConfigurationAsync());
    }

    [Theory]
    [InlineData("[Console]::Error.WriteLine('careful')", "careful")]
    [InlineData("exit 3", "Process exited with code 3")]
    public async Task PowerShell_command_fails_on_error_text_or_a_nonzero_exit(string command, string message)
    {
        // Text on the error stream fails the result and becomes its message even with exit code
        // zero. A nonzero exit without error text is reported by its code, as exit 3 shows.
        var result = await new ClientServices().PowerShell.ExecuteCommandAsync(command);

        Assert.False(result.Success);
        Assert.Equal(message, result.ErrorMessage);
    }

    [Fact]
    public async Task PowerShell_script_that_is_missing_is_named()
    {
        var result = await new ClientServices().PowerShell.ExecuteScriptAsync("Missing.ps1");

        Assert.False(result.Success);
        Assert.Equal("Script not found: Missing.ps1", result.ErrorMessage);
    }

    [Fact]
    public async Task Failed_device_import_deletes_its_pfx_and_clears_the_password()
    {
        var certificates = new ClientServices().Certificates;
        var temp = Directory.CreateDirectory(Path.Combine(ClientServices.Home, "tmp")).FullName;
        var previousTemp = Environment.GetEnvironmentVariable("TMPDIR");
        // On Unix-like systems Path.GetTempPath follows TMPDIR, so a PFX written during the import
        // lands in this folder.
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        try
        {
            // Three bytes are no certificate, so the import fails with the prefixed message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                certificates.InstallDeviceCertificateAsync(Convert.ToBase64String([1, 2, 3]), "secret"));
            Assert.StartsWith("Failed to import certificate: ", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", previousTemp);
        }

        // The failure still removes the PFX file and the password variable set for the import.
        Assert.Empty(Directory.GetFiles(temp, "*.pfx"));
        Assert.Null(Environment.GetEnvironmentVariable("TORLERIA_PFX_PWD"));
    }

    /// <summary>
    /// Keeps the file that the device import is handed, since Import-PfxCertificate is Windows' own.
    /// </summary>
    private sealed class ImportRecorder : IPowerShellRunner
    {
        /// <summary>
        /// Holds the bytes of the file named by the last import command.
        /// </summary>
        public byte[] Pfx { get; private set; } = [];

        public Task<ScriptResult> ExecuteScriptAsync(string scriptName, Dictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<ScriptResult> ExecuteCommandAsync(string command, CancellationToken cancellationToken = default)
        {
            // The file is read during the call, before the failing result lets the service delete
            // it; the path is the single-quoted FilePath argument.
            Pfx = File.ReadAllBytes(Regex.Match(command, "-FilePath '([^']+)'").Groups[1].Value);
            return Task.FromResult(ScriptResult.Fail("not imported"));
        }
    }

    [Fact]
    public async Task Pem_device_certificate_reaches_the_importer_as_a_pfx_with_its_key()
    {
        using var key = RSA.Create(2048);
        using var device = new CertificateRequest("CN=TorleRia device", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var recorder = new ImportRecorder();
        var certificates = new CertificateService(NullLogger<CertificateService>.Instance, recorder);

        // The certificate PEM and the PKCS#8 key PEM are joined into one string, which the service
        // must pair into a password-protected PFX.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            certificates.InstallDeviceCertificateAsync(device.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem(), "secret"));

        // Loading with the same password and matching the thumbprint shows that the PFX holds this
        // certificate together with its key.
        using var imported = X509CertificateLoader.LoadPkcs12(recorder.Pfx, "secret");
        Assert.Equal(device.Thumbprint, imported.Thumbprint);
        Assert.True(imported.HasPrivateKey);
    }

    [Fact]
    public void Activation_reply_keys_reach_the_device_configuration()
    {
        // The reply uses snake_case keys, which must map onto the configuration's properties.
        var reply = JsonSerializer.Deserialize<ActivationResponse>(
            """{"device_id":"dev-1","assigned_ip":"10.8.0.2","vpn_server":"vpn.test","ca_certificate":"CA","device_certificate":"DEVICE"}""")!;

        var configuration = reply.ToDeviceConfiguration();

        Assert.Equal(("dev-1", "10.8.0.2", "vpn.test", "CA", "DEVICE"),
            (configuration.DeviceId, configuration.AssignedIp, configuration.VpnServer, configuration.CaCertificate, configuration.DeviceCertificate));
        Assert.Null(configuration.CertificatePassword);
    }

    [Theory]
    [InlineData("cONNECTED", true)]
    [InlineData("Disconnected", false)]
    public void Vpn_status_is_connected_for_connected_in_any_letter_case(string status, bool connected)
    {
        // IsConnected ignores letter case, so cONNECTED counts as connected.
        Assert.Equal(connected, new VpnStatus { Status = status }.IsConnected);
    }

    [Theory]
    [InlineData("RASDIALDLG", 56)]
    [InlineData("RASCONN", 1392)]
    [InlineData("RASCONNSTATUS", 608)]
    public void Ras_structures_have_their_documented_64_bit_sizes(string name, int size)
    {
        // The private nested structures are found by name, and Marshal.SizeOf gives their
        // unmanaged size, checked for a 64-bit process.
        var structure = typeof(WindowsVpnManager).GetNestedType(name, BindingFlags.NonPublic)!;

        Assert.Equal(size, Marshal.SizeOf(structure));
    }
}
