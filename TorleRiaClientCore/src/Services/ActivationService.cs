/*
 * Exchanges a one-time activation code for device configuration over HTTP. ActivateDeviceAsync
 * rejects blank codes and builds the endpoint from the base URL that the configuration service
 * returns. It posts the trimmed code as JSON and maps the decoded reply to a DeviceConfiguration.
 * Every failure reaches the caller as ActivationException: a non-success status gets a message
 * chosen by status code, and network or JSON errors are wrapped with the original exception kept
 * as the inner one.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Services;

/// <summary>
/// Service for device activation with the License API.
/// </summary>
public class ActivationService : IActivationService
{
    private readonly ILogger<ActivationService> _logger;
    private readonly IConfigurationService _configService;
    /// <summary>
    /// The caller supplies this client, and this class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;

    public ActivationService(
        ILogger<ActivationService> logger,
        IConfigurationService configService,
        HttpClient httpClient)
    {
        _logger = logger;
        _configService = configService;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Activates the device using an admin-generated activation code.
    /// </summary>
    public async Task<DeviceConfiguration> ActivateDeviceAsync(string activationCode)
    {
        // Blank or whitespace-only input is rejected before any network call, so no request is
        // ever sent with an empty code.
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            throw new ActivationException("Activation code cannot be empty");
        }

        var apiUrl = _configService.GetApiBaseUrl();
        // "/activate" is appended as is, so a base URL that already ends in "/" produces a double
        // slash.
        var activationUrl = $"{apiUrl}/activate";

        _logger.LogInformation("Activating device with API at {Url}", activationUrl);

        try
        {
            var request = new ActivationRequest
            {
                ActivationCode = activationCode.Trim()
            };

            var response = await _httpClient.PostAsJsonAsync(activationUrl, request);

            if (!response.IsSuccessStatusCode)
            {
                // The response body is only logged; the message thrown below depends on the status
                // code alone.
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Activation failed: {StatusCode} - {Error}", response.StatusCode, error);

                // Example: a 410 response gives the expired-or-used message, and a 500 falls to
                // the default arm as "Activation failed: InternalServerError".
                var message = response.StatusCode switch
                {
                    System.Net.HttpStatusCode.NotFound => "Invalid activation code. Please check and try again.",
                    System.Net.HttpStatusCode.Gone => "This activation code has expired or already been used.",
                    System.Net.HttpStatusCode.BadRequest => "Invalid activation code format.",
                    _ => $"Activation failed: {response.StatusCode}"
                };

                // Neither catch clause below matches ActivationException, so this exception
                // reaches the caller unchanged.
                throw new ActivationException(message);
            }

            var activationResponse = await response.Content.ReadFromJsonAsync<ActivationResponse>();

            // A body that is the JSON literal null deserializes to null and is treated as an
            // invalid reply.
            if (activationResponse is null)
            {
                throw new ActivationException("Invalid response from activation server");
            }

            _logger.LogInformation("Device activated successfully. Assigned IP: {Ip}", activationResponse.AssignedIp);

            return activationResponse.ToDeviceConfiguration();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error during activation");
            // The transport exception is kept as the inner exception, so the log and callers can
            // still see its cause.
            throw new ActivationException("Unable to connect to activation server. Please check your internet connection.", ex);
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogError(ex, "Failed to parse activation response");
            throw new ActivationException("Invalid response from activation server", ex);
        }
    }
}
