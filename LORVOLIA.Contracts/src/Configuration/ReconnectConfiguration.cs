using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// Persists auto-reconnect settings for a radio.
/// </summary>
public class ReconnectConfiguration
{
    /// <summary>
    /// Retry interval in milliseconds.
    /// </summary>
    [JsonPropertyName("interval")]
    public int Interval { get; set; } = 5000;

    /// <summary>
    /// Whether reconnect is enabled.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum reconnect attempts. 0 means unlimited.
    /// </summary>
    [JsonPropertyName("maxAttempts")]
    public int MaxAttempts { get; set; }
}
