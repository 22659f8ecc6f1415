/*
 * JSON activation reply whose snake_case keys map onto string properties that default to empty, so
 * a missing key leaves an empty string rather than null. Only the certificate password is
 * nullable. ToDeviceConfiguration copies every field into a new DeviceConfiguration.
 */
using System.Text.Json.Serialization;

namespace TorleRia.Client.Core.Models;

public class ActivationResponse
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("assigned_ip")]
    public string AssignedIp { get; set; } = string.Empty;

    [JsonPropertyName("vpn_server")]
    public string VpnServer { get; set; } = string.Empty;

    [JsonPropertyName("ca_certificate")]
    public string CaCertificate { get; set; } = string.Empty;

    [JsonPropertyName("device_certificate")]
    public string DeviceCertificate { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, like the optional password parameter of InstallDeviceCertificateAsync.
    /// </summary>
    [JsonPropertyName("certificate_password")]
    public string? CertificatePassword { get; set; }

    /// <summary>
    /// Converts the response to a DeviceConfiguration.
    /// </summary>
    public DeviceConfiguration ToDeviceConfiguration()
    {
        // ActivatedAt is set to the current UTC time at conversion and is not read from the
        // response.
        return new DeviceConfiguration
        {
            DeviceId = DeviceId,
            AssignedIp = AssignedIp,
            VpnServer = VpnServer,
            CaCertificate = CaCertificate,
            DeviceCertificate = DeviceCertificate,
            CertificatePassword = CertificatePassword,
            ActivatedAt = DateTime.UtcNow
        };
    }
}
