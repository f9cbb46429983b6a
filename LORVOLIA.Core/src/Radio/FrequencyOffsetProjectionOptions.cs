namespace LORVOLIA.Core.Radio;

/// <summary>
/// Optional settings for the ApplyOutbound and ApplyInbound overloads.
/// </summary>
public sealed class FrequencyOffsetProjectionOptions
{
    /// <summary>Reserved for diagnostics projection.</summary>
    public bool IncludeDiagnostics { get; set; }
}
