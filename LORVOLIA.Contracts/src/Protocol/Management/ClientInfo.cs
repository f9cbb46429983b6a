using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol.Management;

/// <summary>
/// One connected client as listed in a status message.
/// </summary>
public class ClientInfo
{
    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = string.Empty;

    [JsonPropertyName("appName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AppName { get; set; }

    [JsonPropertyName("isSubscribed")]
    public bool IsSubscribed { get; set; }

    /// <summary>"master", "slave" or "observer".</summary>
    [JsonPropertyName("role")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Role { get; set; }
}
