namespace LORVOLIA.Core.Hub;

/// <summary>
/// Immutable identity of the party issuing an HTTP command: a WebSocket client, a legacy owner
/// identified by session and owned radio id, or a system caller.
/// </summary>
public sealed class CommandCaller
{
    /// <summary>
    /// The constructor is private, so callers come only from the three factories, which fix
    /// IsIdentified and OwnedRadioId per kind.
    /// </summary>
    private CommandCaller(CommandCallerKind kind, string callerId, bool isIdentified, string? ownedRadioId)
    {
        Kind = kind;
        // A null callerId fails here rather than later; an empty string passes.
        CallerId = callerId ?? throw new ArgumentNullException(nameof(callerId));
        IsIdentified = isIdentified;
        OwnedRadioId = ownedRadioId;
    }

    public CommandCallerKind Kind { get; }

    /// <summary>Stable identifier for the caller — the client id for WebSocket-client callers, the session id for legacy-owner callers, a label for system callers.</summary>
    public string CallerId { get; }

    /// <summary>True when the caller presented a valid identity. Always true for legacy-owner and system callers.</summary>
    public bool IsIdentified { get; }

    /// <summary>The radio id the caller owns when identified as a legacy owner. Null for WebSocket-client and system callers.</summary>
    public string? OwnedRadioId { get; }

    /// <summary>
    /// The identified flag is passed through, so an unidentified client still gets a caller whose
    /// Kind is WebSocketClient.
    /// </summary>
    public static CommandCaller ForWebSocketClient(string clientId, bool isIdentified)
        => new(CommandCallerKind.WebSocketClient, clientId, isIdentified, null);

    public static CommandCaller ForLegacyOwner(string sessionId, string ownedRadioId)
        => new(CommandCallerKind.LegacyOwner, sessionId, true, ownedRadioId);

    public static CommandCaller ForSystem(string label)
        => new(CommandCallerKind.System, label, true, null);
}
