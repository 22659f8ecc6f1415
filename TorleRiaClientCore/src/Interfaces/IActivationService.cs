/*
 * Contract for exchanging an activation code for a DeviceConfiguration.
 */
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Interfaces;

public interface IActivationService
{
    Task<DeviceConfiguration> ActivateDeviceAsync(string activationCode);
}
