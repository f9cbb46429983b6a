namespace LORVOLIA.Core.Audio;

/// <summary>
/// The one place an "open failed → what endpoint should the next attempt use" decision is allowed to
/// happen (spec §10.4's "re-enumerate / re-associate / try next candidate / clear the active link" and
/// §14.8's explicit stable-location/hardware-identity re-association rule).
///
/// <para>A device only round-trips as "the same one" when its saved
/// <see cref="AudioEndpointReference.DeviceId"/> is still present-and-healthy and no HardwareId on both
/// sides contradicts it. One-sided identifiers (only one side has one) never count against it.
/// Otherwise a replacement needs a HardwareId match, preferably at a Container/Location consistent with
/// what was saved.</para>
/// </summary>
public static class AudioEndpointRecovery
{
    /// <summary>
    /// Resolves the endpoint the next <c>Open</c> attempt should use (or records why there isn't one):
    /// <para>
    /// (a) still-present-healthy → use the same id, unless both sides report a HardwareId and they
    /// differ, which is refused;
    /// </para>
    /// <para>
    /// (b) missing/unhealthy with no saved HardwareId → <see cref="AudioEndpointRecoveryOutcome.RefusedNoCandidate"/>;
    /// no selectable HardwareId match → <see cref="AudioEndpointRecoveryOutcome.RefusedNoCandidate"/>;
    /// </para>
    /// <para>
    /// (c) with a saved Location → exactly one HardwareId match at a consistent Container/Location is
    /// used; more than one is <see cref="AudioEndpointRecoveryOutcome.Ambiguous"/>;
    /// </para>
    /// <para>
    /// (d) otherwise more than one HardwareId match is <see cref="AudioEndpointRecoveryOutcome.Ambiguous"/>,
    /// and a single one is used only when <paramref name="allowDifferentLocation"/> is set, else
    /// <see cref="AudioEndpointRecoveryOutcome.RefusedDifferentLocation"/>.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <paramref name="claimedByOtherRadios"/> (spec §14.8 "another radio already uses"): a replacement
    /// candidate whose id an OTHER configured radio has already claimed is excluded from recovery rather
    /// than being handed over.
    /// </remarks>
    public static AudioEndpointRecoveryResult Resolve(
        AudioEndpointReference? saved,
        IReadOnlyList<AudioDeviceDescriptor> candidates,
        bool allowDifferentLocation,
        ISet<string>? claimedByOtherRadios = null)
    {
        // Returns NotConfigured with an empty reason when there is no saved id, so nothing is
        // opened and nothing is reported as failed.
        if (saved is null || string.IsNullOrWhiteSpace(saved.DeviceId))
        {
            return new AudioEndpointRecoveryResult(null, AudioEndpointRecoveryOutcome.NotConfigured, string.Empty, null);
        }

        // "Present and healthy" for recovery is Active + has a MixFormat — the same, narrower bar
        // AudioDeviceRuntime's own pre-open presence check already uses (a candidate without a MixFormat
        // isn't safely open-able yet, even though the enumeration still returned it).
        List<AudioDeviceDescriptor> healthy = (candidates ?? Array.Empty<AudioDeviceDescriptor>())
            .Where(candidate => candidate.State == AudioDeviceState.Active && candidate.MixFormat is not null)
            .ToList();

        // Radios claimed elsewhere are removed only from replacement matching; the same-slot
        // lookup below still uses healthy, so a radio's own saved id is never hidden by a claim on
        // it.
        List<AudioDeviceDescriptor> selectable = claimedByOtherRadios is null || claimedByOtherRadios.Count == 0
            ? healthy
            : healthy.Where(candidate => !claimedByOtherRadios.Contains(candidate.Id)).ToList();

        // Ids compare case-insensitively, so a saved id differing only in case still counts as the
        // same slot.
        AudioDeviceDescriptor? sameSlot = healthy.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, saved.DeviceId, StringComparison.OrdinalIgnoreCase));

        // The same slot wins before any HardwareId search, so a still-present device is never
        // swapped for a twin.
        if (sameSlot is not null)
        {
            // A slot whose HardwareId now disagrees with what was saved (e.g. the operator swapped
            // hardware onto the very same endpoint id) is refused rather than silently reopened.
            if (!string.IsNullOrWhiteSpace(saved.HardwareId)
                && !string.IsNullOrWhiteSpace(sameSlot.HardwareId)
                && !string.Equals(saved.HardwareId, sameSlot.HardwareId, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching slot's id is returned with a refusal outcome, so callers must
                // check Outcome, not just a non-null id.
                return new AudioEndpointRecoveryResult(
                    sameSlot.Id,
                    AudioEndpointRecoveryOutcome.RefusedHardwareIdMismatch,
                    $"{DescribeEndpoint(saved)} reappeared at its expected slot, but reports HardwareId {sameSlot.HardwareId} "
                        + $"instead of the saved {saved.HardwareId} — "
                        + "refusing to reopen it as though nothing changed.",
                    null);
            }

            return new AudioEndpointRecoveryResult(
                sameSlot.Id, AudioEndpointRecoveryOutcome.SavedEndpointUsable, string.Empty, null);
        }

        // A missing device with no saved HardwareId has no key for matching, so recovery stops
        // rather than guess by name or position.
        if (string.IsNullOrWhiteSpace(saved.HardwareId))
        {
            return new AudioEndpointRecoveryResult(
                null,
                AudioEndpointRecoveryOutcome.RefusedNoCandidate,
                DescribeEndpoint(saved) + " is missing and has no HardwareId to search for a candidate by — can't offer a safe "
                    + "replacement, so no radio is opened onto unknown hardware.",
                null);
        }

        List<AudioDeviceDescriptor> byHardwareId = selectable.Where(candidate =>
                string.Equals(candidate.HardwareId, saved.HardwareId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (byHardwareId.Count == 0)
        {
            // Counted against healthy rather than selectable only to pick the reason text; the
            // outcome is RefusedNoCandidate either way.
            int blocked = healthy.Count(candidate =>
                string.Equals(candidate.HardwareId, saved.HardwareId, StringComparison.OrdinalIgnoreCase));
            return new AudioEndpointRecoveryResult(
                null,
                AudioEndpointRecoveryOutcome.RefusedNoCandidate,
                blocked > 0
                    ? $"{DescribeEndpoint(saved)} is missing or unhealthy, and every present endpoint reporting HardwareId {saved.HardwareId} "
                        + "is already in use by another configured radio (spec §14.8 \"another radio already uses\") — "
                        + "it's excluded rather than offered as this radio's replacement."
                    : $"{DescribeEndpoint(saved)} is missing or unhealthy, and no present endpoint reports that HardwareId "
                        + $"({saved.HardwareId}) either — nothing can be declared as a replacement without an explicit "
                        + "operator action, so no radio will be opened onto unknown hardware in the meantime.",
                null);
        }

        // Location is only a filter here: if no HardwareId match sits at a consistent
        // Container/Location, control falls through to the plain HardwareId rules below instead of
        // refusing.
        if (!string.IsNullOrWhiteSpace(saved.LocationId))
        {
            List<AudioDeviceDescriptor> preferred = byHardwareId
                .Where(candidate => saved.MatchesDevice(candidate.ContainerId, candidate.LocationId))
                .ToList();

            // Exactly one located match is accepted without allowDifferentLocation; the descriptor
            // is returned so the caller uses its reported format, not the saved one.
            if (preferred.Count == 1)
            {
                AudioDeviceDescriptor located = preferred[0];
                return new AudioEndpointRecoveryResult(
                    located.Id,
                    AudioEndpointRecoveryOutcome.ReplacedByLocationMatch,
                    $"{DescribeEndpoint(saved)} is missing or unhealthy, and exactly one present endpoint, \"{located.FriendlyName}\" (new id: "
                        + $"{located.Id}), reports HardwareId {saved.HardwareId} with a Container/Location consistent with what was saved — "
                        + "not proof of the same physical device (spec §5.4 / UI-SERVICES-GAPS.md TODO-UC); the radio is retargeted to "
                        + "that candidate's id.",
                    located);
            }

            if (preferred.Count > 1)
            {
                return new AudioEndpointRecoveryResult(
                    null,
                    AudioEndpointRecoveryOutcome.Ambiguous,
                    $"{DescribeEndpoint(saved)} is missing or unhealthy, and {preferred.Count} candidates all report the saved HardwareId "
                        + "with a Container/Location consistent with what was saved — HardwareId is necessary "
                        + $"but not sufficient (spec §14.8), so nothing to safely pick: {Describe(preferred)}"
                        + ".",
                    null);
            }
        }

        // Two or more HardwareId matches with no single located winner are ambiguous regardless of
        // allowDifferentLocation.
        if (byHardwareId.Count > 1)
        {
            return new AudioEndpointRecoveryResult(
                null,
                AudioEndpointRecoveryOutcome.Ambiguous,
                $"{DescribeEndpoint(saved)} is missing or unhealthy, and {byHardwareId.Count} candidates all report HardwareId "
                    + $"{saved.HardwareId} — HardwareId is necessary but not sufficient (spec §14.8), so nothing to safely pick: "
                    + $"{Describe(byHardwareId)}"
                    + ".",
                null);
        }

        // Reached only with exactly one match, since zero and many both returned above, so index 0
        // is the sole candidate.
        AudioDeviceDescriptor replacement = byHardwareId[0];
        // A lone HardwareId match with no location evidence is opened only with the explicit
        // opt-in; otherwise it is named in the reason but Id stays null.
        if (!allowDifferentLocation)
        {
            return new AudioEndpointRecoveryResult(
                null,
                AudioEndpointRecoveryOutcome.RefusedDifferentLocation,
                $"{DescribeEndpoint(saved)} is missing or unhealthy; \"{replacement.FriendlyName}\" (new id: {replacement.Id}) is the "
                    + $"only present endpoint reporting HardwareId {saved.HardwareId} — NOT opened automatically; "
                    + "an explicit operator declaration (\"use replacement\") is required first, and even then is a prefer-only "
                    + "match, not proof of the same physical device (spec §5.4 / UI-SERVICES-GAPS.md TODO-UC); no radio is opened "
                    + "onto unknown hardware in the meantime.",
                null);
        }

        return new AudioEndpointRecoveryResult(
            replacement.Id,
            AudioEndpointRecoveryOutcome.ReplacedByExplicitHardwareIdPreferOnly,
            $"{DescribeEndpoint(saved)} is missing or unhealthy (spec §14.8 treats that as unavailable); exactly one present "
                + $"endpoint, \"{replacement.FriendlyName}\" (new id: {replacement.Id}), reports HardwareId {saved.HardwareId} — "
                + "explicit operator declaration allowed using it as a HardwareId-only, prefer-only match, not proof of the "
                + "same physical device (spec §5.4 / UI-SERVICES-GAPS.md TODO-UC); the radio is retargeted to that candidate's id.",
            replacement);
    }

    /// <summary>
    /// Falls back to the quoted id when no friendly name was saved, so messages always identify the
    /// endpoint.
    /// </summary>
    private static string DescribeEndpoint(AudioEndpointReference reference) =>
        string.IsNullOrWhiteSpace(reference.DeviceName)
            ? "\"" + reference.DeviceId + "\""
            : $"\"{reference.DeviceName}\" (id {reference.DeviceId})";

    private static string Describe(IEnumerable<AudioDeviceDescriptor> devices) =>
        string.Join("; ", devices.Select(d => $"\"{d.FriendlyName}\" (id {d.Id}, HardwareId {d.HardwareId ?? "unreported"})"));
}
