using System.Text.Json.Serialization;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Minimal client-payload shape for client-to-server frequency conversion.
/// </summary>
public sealed class FrequencyOffsetPayload : IFrequencyOffsetPayload
{
    /// <summary>
    /// Null means the client sent no frequency, and conversion leaves it null.
    /// </summary>
    public long? Frequency { get; set; }
}
