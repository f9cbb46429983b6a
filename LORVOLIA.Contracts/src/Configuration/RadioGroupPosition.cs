using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// Where a radio sits in its group: side A, side B, or both sides (AB).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RadioGroupPosition>))]
public enum RadioGroupPosition
{
    A,
    B,
    AB,
}
