/*
 * Defines one getAudioDevices listing entry and the audioLevel stream message. AudioDeviceInfo
 * carries direction and state as plain strings rather than enums, and its hardware, location and
 * mix-format fields are dropped from the JSON while null. AudioLevelMessage reports one peak
 * reading per message.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol.Management;

/// <summary>
/// One audio endpoint as listed by the getAudioDevices action.
/// </summary>
public class AudioDeviceInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>"input" or "output".</summary>
    [JsonPropertyName("direction")]
    public string Direction { get; set; } = string.Empty;

    [JsonPropertyName("friendlyName")]
    public string FriendlyName { get; set; } = string.Empty;

    [JsonPropertyName("adapterName")]
    public string AdapterName { get; set; } = string.Empty;

    /// <summary>"active", "disabled", "not_present" or "unplugged".</summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("isDefault")]
    public bool IsDefault { get; set; }

    [JsonPropertyName("hardwareId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HardwareId { get; set; }

    [JsonPropertyName("location")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Location { get; set; }

    [JsonPropertyName("mixFormat")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MixFormat { get; set; }

    /// <summary>
    /// SuggestionReason is written only when it is non-null, whatever Suggested holds.
    /// </summary>
    [JsonPropertyName("suggested")]
    public bool Suggested { get; set; }

    [JsonPropertyName("suggestionReason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SuggestionReason { get; set; }

    [JsonPropertyName("inUseByLorvoLia")]
    public bool InUseByLorvoLia { get; set; }
}

/// <summary>
/// Peak level of a device watched through audioCaptureStart; Active false ends the stream.
/// </summary>
public class AudioLevelMessage : Message
{
    /// <summary>
    /// A literal here rather than a shared constant, so the wire name is exactly "audioLevel".
    /// </summary>
    public override string Type => "audioLevel";

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>0.0 to 1.0 of full scale.</summary>
    [JsonPropertyName("peakLevel")]
    public double PeakLevel { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    /// <summary>
    /// Optional and omitted while null.
    /// </summary>
    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }
}
