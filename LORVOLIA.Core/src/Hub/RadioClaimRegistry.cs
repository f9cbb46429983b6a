using System.Collections.Concurrent;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Records which session owns a given radio. A claim is granted to the first session
/// that asks for it and held until that session releases it.
///
/// Backed by a concurrent dictionary keyed by radio ID. The comparer is case-insensitive,
/// so "cat-1" and "Cat-1" refer to the same radio.
/// </summary>
public sealed class RadioClaimRegistry
{
    /// <summary>
    /// The first claim fixes the stored key's casing.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> owners = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Try to record sessionId as the owner of radioId. Returns true when the session
    /// now owns the radio (either the first claim, or a re-claim by the existing owner);
    /// false when another session already holds it.
    /// </summary>
    public bool TryClaim(string? radioId, string? sessionId)
    {
        // Rejecting null here also keeps a null key away from the dictionary, which would
        // otherwise throw.
        if (string.IsNullOrEmpty(radioId) || string.IsNullOrEmpty(sessionId))
        {
            return false;
        }

        // GetOrAdd is atomic per key. When two sessions race, exactly one value is stored, and
        // both callers compare against that same stored owner.
        string owner = owners.GetOrAdd(radioId, sessionId);
        return string.Equals(owner, sessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Release a claim if sessionId still owns it. No-op when someone else owns the
    /// radio, so a release from a session that does not hold the claim cannot drop
    /// the live owner.
    /// </summary>
    public bool Release(string? radioId, string? sessionId)
    {
        if (string.IsNullOrEmpty(radioId) || string.IsNullOrEmpty(sessionId))
        {
            return false;
        }

        // Removes only when the stored session matches sessionId by the default string equality,
        // which is ordinal. This matches the check in TryClaim, so a session ID that differs only
        // in case can neither claim nor release the radio.
        return owners.TryRemove(
            new KeyValuePair<string, string>(radioId, sessionId));
    }

    /// <summary>The session ID that owns radioId, or null if the radio is unclaimed.</summary>
    public string? GetOwner(string? radioId)
    {
        if (string.IsNullOrEmpty(radioId))
        {
            return null;
        }

        return owners.TryGetValue(radioId, out var owner) ? owner : null;
    }

    /// <summary>True when radioId has an active owner.</summary>
    public bool IsClaimed(string? radioId) => GetOwner(radioId) is not null;
}
