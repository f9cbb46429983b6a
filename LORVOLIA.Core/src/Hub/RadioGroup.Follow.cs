using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Manages a group of radios: creates handlers, wires events, and processes commands.
/// One instance per configured group.
/// </summary>
public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    /// <summary>
    /// True when the change is non-empty and every changed property is one of the listed properties.
    /// </summary>
    private static bool IsListedPropertiesOnly(IReadOnlyList<string> changedProperties)
    {
        if (changedProperties.Count == 0)
            return false;

        foreach (var property in changedProperties)
        {
            // SignalOnlyProperties holds the listed properties. A single unlisted property makes the whole change
            // fail, and an empty change also returns false.
            if (!SignalOnlyProperties.Contains(property))
                return false;
        }

        return true;
    }

    // ==================== STATE BROADCASTING ====================

    /// <summary>
    /// Pushes the leader's new <paramref name="e"/> state to any per-follower reconciler bound to
    /// that leader. Synchronous and non-blocking: it snapshots the follower dictionary and only
    /// <i>signals</i> reconcilers. A no-op when the group has no Follow pairs or when the change
    /// does not touch the leader's primary VFO frequency.
    /// </summary>
    private void OnLeaderStateChanged(RadioStateChangedEventArgs e)
    {
        try
        {
            // Copied to a local once so the count check and the loop see the same dictionary even
            // if RebuildFollowers swaps _followReconcilers meanwhile.
            var followers = _followReconcilers; // consistent for this call (reference-swapped on reload)
            if (followers.Count == 0)
                return;

            // Filtering here keeps reconcilers from being signalled for changes such as mode or
            // meter updates that carry no primary-VFO frequency.
            bool freqChanged =
                IsPrimaryFrequencyChange(e); // The leader drives its followers with its primary VFO.
            if (!freqChanged)
                return;

            foreach (var follower in followers.Values)
            {
                // Leader ids compare case-insensitively, matching the OrdinalIgnoreCase
                // dictionaries built in RebuildFollowers.
                if (follower.LeadingId.Equals(e.RadioId, StringComparison.OrdinalIgnoreCase))
                    follower.Notify(e.NewState);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed so a failing reconciler cannot break the
            // state-change event that raised this call.
            _logger.LogError(ex, "Failed to propagate leader state change for radio {RadioId} in group {GroupId}", e.RadioId, GroupId);
        }
    }

    /// <summary>
    /// True when the change (leader side) updates the frequency of the leader's primary VFO.
    /// </summary>
    private static bool IsPrimaryFrequencyChange(RadioStateChangedEventArgs e)
    {
        string primary = FollowerReconciler.PrimaryVfo(e.NewState);
        string aSeg = "format." + primary + ".freq";
        // The leader side also accepts the ".freq.N" key; the follower side below matches only
        // "format.<vfo>.freq". For example, with primary "A" the leader accepts "format.A.freq" or
        // "format.A.freq.N".
        string legacyKey = "format." + primary + ".freq.N";
        foreach (var p in e.ChangedProperties)
        {
            if (p.Equals(aSeg, StringComparison.Ordinal) || p.Equals(legacyKey, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reverse push for a bidirectional follower: when the follower radio's own primary VFO
    /// frequency changes, its reconciler is signalled so it can push the equivalent into the leader.
    /// </summary>
    private void OnFollowerStateChanged(RadioStateChangedEventArgs e)
    {
        try
        {
            var followers = _followReconcilers; // consistent for this call (reference-swapped on reload)
            // Only followers configured as bidirectional push back to their leader; one-way
            // followers and radios with no follow link return here.
            if (followers.Count == 0 ||
                !followers.TryGetValue(e.RadioId, out var fr) ||
                !fr.IsBidirectional)
                return;

            if (!IsFollowerFrequencyChange(e))
                return;

            fr.NotifyFollowerChanged(e.NewState);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to propagate follower state change for radio {RadioId} in group {GroupId}",
                e.RadioId, GroupId);
        }
    }

    /// <summary>
    /// True when the change (follower side) updates the frequency of the follower's own primary VFO.
    /// </summary>
    private static bool IsFollowerFrequencyChange(RadioStateChangedEventArgs e)
    {
        string primary = FollowerReconciler.PrimaryVfo(e.NewState);
        string aSeg = "format." + primary + ".freq";
        foreach (var p in e.ChangedProperties)
        {
            if (p.Equals(aSeg, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    // ==================== LIFECYCLE EVENTS ====================

    private void OnHandlerStateChanged(object? sender, ConnectionStateChangedEventArgs e)
    {
        _logger.LogInformation("Radio {OldState} -> {NewState}", e.OldState, e.NewState);

        // Broadcast to all registered clients
        var handler = sender as IRadioHandler;
        var scope = handler != null
            ? BroadcastScope.ForRadio(handler.RadioId, new List<string> { StateChangeCategories.Data })
            : BroadcastScope.ForAllRadios();
        // Fire-and-forget: the broadcast task is discarded so the connection-state event is not
        // held up by slow clients.
        _ = BroadcastRadioStateAsync(scope, null);

        // A (re)connecting Con follower re-asserts the leader's state once it's Connected.
        if (handler != null && e.NewState == ConnectionState.Connected &&
            _followReconcilers.TryGetValue(handler.RadioId, out var reconnectedFollower))
            NotifyFollowerConnected(reconnectedFollower);
    }

    /// <summary>
    /// Issues a follower's (re)connect assert: re-asserts the leader's current state, but only if
    /// the leader is also connected.
    /// </summary>
    private void NotifyFollowerConnected(FollowerReconciler follower)
    {
        try
        {
            if (_radios.TryGetValue(follower.LeadingId, out var leadingHandler) &&
                leadingHandler.ConnectionState == ConnectionState.Connected)
                follower.Notify(leadingHandler.CurrentState);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to notify re-connected follower {FollowerId} in group {GroupId}",
                follower.FollowerId, GroupId);
        }
    }

    // ==================== CONSOLE LOGGING ====================

    private void LogToConsole(string message, ConsoleColor levelColor, ConsoleColor messageColor)
    {
        // When a console writer is set it takes the message in place of the logger, so the same
        // text is never written by both.
        if (_writeConsoleLogLine != null)
        {
            _writeConsoleLogLine("INFO", message, levelColor, messageColor);
            return;
        }

        _logger.LogInformation("{Message}", message);
    }

    // ==================== BROADCAST HELPERS ====================

    /// <summary>
    /// Maps the scope's target radio to a copy of the scope's changed properties, when that radio
    /// is among <paramref name="states"/>.
    /// </summary>
    private static Dictionary<string, List<string>> MapChangedPropertiesByRadio(
        BroadcastScope scope,
        IReadOnlyList<RadioState> states)
    {
        var result = new Dictionary<string, List<string>>();
        // An all-radios scope or an empty change list yields an empty map, meaning no per-radio
        // property filter.
        if (scope.TargetRadioId() == null || scope.ChangedProperties == null || scope.ChangedProperties.Count == 0)
            return result;

        var state = states.FirstOrDefault(s =>
            string.Equals(s.RadioId, scope.TargetRadioId(), StringComparison.OrdinalIgnoreCase));
        if (state != null)
            result[state.RadioId] = new List<string>(scope.ChangedProperties);

        return result;
    }

    // ==================== EXCLUSIVE CONTROL HOST ====================

    RadioClaimRegistry IExclusiveControlHost.Claims => _radioClaims;

    IRadioHandler? IExclusiveControlHost.FindRadio(string radioId)
    {
        if (!_radios.TryGetValue(radioId, out var handler))
            return null;

        return handler;
    }

    RadioState? IExclusiveControlHost.GetProjectedState(string radioId)
    {
        // A radio that is not connected reports no projected state, the same as an unknown id.
        if (!_radios.TryGetValue(radioId, out var handler) || handler.ConnectionState != ConnectionState.Connected)
            return null;

        return ProjectState(handler.CurrentState);
    }

    void IExclusiveControlHost.NotifyStateChanged(string radioId)
    {
        _ = BroadcastRadioStateAsync(BroadcastScope.ForRadio(radioId, new List<string> { StateChangeCategories.ExclusiveControl }), null);
    }

    // ==================== FOLLOW LINKS ====================

    /// <summary>
    /// Rebuilds the follow links from the group configuration. Reconcilers whose link is unchanged
    /// are kept; the others are created anew, and the ones no longer in use are stopped.
    /// </summary>
    private void RebuildFollowers()
    {
        var links = new Dictionary<string, FollowLink>(StringComparer.OrdinalIgnoreCase);
        foreach (var radio in _configuration.Radios)
        {
            var follow = radio.Follow;
            // A radio with a blank leader id is treated as having no follow link. Duplicate radio
            // ids overwrite earlier entries case-insensitively, so the last one wins.
            if (follow != null && !string.IsNullOrWhiteSpace(follow.LeadingRadioId))
                links[radio.Id] = new FollowLink(follow.LeadingRadioId, follow.FrequencyBasis, follow.Bidirectional);
        }

        var oldLinks = _followLinks;
        var oldFollowers = _followReconcilers;
        var followers = new Dictionary<string, FollowerReconciler>(StringComparer.OrdinalIgnoreCase);
        foreach (var (followerId, link) in links)
        {
            // Reuse needs both the old reconciler and an equal old link; a follower whose leader,
            // basis or direction changed gets a fresh reconciler rather than a mutated one.
            if (oldFollowers.TryGetValue(followerId, out var existing) &&
                oldLinks.TryGetValue(followerId, out var oldLink) && oldLink == link)
                followers[followerId] = existing;
            else
                followers[followerId] = CreateFollowerReconciler(followerId, link);
        }

        // _followLinks is assigned before _followReconcilers, and each is swapped as a whole reference, so a reader that
        // copies one into a local sees a complete map, never one being filled.
        _followLinks = links;
        _followReconcilers = followers;

        // A reconciler is stopped only after the new dictionaries are published, so handlers
        // reading _followReconcilers never pick up one that is already stopping. A reconciler kept across the
        // rebuild is the same reference in both maps and is left running.
        foreach (var (followerId, oldFollower) in oldFollowers)
        {
            if (!followers.TryGetValue(followerId, out var current) || !ReferenceEquals(current, oldFollower))
                _ = StopFollowerAsync(oldFollower);
        }
    }

    private FollowerReconciler CreateFollowerReconciler(string followerId, FollowLink link)
    {
        return new FollowerReconciler(
            followerId,
            link,
            () => _radios.TryGetValue(followerId, out var follower) ? follower : null,
            GetVfoFrequencyOffset,
            _logger,
            () => _radios.TryGetValue(link.LeadingRadioId, out var leading) ? leading : null,
            (frequency, vfo, ct) => SendFollowFrequencyAsync(followerId, link.LeadingRadioId, frequency, vfo, ct),
            null,
            null);
    }

    private Task<ResponseMessage> SendFollowFrequencyAsync(string radioId, string leadingId, long frequency, string vfo, CancellationToken ct)
    {
        var request = new RequestMessage
        {
            Action = ControlActions.SetFrequency,
            RadioId = leadingId,
            Params = new Dictionary<string, object>
            {
                ["frequency"] = frequency,
                ["vfo"] = vfo
            }
        };
        var caller = CommandCaller.ForLegacyOwner("follow:" + radioId, leadingId);
        return ProcessCommandAsync(request, caller, ct);
    }

    private bool IsFollower(string radioId)
    {
        return _followLinks.ContainsKey(radioId);
    }

    private IEnumerable<string> GetFollowersOf(string leadingId)
    {
        return _followLinks
            .Where(pair => pair.Value.LeadingRadioId.Equals(leadingId, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Key);
    }

    // ==================== COMMAND HANDLERS ====================

    private ResponseMessage HandleGetRadios(RequestMessage request)
    {
        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new ResultEnvelope<IReadOnlyList<RadioState>>(GetRadioStates())
        };
    }

    private ResponseMessage HandleGetRadioState(RequestMessage request)
    {
        if (!TryGetHandler(request.RadioId, out var handler))
        {
            return new ResponseMessage
            {
                Id = request.Id,
                Success = false,
                Error = new ErrorInfo
                {
                    Code = "RADIO_NOT_FOUND",
                    Message = "Radio not found: " + request.RadioId
                }
            };
        }

        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            RadioId = request.RadioId,
            Result = ProjectState(handler.CurrentState)
        };
    }

    private bool TryGetClient(CommandCaller caller, out ConnectedClient? client)
    {
        client = null;
        // Only client callers map to a connected client. System callers such as the follow path
        // always get false with a null client.
        if (caller.Kind != CommandCallerKind.WebSocketClient)
            return false;

        // Both client maps are checked, _clients first, then _observerClients.
        return _clients.TryGetValue(caller.CallerId, out client) || _observerClients.TryGetValue(caller.CallerId, out client);
    }
}
