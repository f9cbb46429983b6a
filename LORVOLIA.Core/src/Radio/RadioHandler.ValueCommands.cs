/*
 * Builds and sends radio commands from this handler: a peer link toggle, single-value and range
 * commands, and a generic named command, plus a routine that forces a keyed transmitter off. Each
 * command path first validates its inputs, then resolves address and preamble through EnsureReady.
 * It then hands a parameter list and an optional state-update callback to ExecuteCommandAsync. The
 * transceiver index comes from the connection info and becomes 0 when none is known. The resolved
 * address is passed under more than one key. Validation and resolution failures come back as a
 * failed CommandResult rather than an exception.
 */
using System.Collections.Concurrent;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Radio.Sync;
using Microsoft.Extensions.Logging;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Manages the lifecycle and state of a single connected radio.
/// </summary>
public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
    /// <summary>
    /// Inclusive bound on the size of a single command value: 9999 and -9999 pass, while 10000 and
    /// -10000 are rejected.
    /// </summary>
    private const int MaxCommandValue = 9999;
    /// <summary>
    /// Largest accepted distance between the two ends of a range, inclusive: with lower 0, an upper
    /// of 20000 passes and 20001 fails.
    /// </summary>
    private const int MaxRangeSpan = 20000;
    /// <summary>
    /// Number of force-stop tries made when PTT readback can confirm the release; without readback
    /// only one try is made.
    /// </summary>
    private const int MaxForceStopAttempts = 3;

    private sealed record ResolvedTarget(string Name, string Address, string Preamble);

    // ── Peer link ──

    /// <summary>
    /// Switches the link to a peer radio on or off. The peer address, when given, is
    /// resolved the same way as the radio's own address.
    /// </summary>
    public async Task<CommandResult> SetPeerLinkAsync(
        bool enabled,
        string? peerTarget,
        CancellationToken ct = default)
    {
        _logAdapter.RadioLog(j.us(-1576742986),
            $"{j.us(-1576748762)}{enabled}{j.us(-1576748322)}{peerTarget ?? j.us(-1576699388)}", null);

        // Resolves this radio's own address and preamble first, with a null target, so a radio
        // that is not ready fails before the peer is looked at.
        if (!EnsureReady(null, out string address, out string preamble, out CommandResult? error))
        {
            return error!;
        }

        string? peerAddress = null;
        string? peerPreamble = null;
        // A null, empty or whitespace peer leaves both peer values null, and those nulls are what
        // get sent.
        if (!string.IsNullOrWhiteSpace(peerTarget))
        {
            if (!EnsureReady(peerTarget, out string resolvedPeerAddress, out string resolvedPeerPreamble, out CommandResult? peerError))
            {
                return peerError!;
            }

            peerAddress = resolvedPeerAddress;
            peerPreamble = resolvedPeerPreamble;
        }

        _logger.LogDebug(j.us(-1576748352), RadioId, enabled, peerAddress);

        // The peer link state change is passed as a callback. The own address goes out under two
        // separate keys.
        return await ExecuteCommandAsync(
            j.us(-1576736617),
            s => ApplyPeerLinkState(s, enabled, peerAddress),
            ct,
            (j.us(-1576763128), enabled),
            (j.us(-1576748387), peerAddress),
            (j.us(-1576748415), peerPreamble),
            (j.us(-1576758311), address),
            (j.us(-1576758321), preamble),
            (j.us(-1576758273), address),
            (j.us(-1576693430), _info.Connection.TrxIndex.GetValueOrDefault()));
    }

    // ── Value commands ──

    /// <summary>
    /// Sends a command that carries a single signed value, rejecting values outside
    /// ±<see cref="MaxCommandValue"/>.
    /// </summary>
    private async Task<CommandResult> SendValueCommandAsync(
        string commandName,
        int value,
        Action<RadioState> updateState,
        CancellationToken ct)
    {
        _logAdapter.RadioLog(j.us(-1576742986), $"{commandName}{j.us(-1576762844)}{value}", null);

        // The range check runs before the handbook lookup and the readiness check, so an
        // out-of-range value is rejected even for an unknown command or a radio that is not ready.
        if (Math.Abs(value) > MaxCommandValue)
        {
            _logAdapter.RadioLog(j.us(-1576675158),
                $"{commandName}{j.us(-1576762411)}{value}{j.us(-1576762420)}{MaxCommandValue}{j.us(-1576762474)}", null);
            return CommandResult.Fail(j.us(-1576730601),
                $"{j.us(-1576762468)}{value}{j.us(-1576762482)}{MaxCommandValue}{j.us(-1576762474)}");
        }

        if (!_handbook.Commands.ContainsKey(commandName))
        {
            return CommandResult.Fail(j.us(-1576720937), commandName + j.us(-1576762540));
        }

        if (!EnsureReady(null, out string address, out string preamble, out CommandResult? error))
        {
            return error!;
        }

        _logger.LogDebug(j.us(-1576762498), RadioId, commandName, value);

        return await ExecuteCommandAsync(
            commandName,
            updateState,
            ct,
            (j.us(-1576762621), value),
            (j.us(-1576758311), address),
            (j.us(-1576758321), preamble),
            (j.us(-1576758273), address),
            (j.us(-1576693430), _info.Connection.TrxIndex.GetValueOrDefault()));
    }

    /// <summary>
    /// Sets the offset value on the radio.
    /// </summary>
    public async Task<CommandResult> SetOffsetAsync(int offset, CancellationToken ct = default)
    {
        // Offsets go through the shared value path, so an offset beyond ±9999 fails before
        // anything is sent.
        return await SendValueCommandAsync(j.us(-1576733031), offset, s => ApplyOffsetState(s, offset), ct);
    }

    // ── Generic command with default addressing ──

    /// <summary>
    /// Executes a named command, filling in the target address, preamble and transceiver
    /// index parameters the caller did not supply.
    /// </summary>
    public async Task<CommandResult> SendCommandAsync(
        string commandName,
        CancellationToken ct = default,
        params (string Key, object? Value)[] parms)
    {
        if (string.IsNullOrWhiteSpace(commandName))
        {
            return CommandResult.Fail(j.us(-1576730601), j.us(-1576762647));
        }

        // Only the command's existence matters here; the definition itself is discarded.
        if (!_handbook.Commands.TryGetValue(commandName, out CommandDefinition? _))
        {
            return CommandResult.Fail(j.us(-1576720937), string.Concat(j.us(-1576713217), commandName, j.us(-1576762660)));
        }

        _logger.LogDebug(j.us(-1576762698), RadioId, commandName, parms.Length);

        List<(string Key, object? Value)> parameters = new(parms);

        bool hasAddress = parms.Any(p => p.Key == j.us(-1576758311));
        bool hasPreamble = parms.Any(p => p.Key == j.us(-1576758321));
        bool hasTrxIndex = parms.Any(p => p.Key == j.us(-1576693430));
        bool hasReplyAddress = parms.Any(p => p.Key == j.us(-1576758273));

        // An address key with a null value counts as absent for targeting and falls back to the
        // default target. If the key appears more than once, the first occurrence is used.
        string target = hasAddress
            ? parms.First(p => p.Key == j.us(-1576758311)).Value?.ToString() ?? GetDefaultTargetAddress()
            : GetDefaultTargetAddress();

        // A caller-supplied target goes through the same readiness check as the default one, and a
        // failure there ends the call.
        if (!EnsureReady(target, out string address, out string preamble, out CommandResult? error))
        {
            return error!;
        }

        // Only keys the caller did not supply are added, so caller values always win. An explicit
        // non-null address is kept as given; a null one is replaced by the resolved address.
        int addressIndex = parameters.FindIndex(p => p.Key == j.us(-1576758311));
        if (addressIndex < 0)
        {
            parameters.Add((j.us(-1576758311), address));
        }
        else if (parameters[addressIndex].Value is null)
        {
            parameters[addressIndex] = (j.us(-1576758311), address);
        }

        // Presence checks use the caller's original array. An empty call therefore ends with all
        // five defaulted keys appended after the caller's own.
        if (!hasPreamble)
        {
            parameters.Add((j.us(-1576758321), preamble));
        }

        if (!hasTrxIndex)
        {
            parameters.Add((j.us(-1576693430), _info.Connection.TrxIndex.GetValueOrDefault()));
        }

        if (!hasReplyAddress)
        {
            parameters.Add((j.us(-1576758273), address));
        }

        if (!parms.Any(p => p.Key == j.us(-1576758303)))
        {
            parameters.Add((j.us(-1576758303), address));
        }

        // Passing null as the callback means this path supplies no state change of its own.
        return await ExecuteCommandAsync(commandName, null, ct, parameters.ToArray());
    }

    // ── Stuck transmitter release ──

    /// <summary>
    /// Forces the transmitter off when it is (or may be) keyed, retrying up to
    /// <see cref="MaxForceStopAttempts"/> times when the radio can confirm the release,
    /// and escalating when it cannot be released.
    /// </summary>
    private async Task ReleaseStuckTransmitterAsync(string reason)
    {
        try
        {
            // Proceeds when PTT is shown as on, or when its state is unknown but readback can
            // confirm it; an unknown state without readback is left alone.
            if (!CurrentState.Ptt && !(_pttStateUnknown && _pttReadbackAvailable))
            {
                return;
            }

            _logger.LogWarning(j.us(-1576758385), RadioId, reason);
            _logAdapter.RadioLog(j.us(-1576675158), j.us(-1576758452) + reason + j.us(-1576758419), null);

            for (int attempt = 1; attempt <= MaxForceStopAttempts; attempt++)
            {
                // CancellationToken.None keeps the release from being cut short by a caller's
                // cancellation.
                CommandResult result = await ForceStopTransmissionAsync(CancellationToken.None);

                // Without readback the outcome cannot be confirmed, so only one attempt is made.
                // It escalates only if the command failed or cached state still shows PTT on.
                if (!_pttReadbackAvailable)
                {
                    if (!result.Success || CurrentState.Ptt)
                    {
                        _logger.LogError(j.us(-1576758523), RadioId, result.Success, 5);
                        EscalateStuckTransmit(5);
                    }

                    return;
                }

                // Each attempt waits up to 1.5 s for the release, so three failed tries spend at
                // least 4.5 s waiting before escalation.
                if (await WaitForPttReleaseAsync(TimeSpan.FromMilliseconds(1500)))
                {
                    return;
                }

                _logger.LogWarning(j.us(-1576758130), RadioId, attempt, MaxForceStopAttempts);
            }

            _logger.LogError(j.us(-1576758241), RadioId, MaxForceStopAttempts);
            EscalateStuckTransmit(5);
        }
        catch (Exception ex)
        {
            // Any exception also escalates. A failure inside escalation is logged and not
            // rethrown.
            _logger.LogError(ex, j.us(-1576757943), RadioId);
            try
            {
                EscalateStuckTransmit(5);
            }
            catch (Exception escalationEx)
            {
                _logger.LogError(escalationEx, j.us(-1576758549), RadioId);
            }
        }
    }

    // ── Range command ──

    /// <summary>
    /// Sends a range between two values; the span must be positive and at most
    /// <see cref="MaxRangeSpan"/>.
    /// </summary>
    public async Task<CommandResult> SetRangeAsync(
        int lower,
        int upper,
        string? target,
        CancellationToken ct = default)
    {
        _logAdapter.RadioLog(j.us(-1576742986),
            $"{j.us(-1576759630)}{lower}{j.us(-1576759635)}{upper}{j.us(-1576759728)}{target ?? j.us(-1576759740)}", null);

        // Abs makes the order of the ends irrelevant: 100 and 250, or 250 and 100, both give a
        // span of 150. Equal ends give 0 and are rejected.
        int span = Math.Abs(upper - lower);
        if (span <= 0 || span > MaxRangeSpan)
        {
            _logAdapter.RadioLog(j.us(-1576675158),
                $"{j.us(-1576759689)}{span}{j.us(-1576759786)}{MaxRangeSpan}{j.us(-1576762474)}", null);
            return CommandResult.Fail(j.us(-1576730601),
                $"{j.us(-1576759745)}{span}{j.us(-1576759765)}{MaxRangeSpan}{j.us(-1576762474)}");
        }

        if (!_handbook.Commands.ContainsKey(j.us(-1576731739)))
        {
            return CommandResult.Fail(j.us(-1576720937), j.us(-1576759312));
        }

        // Unlike the value path, the caller chooses the target here. A null target is passed
        // through, as in the paths that use the radio's own address.
        if (!EnsureReady(target, out string address, out string preamble, out CommandResult? error))
        {
            return error!;
        }

        _logger.LogDebug(j.us(-1576759423), RadioId, lower, upper, address);

        // The state update receives the span and the resolved address rather than the two ends.
        return await ExecuteCommandAsync(
            j.us(-1576731739),
            s => ApplyRangeState(s, span, address),
            ct,
            (j.us(-1576759482), lower),
            (j.us(-1576759476), upper),
            (j.us(-1576758311), address),
            (j.us(-1576758321), preamble),
            (j.us(-1576758273), address),
            (j.us(-1576693430), _info.Connection.TrxIndex.GetValueOrDefault()));
    }
}
