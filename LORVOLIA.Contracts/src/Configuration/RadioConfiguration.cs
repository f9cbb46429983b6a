using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// A radio profile.
/// </summary>
public class RadioConfiguration
{
    /// <summary>
    /// Default Render-mode transmit timeout.
    /// </summary>
    public const int DefaultTxTimeoutSeconds = 120;

    /// <summary>
    /// Maximum configurable Render-mode transmit timeout.
    /// </summary>
    public const int MaxTxTimeoutSeconds = 180;

    /// <summary>
    /// A unique identifier for this radio.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// A friendly display name shown in the interface.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Optional second display field, normally the operator's name and callsign.
    /// </summary>
    [JsonPropertyName("handbook")]
    public string Handbook { get; set; } = string.Empty;

    /// <summary>
    /// Whether this radio is enabled for connection.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The group this radio belongs to, if any.
    /// </summary>
    [JsonPropertyName("groupId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GroupId { get; set; }

    /// <summary>
    /// Connection details.
    /// </summary>
    [JsonPropertyName("connection")]
    public ConnectionConfiguration Connection { get; set; } = new();

    /// <summary>
    /// Optional radio VFO operating-frequency offset translation.
    /// </summary>
    [JsonPropertyName("frequencyOffset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FrequencyOffsetConfiguration? FrequencyOffset { get; set; }

    /// <summary>
    /// Reconnect settings.
    /// </summary>
    [JsonPropertyName("reconnect")]
    public ReconnectConfiguration Reconnect { get; set; } = new();

    /// <summary>
    /// Optional radio-local Render transmit timeout in seconds. Null means use the default.
    /// </summary>
    [JsonPropertyName("txTimeoutSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TxTimeoutSeconds { get; set; }

    /// <summary>
    /// Whether this radio is marked for exposure in the web GUI TCP-serving list.
    /// </summary>
    [JsonPropertyName("exposedAsTcp")]
    public bool ExposedAsTcp { get; set; } = false;

    /// <summary>
    /// Whether the radio should accept external signal presence (RX) from clients.
    /// </summary>
    [JsonPropertyName("receiveSignal")]
    public bool ReceiveSignal { get; set; } = false;

    /// <summary>
    /// Whether this radio serves its mapped audio pair.
    /// </summary>
    [JsonPropertyName("audioEnabled")]
    public bool AudioEnabled { get; set; } = false;

    /// <summary>
    /// WASAPI endpoint ID of the mapped capture device.
    /// </summary>
    [JsonPropertyName("audioCaptureDeviceId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioCaptureDeviceId { get; set; }

    /// <summary>
    /// Friendly mapped capture-device name.
    /// </summary>
    [JsonPropertyName("audioCaptureDeviceName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioCaptureDeviceName { get; set; }

    /// <summary>
    /// Stable USB/KS hardware interface path for the mapped capture endpoint.
    /// </summary>
    [JsonPropertyName("audioCaptureDeviceHardwareId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioCaptureDeviceHardwareId { get; set; }

    /// <summary>
    /// Capture-device container/location fallback.
    /// </summary>
    [JsonPropertyName("audioCaptureDeviceLocation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioCaptureDeviceLocation { get; set; }

    /// <summary>
    /// WASAPI endpoint ID of the mapped playback device.
    /// </summary>
    [JsonPropertyName("audioRenderDeviceId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioRenderDeviceId { get; set; }

    /// <summary>
    /// Friendly mapped playback-device name.
    /// </summary>
    [JsonPropertyName("audioRenderDeviceName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioRenderDeviceName { get; set; }

    /// <summary>
    /// Stable USB/KS hardware interface path for the mapped playback endpoint.
    /// </summary>
    [JsonPropertyName("audioRenderDeviceHardwareId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioRenderDeviceHardwareId { get; set; }

    /// <summary>
    /// Playback-device container/location fallback.
    /// </summary>
    [JsonPropertyName("audioRenderDeviceLocation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioRenderDeviceLocation { get; set; }

    /// <summary>
    /// Stereo capture slice: left, right, or mix.
    /// </summary>
    [JsonPropertyName("audioCaptureChannel")]
    public string AudioCaptureChannel { get; set; } = "left";

    /// <summary>
    /// The radio's place in its group; a group bridge serves the first radio that is not <see cref="RadioGroupPosition.AB"/>.
    /// </summary>
    [JsonPropertyName("position")]
    public RadioGroupPosition Position { get; set; }

    /// <summary>
    /// Radio-following policy. When enabled, changes to the named radio's operating state drive this slot.
    /// </summary>
    [JsonPropertyName("follow")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FollowConfiguration? Follow { get; set; }
}

/// <summary>
/// Deterministic translation between carrier-inclusive VFO operating
/// frequency and bridge-active carrier frequency.
/// </summary>
public class VfoFrequencyOffsetConfiguration
{
    /// <summary>
    /// Whether deterministic frequency translation is enabled.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Operator-facing VFO label.
    /// </summary>
    [JsonPropertyName("label")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; set; }

    /// <summary>
    /// Translation magnitude in Hertz.
    /// </summary>
    [JsonPropertyName("offsetHz")]
    public long OffsetHz { get; set; }

    /// <summary>
    /// Translation direction, either plus or minus.
    /// </summary>
    [JsonPropertyName("direction")]
    public string Direction { get; set; } = VfoFrequencyOffsetDirections.ClientPlusRadio;

    /// <summary>
    /// Optional authored lower VFO operating-frequency limit.
    /// </summary>
    [JsonPropertyName("minFrequencyHz")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? MinFrequencyHz { get; set; }

    /// <summary>
    /// Optional authored upper VFO operating-frequency limit.
    /// </summary>
    [JsonPropertyName("maxFrequencyHz")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? MaxFrequencyHz { get; set; }

    /// <summary>
    /// Creates an independent copy.
    /// </summary>
    public VfoFrequencyOffsetConfiguration Clone() =>
        new()
        {
            Enabled = Enabled,
            Label = Label,
            OffsetHz = OffsetHz,
            Direction = Direction,
            MinFrequencyHz = MinFrequencyHz,
            MaxFrequencyHz = MaxFrequencyHz,
        };
}
