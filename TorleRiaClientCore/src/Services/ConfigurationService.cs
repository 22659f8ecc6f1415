/*
 * Persists the device configuration as JSON encrypted with DPAPI in machine scope, in a folder
 * under the user's local application data. It also resolves the API base URL and the scripts
 * folder. Saving serializes, protects and then writes the file; loading reverses these steps and
 * returns null when the file is missing or cannot be read. GetApiBaseUrl checks an environment
 * variable first, then an appsettings.json file beside the executable, then the built-in default.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Services;

/// <summary>
/// Service for managing device configuration persistence.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly ILogger<ConfigurationService> _logger;
    private readonly string _appDataPath;
    private readonly string _configFilePath;

    private const string ConfigFileName = "device.config.enc";
    private const string ApiBaseUrlDefault = "https://api.vpn-vendor.example";
    private const string AppSettingsFileName = "appsettings.json";

    public ConfigurationService(ILogger<ConfigurationService> logger)
    {
        _logger = logger;

        // Store in LocalApplicationData\TorleRia
        _appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorleRia");

        // The path is fixed at construction, so every method reads and writes the same file.
        _configFilePath = Path.Combine(_appDataPath, ConfigFileName);

        // Ensure directory exists
        if (!Directory.Exists(_appDataPath))
        {
            Directory.CreateDirectory(_appDataPath);
        }
    }

    /// <summary>
    /// Saves device configuration with encryption.
    /// </summary>
    public async Task SaveConfigurationAsync(DeviceConfiguration configuration)
    {
        try
        {
            // The directory is checked again because it may have been deleted after the
            // constructor created it.
            if (!Directory.Exists(_appDataPath))
            {
                Directory.CreateDirectory(_appDataPath);
                _logger.LogInformation("Created configuration directory: {Path}", _appDataPath);
            }

            var json = JsonSerializer.Serialize(configuration);
            // Protection uses machine scope with no extra entropy, so any account on this machine
            // can decrypt the file, but another machine cannot.
            var encryptedData = ProtectData(json);
            await File.WriteAllBytesAsync(_configFilePath, encryptedData);

            _logger.LogInformation("Configuration saved successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save configuration");
            throw;
        }
    }

    /// <summary>
    /// Loads device configuration.
    /// </summary>
    public async Task<DeviceConfiguration?> LoadConfigurationAsync()
    {
        if (!HasStoredConfiguration())
        {
            return null;
        }

        try
        {
            var encryptedData = await File.ReadAllBytesAsync(_configFilePath);
            var json = UnprotectData(encryptedData);
            return JsonSerializer.Deserialize<DeviceConfiguration>(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load configuration");
            // A file that fails to decrypt or holds invalid JSON yields null, the same result as
            // having no file.
            return null;
        }
    }

    /// <summary>
    /// Checks if valid configuration exists.
    /// </summary>
    public bool HasStoredConfiguration()
    {
        // Only checks that the file exists; a file that later fails to decrypt still returns true
        // here.
        return File.Exists(_configFilePath);
    }

    /// <summary>
    /// Clears stored configuration.
    /// </summary>
    public async Task ClearConfigurationAsync()
    {
        if (File.Exists(_configFilePath))
        {
            // The delete runs on the thread pool; the log entry is written only after it
            // completes.
            await Task.Run(() => File.Delete(_configFilePath));
            _logger.LogInformation("Configuration cleared");
        }
    }

    /// <summary>
    /// Gets the API base URL. Checks environment variable first, then appsettings.json, then falls back to the default.
    /// </summary>
    public string GetApiBaseUrl()
    {
        // Check environment variable (allows override in all environments)
        var environmentUrl = Environment.GetEnvironmentVariable("TORLERIA_API_URL");
        // A variable that is set but empty falls through to the next source.
        if (!string.IsNullOrEmpty(environmentUrl))
        {
            return environmentUrl;
        }

        // Check appsettings.json
        try
        {
            var appSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettingsFileName);
            if (File.Exists(appSettingsPath))
            {
                var json = File.ReadAllText(appSettingsPath);
                using var doc = JsonDocument.Parse(json);
                // Only a top-level ApiBaseUrl property is read. A non-string value makes GetString
                // throw, and the catch below then returns the default.
                if (doc.RootElement.TryGetProperty("ApiBaseUrl", out var urlElement))
                {
                    var url = urlElement.GetString();
                    if (!string.IsNullOrEmpty(url))
                    {
                        return url;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read API URL from appsettings.json, using default");
        }

        // The value is returned as stored; ActivationService appends "/activate" directly to it.
        return ApiBaseUrlDefault;
    }

    /// <summary>
    /// Gets the installer scripts directory path.
    /// </summary>
    public string GetScriptsPath()
    {
        // Resolved from the executable's base directory, not the current working directory.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");
    }

    private static byte[] ProtectData(string data)
    {
        var bytes = Encoding.UTF8.GetBytes(data);
        return ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
    }

    private static string UnprotectData(byte[] encryptedData)
    {
        var bytes = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(bytes);
    }
}
