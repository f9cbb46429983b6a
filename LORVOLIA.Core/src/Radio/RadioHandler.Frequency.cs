/*
 * Handles VFO frequency and receiver-selection requests for one radio. Each public method first
 * checks that the radio's handbook defines the command, then resolves VFO names through
 * TryResolveVfo and builds placeholder parameters. It passes these, with an optional delegate that
 * edits the cached RadioState, to ExecuteCommandAndWaitForSetAsync. Receiver changes read a
 * snapshot of _state.RxVfos under _stateLock and are checked against the handbook's allowed
 * receiver sets before sending. Frequency changes choose between set_frequency and
 * set_other_vfo_frequency according to the command's VFO scope and the currently active VFO.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Radio.Sync;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Xml.Linq;
using RadioConnectionStatus = LORVOLIA.Contracts.Radio.RadioConnectionStatus;
using RadioState = LORVOLIA.Contracts.Radio.RadioState;

namespace LORVOLIA.Core.Radio
{
    public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
    {
        /// <summary>
        /// Sends only the transceiver index, which defaults to 0 when TrxIndex is unset. It passes
        /// a null state delegate, so no cached field is changed by this call.
        /// </summary>
        public async Task<CommandResult> UpdateVfoAAndConfirmAsync(CancellationToken cancellationToken = default)
        {
            _ifaceAdapter.RadioLog("InterfaceBrain", "UpdateVfoAAndConfirm");
            _logger.LogDebug("[{RadioId}] VFO A Update-and-Confirm requested.", RadioId);

            // The command check comes first, so a radio without this command fails with
            // NotSupported before anything else is resolved.
            if (!_handbook.Commands.ContainsKey("UpdateVfoAAndConfirm"))
                return CommandResult.Fail(ResponseCodes.NotSupported, "UpdateVfoAAndConfirm is not supported by this radio.");

            return await ExecuteCommandAndWaitForSetAsync(
                "UpdateVfoAAndConfirm",
                null,
                cancellationToken,
                ("[TrxIndex]", _radioDto.Connection.TrxIndex.GetValueOrDefault())
            );
        }

        public async Task<CommandResult> UpdateVfoBAndConfirmAsync(CancellationToken cancellationToken = default)
        {
            _ifaceAdapter.RadioLog("InterfaceBrain", "UpdateVfoBAndConfirm");

            if (!_handbook.Commands.ContainsKey("UpdateVfoBAndConfirm"))
                return CommandResult.Fail(ResponseCodes.NotSupported, "UpdateVfoBAndConfirm is not supported by this radio.");

            // A null request resolves the current VFO and its counterpart; any resolution failure
            // is returned unchanged.
            if (!TryResolveVfo(null, out var currentVfo, out var otherVfo, out var vfoError))
                return vfoError;

            _logger.LogDebug("[{RadioId}] VFO B Update-and-Confirm requested.", RadioId);

            // The state delegate copies the current VFO's cached frequency onto the other VFO; if
            // the current VFO has no cached entry, the other keeps its own value. For example,
            // with A current at 14074000 Hz, B becomes 14074000 Hz. [TargetVfo] is bound to the
            // current VFO, not the other one.
            return await ExecuteCommandAndWaitForSetAsync(
                "UpdateVfoBAndConfirm",
                state => state.WithVfo(otherVfo, v => v.Frequency = state.Vfos.TryGetValue(currentVfo, out var current) ? current.Frequency : v.Frequency),
                cancellationToken,
                ("[Vfo]", currentVfo),
                ("[OtherVfo]", otherVfo),
                ("[TargetVfo]", currentVfo),
                ("[TrxIndex]", _radioDto.Connection.TrxIndex.GetValueOrDefault())
            );
        }

        /// <summary>
        /// isSplit true adds the resolved VFO to the active receivers and false removes it; the
        /// resulting selection must still match a combination the handbook allows.
        /// </summary>
        public async Task<CommandResult> AdvancedSetAsync(string? vfo, bool isSplit, CancellationToken cancellationToken = default)
        {
            _ifaceAdapter.RadioLog("InterfaceBrain", $"AdvancedSetAsync(vfo: '{vfo}', isSplit: {isSplit})");
            _logger.LogDebug("[{RadioId}] Advanced VFO setup requested. VFO: '{Vfo}', Split: {IsSplit}", RadioId, vfo, isSplit);

            if (!_handbook.Commands.ContainsKey("AdvancedSet"))
                return CommandResult.Fail(ResponseCodes.NotSupported, "AdvancedSet is not supported by this radio.");

            if (!TryResolveVfo(vfo, out var targetVfo, out _, out var vfoError))
                return vfoError;

            // Only the first two advertised VFOs are checked; fewer than two fails with
            // NotSupported. The two names serve only this check.
            var vfoA = _handbook.AvailableVfos.ElementAtOrDefault(0);
            var vfoB = _handbook.AvailableVfos.ElementAtOrDefault(1);
            if (string.IsNullOrWhiteSpace(vfoA) || string.IsNullOrWhiteSpace(vfoB))
                return CommandResult.Fail(ResponseCodes.NotSupported, "The radio does not define two VFOs.");

            List<string> currentRxVfos;
            // Copying under the lock gives a snapshot, so the set below is built from values that
            // cannot change while it is computed.
            lock (_stateLock)
            {
                currentRxVfos = new List<string>(_state.RxVfos);
            }

            // Add and Remove are case-insensitive and leave the set unchanged when the VFO is
            // already present or already absent.
            var rxSet = new HashSet<string>(currentRxVfos, StringComparer.OrdinalIgnoreCase);
            if (isSplit)
                rxSet.Add(targetVfo);
            else
                rxSet.Remove(targetVfo);

            // Example: RxVfos is [A], isSplit is false and the target is A, so the set becomes
            // empty and the request is refused.
            if (rxSet.Count == 0)
            {
                _logger.LogWarning("[{RadioId}] Rejected receiver change: {Vfo} is the last active receiver.", RadioId, targetVfo);
                return CommandResult.Fail(ResponseCodes.InvalidParameter, "At least one receiver must stay active.");
            }

            // Rebuilds the selection in the handbook's VFO order and spelling, dropping names the
            // handbook does not advertise; a set holding b and A becomes [A, B].
            var selectedRxVfos = new List<string>();
            foreach (var availableVfo in _handbook.AvailableVfos)
            {
                if (rxSet.Contains(availableVfo))
                    selectedRxVfos.Add(availableVfo);
            }

            // A null list means no restriction. Otherwise a set matches when it has the same count
            // and each of its members is in the selection. With allowed sets [A] and [A,B], a
            // selection of [B] is rejected.
            var receiverSets = _handbook.GetReceiverSets();
            if (receiverSets != null && !receiverSets.Any(set => set.Count == selectedRxVfos.Count
                    && set.All(v => selectedRxVfos.Contains(v, StringComparer.OrdinalIgnoreCase))))
            {
                var allowedSets = string.Join(" | ", receiverSets.Select(set => "[" + string.Join(",", set) + "]"));
                _logger.LogWarning("[{RadioId}] Receiver combination {Selection} is not supported. Allowed: {Allowed}",
                    RadioId, string.Join(",", selectedRxVfos), allowedSets);
                return CommandResult.Fail(ResponseCodes.InvalidParameter,
                    "Receiver combination " + string.Join(", ", selectedRxVfos) + " is not supported. Allowed: " + allowedSets);
            }

            // The receivers are sent comma-joined, such as "A,B", and the delegate stores a new
            // list in RxVfos.
            return await ExecuteCommandAndWaitForSetAsync("AdvancedSet",
                state => state.RxVfos = new List<string>(selectedRxVfos),
                cancellationToken,
                ("[Vfo]", targetVfo),
                ("[IsSplit]", isSplit),
                ("[RxVfos]", string.Join(",", selectedRxVfos)),
                ("[TrxIndex]", _radioDto.Connection.TrxIndex.GetValueOrDefault())
            );
        }

        /// <summary>
        /// Fills in any standard placeholder the caller left out, then runs the command. Values the
        /// caller supplied are kept as given; only absent keys are added.
        /// </summary>
        private async Task<CommandResult> ExecuteAutoSyncCommandAndWaitForSetAsync(
            string commandName,
            CancellationToken cancellationToken,
            Action<RadioState>? stateUpdate,
            params (string Key, object Value)[] parameters)
        {
            if (string.IsNullOrWhiteSpace(commandName))
                return CommandResult.Fail(ResponseCodes.InvalidParameter, "Command name must not be empty.");

            if (!_handbook.Commands.TryGetValue(commandName, out _))
                return CommandResult.Fail(ResponseCodes.NotSupported, "Command '" + commandName + "' is not supported by this radio.");

            _logger.LogDebug("[{RadioId}] Executing auto-sync command {Command}.", RadioId, commandName);

            // Works on a copy so the caller's params array is not modified.
            var finalParameters = new List<(string Key, object Value)>(parameters);
            var hasVfo = parameters.Any(p => p.Key == "[Vfo]");
            var hasOtherVfo = parameters.Any(p => p.Key == "[OtherVfo]");
            var hasTrxIndex = parameters.Any(p => p.Key == "[TrxIndex]");
            var hasTargetVfo = parameters.Any(p => p.Key == "[TargetVfo]");

            // A [Vfo] entry whose value is null falls back to the current VFO, as does a missing
            // entry.
            var requestedVfo = hasVfo
                ? parameters.First(p => p.Key == "[Vfo]").Value?.ToString() ?? GetCurrentVfo()
                : GetCurrentVfo();

            if (!TryResolveVfo(requestedVfo, out var vfoName, out var otherVfo, out var vfoError))
                return vfoError;

            // When the caller gave [Vfo], the original value stays in the list while [OtherVfo],
            // [TargetVfo] and [ActiveVfo] use the resolved name.
            if (!hasVfo)
                finalParameters.Add(("[Vfo]", vfoName));
            if (!hasOtherVfo)
                finalParameters.Add(("[OtherVfo]", otherVfo));
            if (!hasTrxIndex)
                finalParameters.Add(("[TrxIndex]", _radioDto.Connection.TrxIndex.GetValueOrDefault()));
            if (!hasTargetVfo)
                finalParameters.Add(("[TargetVfo]", vfoName));
            if (!parameters.Any(p => p.Key == "[ActiveVfo]"))
                finalParameters.Add(("[ActiveVfo]", vfoName));

            return await ExecuteCommandAndWaitForSetAsync(commandName, stateUpdate, cancellationToken, finalParameters.ToArray());
        }

        /// <summary>
        /// Set a VFO frequency. <paramref name="vfo"/> must name a VFO advertised by this radio (<see cref="RadioState.AvailableVfos"/>).
        /// Ham transceivers have a fixed physical VFO count (e.g. <c>"A"</c>/<c>"B"</c>, <c>"Main"</c>/<c>"Sub1"</c>); pass any
        /// value outside that set and handbook command-building fails rather than silently falling back to the active VFO.
        /// Omitting <paramref name="vfo"/> (or passing null/empty) targets the radio's currently active VFO.
        /// </summary>
        public async Task<CommandResult> SetFrequencyAsync(long frequency, string? vfo = null, CancellationToken cancellationToken = default)
        {
            _ifaceAdapter.RadioLog("InterfaceBrain", $"SetFrequencyAsync({frequency}, vfo: {vfo ?? "current"}");

            // Zero and negative values are rejected before any VFO resolution; no upper limit is
            // checked here.
            if (frequency <= 0)
            {
                _logger.LogError("[{RadioId}] Rejected invalid frequency {Frequency}.", RadioId, frequency);
                return CommandResult.Fail(ResponseCodes.InvalidParameter, $"Invalid frequency {frequency} Hz. The frequency must be greater than zero.");
            }

            if (!TryResolveVfo(vfo, out var targetVfo, out var otherVfo, out var vfoError))
                return vfoError;

            var currentVfo = GetCurrentVfo();

            // The special path applies only when set_frequency declares the scope "active" (any
            // case) and the target differs from the current VFO. If set_frequency is absent,
            // control goes straight to the final call.
            if (_handbook.Commands.TryGetValue("set_frequency", out var setDefinition)
                && string.Equals(setDefinition.VfoScope, "active", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(targetVfo, currentVfo, StringComparison.OrdinalIgnoreCase))
            {
                // The other-VFO command is used only when the target is the one GetInactiveVfo
                // reports. Example: A current, B requested and B inactive uses this path; on a
                // radio with three VFOs, a request for C while B is the inactive one falls through
                // to the conflict error.
                if (_handbook.Commands.ContainsKey("set_other_vfo_frequency")
                    && string.Equals(GetInactiveVfo(CurrentState), targetVfo, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("[{RadioId}] Setting {Vfo} (other: {OtherVfo}) to {Frequency} via the other-VFO command.",
                        RadioId, targetVfo, otherVfo, frequency);

                    // Both bracketed placeholders and plain keys carry the same values, and
                    // [ActiveVfo] names the target rather than the current VFO.
                    return await ExecuteCommandAndWaitForSetAsync("set_other_vfo_frequency",
                        state =>
                        {
                            // The cached VFO is the one named, else the active VFO. A VFO name not in
                            // Vfos gets an entry, so the update never throws after the radio accepted it.
                            state.WithVfo(targetVfo, v => v.Frequency = frequency);
                        },
                        cancellationToken,
                        ("[Frequency]", frequency),
                        ("frequency", frequency),
                        ("vfo", targetVfo),
                        ("[Vfo]", targetVfo),
                        ("[OtherVfo]", otherVfo),
                        ("[ActiveVfo]", targetVfo),
                        ("[TrxIndex]", _radioDto.Connection.TrxIndex.GetValueOrDefault()),
                        ("[TargetVfo]", targetVfo)
                    );
                }

                // Reached when the radio can only set the active VFO and no usable other-VFO
                // command exists, so no command is sent.
                var message = $"Cannot set the frequency of {targetVfo}: this radio only sets the frequency of the current VFO ({currentVfo}). Select {targetVfo} first and try again.";
                _logger.LogWarning("[{RadioId}] Cannot set {Vfo} while {CurrentVfo} is current (requested {Frequency}).",
                    RadioId, targetVfo, currentVfo, frequency);
                return CommandResult.Fail(ResponseCodes.VfoScopeConflict, message);
            }

            _logger.LogDebug("[{RadioId}] Setting {Vfo} (other: {OtherVfo}) to {Frequency}.", RadioId, targetVfo, otherVfo, frequency);

            // Normal path: the scope is not "active", or the target already is the current VFO.
            return await ExecuteCommandAndWaitForSetAsync("set_frequency",
                state => state.WithVfo(targetVfo, v => v.Frequency = frequency),
                cancellationToken,
                ("[Frequency]", frequency),
                ("frequency", frequency),
                ("vfo", targetVfo),
                ("[Vfo]", targetVfo),
                ("[OtherVfo]", otherVfo),
                ("[ActiveVfo]", targetVfo),
                ("[TrxIndex]", _radioDto.Connection.TrxIndex.GetValueOrDefault()),
                ("[TargetVfo]", targetVfo)
            );
        }
    }
}
