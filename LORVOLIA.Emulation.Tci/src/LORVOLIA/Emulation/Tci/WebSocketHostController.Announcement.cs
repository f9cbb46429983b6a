namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// The lines announced to a TCI client on connect, and the modes that could
/// not be mapped.
/// </summary>
public sealed record TciAnnouncement(IReadOnlyList<string> Lines, IReadOnlyList<string> UnmappableModes);

/// <summary>
/// The result of handling a TCI audio command: its outcome, the negotiated
/// audio state, and the optional reply, echo and reason texts.
/// </summary>
public sealed record TciAudioCommandResolution(
    TciAudioCommandOutcome Outcome,
    TciAudioNegotiation Negotiation,
    string? ReadLine = null,
    string? EchoLine = null,
    string? Reason = null);
