/*
 * The radio connection states serialize as fixed lower-case strings through System.Text.Json, not
 * as numbers.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Radio;

[JsonConverter(typeof(JsonStringEnumConverter<RadioConnectionStatus>))]
public enum RadioConnectionStatus
{
    /// <summary>
    /// Zero is the enum's default, so an unset status serializes as "unknown".
    /// </summary>
    [JsonStringEnumMemberName("unknown")]
    Unknown = 0,

    [JsonStringEnumMemberName("disconnected")]
    Disconnected = 1,

    [JsonStringEnumMemberName("connecting")]
    Connecting = 2,

    [JsonStringEnumMemberName("reconnecting")]
    Reconnecting = 3,

    [JsonStringEnumMemberName("connected")]
    Connected = 4,

    /// <summary>
    /// The wire name uses an underscore, unlike the one-word names of the other states.
    /// </summary>
    [JsonStringEnumMemberName("no_response")]
    NoResponse = 5,

    [JsonStringEnumMemberName("stopped")]
    Stopped = 6
}
