using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// Per-group client authentication: when enabled, clients prove the group password.
/// </summary>
public class AuthenticationSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("password")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; set; }
}
