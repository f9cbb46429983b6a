namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// A typed CAT action derived from one TCI command plus the projection key
/// it maps to.
/// </summary>
/// <remarks>
/// <c>Parameters</c> is the dictionary a CAT action request carries.
/// <see cref="TxAudioRequested"/> marks a command that asks for transmit audio.
/// </remarks>
public sealed record TciCommandResolution(
    TciCommandOutcome Outcome,
    string? Action = null,
    IReadOnlyDictionary<string, object?>? Parameters = null,
    string? ProjectionKey = null,
    string? Reason = null,
    bool TxAudioRequested = false);
