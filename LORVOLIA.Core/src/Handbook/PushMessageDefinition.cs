using System.Collections.Generic;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Defines a device-initiated (push) message and how to parse its fields.
/// </summary>
public class PushMessageDefinition
{
    /// <summary>Command part of the message.</summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Zero-based index of the arg that carries the TRX value.
    /// Null if the push message does not include TRX.
    /// </summary>
    public int? TrxArgIndex { get; set; }

    /// <summary>
    /// Zero-based index of the arg that carries the VFO value.
    /// Null if not included.
    /// </summary>
    public int? VfoArgIndex { get; set; }

    /// <summary>
    /// Ordered list of field definitions for parsing each argument.
    /// </summary>
    public List<PushFieldDefinition> Fields { get; set; } = new();
}

/// <summary>
/// Defines a single field parsed from a push message argument.
/// </summary>
public class PushFieldDefinition
{
    /// <summary>
    /// State key to update when this field is received.
    /// </summary>
    public string StateKey { get; set; } = string.Empty;

    /// <summary>Zero-based arg index this field lives in.</summary>
    public int ArgIndex { get; set; }

    /// <summary>
    /// Format string that defines the expected character pattern.
    /// </summary>
    public string Format { get; set; } = "[5]";

    /// <summary>
    /// Value interpretation type.
    /// </summary>
    public string Type { get; set; } = "int";

    /// <summary>
    /// Reference to a shared value map.
    /// </summary>
    public string? MapRef { get; set; }

    /// <summary>
    /// Inline value map.
    /// </summary>
    public Dictionary<string, string> ValueMap { get; set; } = new();

    /// <summary>
    /// Multiplier applied to the raw value.
    /// </summary>
    public int Multiplier { get; set; } = 1;

    /// <summary>Additive offset.</summary>
    public int Offset { get; set; } = 0;
}
