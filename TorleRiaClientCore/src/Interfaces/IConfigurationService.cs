/*
 * Contract for saving, loading, checking and clearing the DeviceConfiguration, and for reading the
 * API base URL and scripts path.
 */
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Interfaces;

public interface IConfigurationService
{
    Task SaveConfigurationAsync(DeviceConfiguration configuration);
    /// <summary>
    /// The nullable result allows for no stored configuration.
    /// </summary>
    Task<DeviceConfiguration?> LoadConfigurationAsync();
    bool HasStoredConfiguration();
    Task ClearConfigurationAsync();
    string GetApiBaseUrl();
    string GetScriptsPath();
}
