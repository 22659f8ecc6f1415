/*
 * Connection states exposed by IVpnService.Status and its StatusChanged event.
 */
namespace TorleRia.Client.Core.Models;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
