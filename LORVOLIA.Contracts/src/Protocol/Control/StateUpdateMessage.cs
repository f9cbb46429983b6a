/*
 * A control message carrying radio state: a list of RadioState entries, a sequence number, a Full
 * flag, per-key change lists and group-level changes, all mapped to JSON by name under a fixed
 * type string. Every collection starts empty, so a new message serializes with empty arrays and
 * objects rather than nulls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Contracts.Protocol.Control;

public class StateUpdateMessage : Message
{
    /// <summary>
    /// Defaults to the UTC time of construction, not the time the message is sent.
    /// </summary>
    private DateTime timestamp = DateTime.UtcNow;
    private string? masterId;
    /// <summary>
    /// Starts at 0; this class never increments it, so the sender must set it.
    /// </summary>
    private long seq;
    /// <summary>
    /// Defaults to true, so a new message reads as a full update unless the sender sets it to
    /// false.
    /// </summary>
    private bool full = true;
    private List<string> groupChanges = new List<string>();
    private Dictionary<string, List<string>> changes = new Dictionary<string, List<string>>();
    private List<RadioState> radios = new List<RadioState>();

    public override string Type => "ptt.v1.stateUpdate";

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp
    {
        get => timestamp;
        set => timestamp = value;
    }

    [JsonPropertyName("masterId")]
    public string? MasterId
    {
        get => masterId;
        set => masterId = value;
    }

    [JsonPropertyName("seq")]
    public long Seq
    {
        get => seq;
        set => seq = value;
    }

    [JsonPropertyName("full")]
    public bool Full
    {
        get => full;
        set => full = value;
    }

    [JsonPropertyName("groupChanges")]
    public List<string> GroupChanges
    {
        get => groupChanges;
        set => groupChanges = value;
    }

    [JsonPropertyName("changes")]
    public Dictionary<string, List<string>> Changes
    {
        get => changes;
        set => changes = value;
    }

    [JsonPropertyName("radios")]
    public List<RadioState> Radios
    {
        get => radios;
        set => radios = value;
    }
}
