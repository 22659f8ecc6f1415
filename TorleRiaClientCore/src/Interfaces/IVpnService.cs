/*
 * Contract for a VPN connection: set it up from an activation code, connect and disconnect, and
 * report state through a property, an event and a detailed query.
 */
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Interfaces;

public interface IVpnService
{
    ConnectionStatus Status { get; }
    string? AssignedIp { get; }
    event EventHandler<ConnectionStatus>? StatusChanged;
    
    Task InitializeAsync(string activationCode);
    Task ConnectAsync();
    Task DisconnectAsync();
    /// <summary>
    /// The nullable result allows for no detailed status.
    /// </summary>
    Task<VpnStatus?> GetStatusAsync();
    bool IsProfileInstalled();
}
