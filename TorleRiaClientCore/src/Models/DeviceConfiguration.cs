/*
 * Device settings from activation: identity, assigned IP, VPN server, PEM certificates, optional
 * password and activation time.
 */
namespace TorleRia.Client.Core.Models;

public class DeviceConfiguration
{
    public string DeviceId { get; set; } = string.Empty;
    public string AssignedIp { get; set; } = string.Empty;
    public string VpnServer { get; set; } = string.Empty;
    public string CaCertificate { get; set; } = string.Empty;
    public string DeviceCertificate { get; set; } = string.Empty;
    public string? CertificatePassword { get; set; }
    /// <summary>
    /// Defaults to the UTC time of construction; ToDeviceConfiguration sets it explicitly.
    /// </summary>
    public DateTime ActivatedAt { get; set; } = DateTime.UtcNow;
}
