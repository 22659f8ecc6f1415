/*
 * Detailed VPN status read from JSON with camelCase keys, as returned by
 * IVpnService.GetStatusAsync. Status defaults to "Unknown" when the key is absent. The optional
 * fields describe the tunnel address and its cryptographic settings.
 */
using System.Text.Json.Serialization;

namespace TorleRia.Client.Core.Models;

public class VpnStatus
{
    [JsonPropertyName("profileName")]
    public string ProfileName { get; set; } = string.Empty;

    [JsonPropertyName("serverAddress")]
    public string ServerAddress { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "Unknown";

    [JsonPropertyName("tunnelIp")]
    public string? TunnelIp { get; set; }

    [JsonPropertyName("assignedIp")]
    public string? AssignedIp { get; set; }

    [JsonPropertyName("encryption")]
    public string? Encryption { get; set; }

    [JsonPropertyName("integrity")]
    public string? Integrity { get; set; }

    [JsonPropertyName("dhGroup")]
    public string? DhGroup { get; set; }

    [JsonPropertyName("pfsGroup")]
    public string? PfsGroup { get; set; }

    /// <summary>
    /// Computed and excluded from JSON. It is true when Status equals "Connected" ignoring case. If
    /// Status was set to null, for example by a JSON null, the null-conditional gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsConnected => Status?.Equals("Connected", StringComparison.OrdinalIgnoreCase) ?? false;
}
