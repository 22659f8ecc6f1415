/*
 * JSON body that sends the activation code under the key activation_code.
 */
using System.Text.Json.Serialization;

namespace TorleRia.Client.Core.Models;

public class ActivationRequest
{
    [JsonPropertyName("activation_code")]
    public string ActivationCode { get; set; } = string.Empty;
}
