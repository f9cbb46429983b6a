namespace LORVOLIA.Core.Radio;

/// <summary>
/// Payload shapes that carry a frequency which may be offset-adjusted.
/// </summary>
public interface IFrequencyOffsetPayload
{
    /// <summary>
    /// Null when the payload carries no frequency; settable so an offset can be applied.
    /// </summary>
    long? Frequency { get; set; }
}
