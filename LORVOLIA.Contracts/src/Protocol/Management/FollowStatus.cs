/*
 * Reports a radio's follow link in a status message: whether it leads or follows, which radios it
 * is linked with, and separate last-result and error-count fields for the forward and reverse
 * directions. Most fields are nullable and left out of the JSON until set.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol.Management;

/// <summary>
/// A radio's place in a follow link.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<FollowRole>))]
public enum FollowRole
{
    /// <summary>
    /// Serialized by name through the string enum converter, so the wire carries "Lead" or
    /// "Follower" rather than 0 or 1.
    /// </summary>
    Lead,
    Follower
}

/// <summary>
/// Follow state of one radio as reported in <see cref="RadioStatus"/>.
/// </summary>
public class FollowStatus
{
    /// <summary>
    /// Not nullable, so an unset role is the first member, Lead, and it is always written.
    /// </summary>
    [JsonPropertyName("role")]
    public FollowRole Role { get; set; }

    [JsonPropertyName("leadingRadioId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LeadingRadioId { get; set; }

    [JsonPropertyName("followerRadioIds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? FollowerRadioIds { get; set; }

    [JsonPropertyName("bidirectional")]
    public bool Bidirectional { get; set; }

    [JsonPropertyName("lastForwardAction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastForwardAction { get; set; }

    [JsonPropertyName("lastForwardSuccess")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LastForwardSuccess { get; set; }

    /// <summary>
    /// Serialized in System.Text.Json's ISO 8601 form, and omitted while null.
    /// </summary>
    [JsonPropertyName("lastForwardSuccessAt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? LastForwardSuccessAt { get; set; }

    /// <summary>
    /// The error counts are plain longs with no ignore condition, so a count of zero still appears
    /// in the JSON.
    /// </summary>
    [JsonPropertyName("forwardErrorCount")]
    public long ForwardErrorCount { get; set; }

    [JsonPropertyName("lastSkipReason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastSkipReason { get; set; }

    [JsonPropertyName("lastReverseAction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastReverseAction { get; set; }

    [JsonPropertyName("lastReverseSuccess")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LastReverseSuccess { get; set; }

    [JsonPropertyName("lastReverseSuccessAt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? LastReverseSuccessAt { get; set; }

    [JsonPropertyName("reverseErrorCount")]
    public long ReverseErrorCount { get; set; }

    [JsonPropertyName("lastReverseSkipReason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastReverseSkipReason { get; set; }
}
