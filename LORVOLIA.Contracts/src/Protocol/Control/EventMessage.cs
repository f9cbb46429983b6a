/*
 * A control message that carries a named event with a UTC timestamp, an optional radio id and
 * optional free-form details, under a fixed message type string.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol.Control;

public class EventMessage : Message
{
    private string eventName = string.Empty;
    /// <summary>
    /// Set to the UTC time when the object is constructed; deserialization overwrites it with the
    /// incoming value.
    /// </summary>
    private DateTime timestamp = DateTime.UtcNow;
    private string? radioId;
    /// <summary>
    /// When read back with System.Text.Json, the object values arrive as JsonElement rather than
    /// their original types.
    /// </summary>
    private Dictionary<string, object>? details;

    public override string Type => "ptt.v1.event";

    /// <summary>An event that names a radio-state change, such as "rig1Power" (radio rig1 was powered up).</summary>
    public static EventMessage RadioState(string change) => new() { Event = change };

    [JsonPropertyName("event")]
    public string Event
    {
        get => eventName;
        set => eventName = value;
    }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp
    {
        get => timestamp;
        set => timestamp = value;
    }

    [JsonPropertyName("radioId")]
    public string? RadioId
    {
        get => radioId;
        set => radioId = value;
    }

    [JsonPropertyName("details")]
    public Dictionary<string, object>? Details
    {
        get => details;
        set => details = value;
    }
}
