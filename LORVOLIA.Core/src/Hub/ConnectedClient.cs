using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Linq;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Per-connection state; the signal queue and sequence counter may be touched from several threads,
/// the other properties carry no synchronisation.
/// </summary>
public class ConnectedClient
{
    public string ClientId { get; set; } = string.Empty;
    public WebSocket WebSocket { get; set; } = null!;
    public ClientRole Role { get; set; }
    public DateTime ConnectedAt { get; set; }
    public string RemoteEndpoint { get; set; } = string.Empty;

    // Identity fields — populated from Identify command, null until then
    public string? AppName { get; set; }
    public string? AppVersion { get; set; }
    public string? ProtocolVersion { get; set; }
    public bool IsIdentified { get; set; }

    /// <summary>
    /// True when the client identified itself as a service observer.
    /// </summary>
    public bool IsServiceObserver { get; set; }

    /// <summary>
    /// Per-client opt-in for signal frames on state changes. Defaults to false.
    /// </summary>
    public bool ReceiveSignal { get; set; }

    // Radio ids with a pending state signal for this client, deduplicated case-insensitively.
    private readonly object pendingStateUpdatesLock = new();
    /// <summary>
    /// Ids differing only in case, such as "Rig1" and "RIG1", count as one pending signal.
    /// </summary>
    private readonly HashSet<string> pendingStateUpdates = new(StringComparer.OrdinalIgnoreCase);
    private bool pendingStateUpdatesScheduled;

    /// <summary>
    /// Adds the radio to the pending signal queue and returns true if the caller should schedule a
    /// drain — i.e. this is the first signal queued since the last drain. Subsequent calls return
    /// false until the drain calls <see cref="TakePendingSignal"/> and clears the scheduled flag.
    /// </summary>
    public bool QueueSignal(string radioId)
    {
        lock (pendingStateUpdatesLock)
        {
            pendingStateUpdates.Add(radioId);
            // Once a drain is scheduled, the radio is added to the set that drain will take, so no
            // second drain is requested.
            if (pendingStateUpdatesScheduled) return false;
            pendingStateUpdatesScheduled = true;
            return true;
        }
    }

    public IReadOnlyList<string> TakePendingSignal()
    {
        lock (pendingStateUpdatesLock)
        {
            // The flag is cleared even when nothing is pending, so the next QueueSignal returns
            // true and schedules a fresh drain.
            pendingStateUpdatesScheduled = false;
            if (pendingStateUpdates.Count == 0) return Array.Empty<string>();
            // The copy is returned and the set cleared under the same lock, so a radio queued
            // concurrently lands in either this snapshot or the next.
            var snapshot = pendingStateUpdates.ToList();
            pendingStateUpdates.Clear();
            return snapshot;
        }
    }

    public void ClearPendingSignal()
    {
        // Only the set is cleared; the scheduled flag stays as it was, so a drain already
        // scheduled still runs and calls TakePendingSignal.
        lock (pendingStateUpdatesLock) pendingStateUpdates.Clear();
    }

    /// <summary>
    /// Time of the last state update sent to this client; starts at the time the client object was created.
    /// </summary>
    public DateTime LastStateUpdateAt { get; set; } = DateTime.UtcNow;

    /// <summary>The keepalive loop's name for <see cref="LastStateUpdateAt"/>.</summary>
    public DateTime LastSeenAt => LastStateUpdateAt;

    /// <summary>
    /// Per-connection seq generator for terminal CommandResult frames. Each connection owns its
    /// own counter; see <see cref="AnchorStateSeq"/> for setting its starting point.
    /// </summary>
    private long stateSeq;
    public long StateSeq => Interlocked.Read(ref stateSeq);

    /// <summary>
    /// Anchor the per-connection counter at <paramref name="anchor"/> so the next
    /// <see cref="NextStateSeq"/> returns <c>anchor + 1</c>.
    /// </summary>
    public void AnchorStateSeq(long anchor) => Interlocked.Exchange(ref stateSeq, anchor);

    /// <summary>
    /// Returns the incremented value atomically, e.g. after AnchorStateSeq(41) the next two calls
    /// give 42 and 43.
    /// </summary>
    public long NextStateSeq() => Interlocked.Increment(ref stateSeq);

    /// <summary>Per-client send lock.</summary>
    public SemaphoreSlim SendLock { get; } = new(1, 1);

    /// <summary>The entry for this client in a group status.</summary>
    public LORVOLIA.Contracts.Protocol.Management.ClientInfo ToClientInfo() => new()
    {
        ClientId = ClientId,
        AppName = AppName,
        IsSubscribed = ReceiveSignal,
        Role = IsServiceObserver ? "observer" : Role == ClientRole.Master ? "master" : "slave",
    };
}
