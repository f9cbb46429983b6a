/*
 * Keeps this radio's shared RadioState and publishes its changes, and guards against a
 * transmission that never ends. Pushed values pass through validation, and then UpdateState
 * applies them under _stateLock. It clears metering where needed, compares the result with the
 * last published snapshot, and raises RadioStateChanged when something differs or ten seconds have
 * passed. When an update flips Ptt, a one-shot watchdog timer is armed or cancelled. If the timer
 * fires, the watchdog forces a stop and re-arms itself every 5 seconds until the stop no longer
 * needs a retry or the adapter is found disconnected. TCI initialization registers reported modes
 * in the handbook maps and publishes the supported mode list.
 */
using Microsoft.Extensions.Logging;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Radio.Sync;
using System.Collections.Concurrent;

namespace LORVOLIA.Core.Radio;

public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
    /// <summary>
    /// Runs as an event handler, so any failure is logged rather than thrown back to the TCI side.
    /// An empty mode list returns early and leaves the previously published modes untouched.
    /// </summary>
    private void HandleTciInitialized(object? sender, TciInitializedEventArgs e)
    {
        try
        {
            if (e.SupportedModes.Count == 0) return;

            foreach (var mode in e.SupportedModes)
            {
                if (!_handbook.ReverseModeMap.ContainsKey(mode))
                {
                    _handbook.ReverseModeMap[mode] = mode;
                    // ModeMap gets its identity entry only if the name is absent there too, so an
                    // existing forward mapping is never overwritten.
                    if (!_handbook.ModeMap.ContainsKey(mode))
                        _handbook.ModeMap[mode] = mode;
                }
            }

            // Distinct keeps the first spelling it meets, so reported modes "usb" and "USB" that
            // both map to themselves publish only "usb".
            var distinctModes = e.SupportedModes.Select(GetCanonicalModeName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _handbook.SupportedModes = distinctModes;

            // DetectStateChanges does not compare SupportedModes, so this update alone yields no
            // change key. The event carries the new list only when another field changed or the
            // ten-second heartbeat is due.
            UpdateState(s =>
            {
                s.SupportedModes = distinctModes;
            });

            _logger.LogInformation("TCI modes dynamically loaded for {RadioId}: {Modes}", RadioId, string.Join(", ", distinctModes));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process TCI initialization data for {RadioId}.", RadioId);
        }
    }

    // ------------------------------------------------------------------

    #region Radio Health & Diagnostics

    /// <summary>Cancels any currently pending diagnostic checks.</summary>
    public void CancelDiagnostics()
    {
        try
        {
            // The lock keeps the source from being swapped while it is cancelled; a null source
            // means nothing is pending. Cancel on a disposed source throws, and the catch logs
            // that as a warning.
            lock (_diagnosticCtsLock)
            {
                _diagnosticCts?.Cancel();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cancelling diagnostics for {RadioId}", RadioId);
        }
    }

    // -------------------------------------------------------------------------
    // Diagnostics
    // -------------------------------------------------------------------------

    /// <summary>
    /// Reads a single command once on demand, without merging the result into the reported value.
    /// </summary>
    /// <param name="commandName">Command name from one-off operations list to probe.</param>
    /// <param name="ct">Cancellation token for async operation.</param>
    public Task<ReadCommandResult> ReadCommandOnceAsync(string commandName, CancellationToken ct = default)
        => ReadCommandOnceAsync(commandName, false, "vfoA", ct);

    /// <summary>
    /// Reads a single command once on demand via a proactive read probe,
    /// without requiring continuous monitoring. Used for on-demand config audit.
    /// </summary>
    /// <param name="commandName">Command name from one-off operations list to probe.</param>
    /// <param name="applyToState">If <c>true</c>, the raw probe result is returned in <c>Result</c>.</param>
    /// <param name="ct">Cancellation token for async operation.</param>
    public Task<ReadCommandResult> ReadCommandOnceAsync(string commandName, bool applyToState, CancellationToken ct = default)
        => ReadCommandOnceAsync(commandName, applyToState, "vfoA", ct);

    /// <summary>
    /// Both public overloads land here with "vfoA", and the caller's flag and token are passed on
    /// with the literal "once".
    /// </summary>
    private async Task<ReadCommandResult> ReadCommandOnceAsync(
        string commandName,
        bool applyToState,
        string defaultRxVfo,
        CancellationToken ct = default)
    {
        // The read goes through the same transaction path as polling (ReadCommandAsync); the
        // configured RX VFO default is not needed there, since the handbook command names its VFO.
        return await ReadAndApplyAsync(commandName, applyToState, "once", ct);
    }

    // ------------------------------------------------------------------

    #region State helpers

    /// <summary>
    /// Apply state changes under the lock and trigger the change event if necessary.
    /// </summary>
    private void UpdateState(Action<RadioState> modifier)
    {
        // These are declared outside the lock because the PTT hook, logging and event below run
        // after _stateLock is released.
        RadioState before;
        RadioState after;
        List<string> changes;
        bool shouldFire;

        lock (_stateLock)
        {
            before = _state.Clone();
            modifier(_state);
            // While metering is disabled, receive readings are wiped on every update, including
            // any the modifier just wrote.
            if (!_meteringEnabled) ClearMeteringForNewTransmission(_state);
            // Transmit readings are cleared only on the true-to-false PTT edge, not on every
            // receive-time update.
            if (before.Ptt && !_state.Ptt)
                ClearIdleDrivenMeteringMonitoringState(_state);
            _state.Timestamp = DateTime.UtcNow;
            _state.LastSeen = DateTime.UtcNow;

            after = _state.Clone();
            // The comparison is against the last published snapshot. Timestamp and LastSeen are
            // not compared, so refreshing them never counts as a change.
            changes = DetectStateChanges(_lastPublishedState, after);

            // This is a heartbeat. With changes at t=0 and none afterwards, an update at t=4 stays
            // silent and one at t=11 fires with an empty change list.
            shouldFire = changes.Count > 0 || (DateTime.UtcNow - _lastPublishedAt).TotalSeconds >= 10;
            if (shouldFire)
            {
                _lastPublishedState = after.Clone();
                _lastPublishedAt = DateTime.UtcNow;
            }
        }

        // This runs outside _stateLock, so the watchdog lock is never taken while the state lock
        // is held.
        if (before.Ptt != after.Ptt)
            SetInterfacePttState(after.Ptt);

        if (shouldFire)
        {
            // A heartbeat with no changes logs nothing but still raises the event below.
            if (changes.Count > 0)
            {
                // Metering-only change sets are logged at trace level, everything else at debug level.
                LogLevel logLevel = RadioStateChangedEventArgs.IsMeteringOnlyChangeSet(changes)
                    ? LogLevel.Trace
                    : LogLevel.Debug;
                // Checking IsEnabled first avoids joining the change list when that level is
                // switched off.
                if (_logger.IsEnabled(logLevel))
                    _logger.Log(logLevel, "Radio {RadioId} state changed: {Changes}", RadioId, string.Join(", ", changes));
            }
            try
            {
                // A subscriber's exception is logged so it never propagates into whichever caller
                // triggered the update.
                RadioStateChanged?.Invoke(this, new RadioStateChangedEventArgs(RadioId, before, after, changes));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error invoking RadioStateChanged event for {RadioId}", RadioId);
            }
        }
    }

    /// <summary>Gets the cached change keys for a given VFO name.</summary>
    private static VfoChangeKeys GetVfoChangeKeys(string name)
        => s_vfoChangeKeys.GetOrAdd(name, static vfo => new VfoChangeKeys(vfo));

    /// <summary>
    /// Detects changes between two state snapshots.
    /// </summary>
    private static List<string> DetectStateChanges(RadioState before, RadioState after)
    {
        // Produces one key per differing field. A VFO is compared only when it is listed in
        // after.AvailableVfos and present in both snapshots, so adding or removing a VFO yields no
        // key. The key strings go to RadioStateChangedEventArgs and the log, so renaming one
        // changes what subscribers receive.
        var changes = new List<string>();

        // Compare VFOs
        foreach (var vfo in after.AvailableVfos)
        {
            var beforeVfo = before.Vfos.GetValueOrDefault(vfo);
            var afterVfo = after.Vfos.GetValueOrDefault(vfo);
            if (beforeVfo != null && afterVfo != null)
            {
                var keys = GetVfoChangeKeys(vfo);
                if (beforeVfo.Frequency != afterVfo.Frequency)
                    changes.Add(keys.FrequencyKey());
                if (beforeVfo.Mode != afterVfo.Mode)
                    changes.Add(keys.ModeKey());
                if (beforeVfo.FilterWidth != afterVfo.FilterWidth)
                    changes.Add(keys.FilterWidthKey());
            }
        }

        // General state
        if (before.ActiveVfo != after.ActiveVfo)
            changes.Add("ActiveVfo");
        if (before.TxVfo != after.TxVfo)
            changes.Add("TxVfo");
        // Order matters: ["A","B"] versus ["B","A"] reports RxVfos as changed.
        if (!ListsAreEqual(before.RxVfos, after.RxVfos))
            changes.Add("RxVfos");
        if (before.Split != after.Split)
            changes.Add("Split");
        if (before.Ptt != after.Ptt)
            changes.Add("Ptt");
        if (before.ConnectionStatus != after.ConnectionStatus)
            changes.Add("ConnectionStatus");

        // Signal metering
        if (before.Metering.SMeter != after.Metering.SMeter)
            changes.Add("sMeter");
        if (before.Metering.SignalDbm != after.Metering.SignalDbm)
            changes.Add("SignalDbm");
        if (before.Metering.SignalDbmSub != after.Metering.SignalDbmSub)
            changes.Add("SignalDbmSub");
        if (before.Metering.SMeterMeter != after.Metering.SMeterMeter)
            changes.Add("SMeterMeter");
        if (before.Metering.SMeterSub != after.Metering.SMeterSub)
            changes.Add("SMeterSub");
        if (before.Metering.SMeterMeterSub != after.Metering.SMeterMeterSub)
            changes.Add("SMeterMeterSub");

        // Power and SWR metering
        if (before.Metering.Swr != after.Metering.Swr)
            changes.Add("swr");
        if (before.Metering.SwrMeter != after.Metering.SwrMeter)
            changes.Add("SwrMeter");
        if (before.Metering.Power != after.Metering.Power)
            changes.Add("power");
        if (before.Metering.PowerWatts != after.Metering.PowerWatts)
            changes.Add("PowerWatts");
        if (before.Metering.PowerMeter != after.Metering.PowerMeter)
            changes.Add("PowerMeter");
        if (before.Metering.Alc != after.Metering.Alc)
            changes.Add("Alc");

        // Rit / Xit settings
        if (before.Rit.Enabled != after.Rit.Enabled)
            changes.Add("RitEnabled");
        if (before.Rit.Offset != after.Rit.Offset)
            changes.Add("RitOffset");
        if (before.Xit.Enabled != after.Xit.Enabled)
            changes.Add("XitEnabled");
        if (before.Xit.Offset != after.Xit.Offset)
            changes.Add("XitOffset");

        return changes;
    }

    private static bool ListsAreEqual(List<string> a, List<string> b)
    {
        // Elements are compared ordinally by position after the count check.
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i]) return false;
        }
        return true;
    }

    private int GetEffectiveTimeout()
    {
        int? raw = _config.TxTimeoutSeconds;
        // A null or non-positive setting gives 120 s, and larger values are capped at 180, so 300
        // becomes 180 and 60 stays 60. The reduced flag then caps the result at 20, so 60 becomes
        // 20 while 10 stays 10.
        int user = raw is > 0 ? Math.Min(raw.Value, 180) : 120;
        return _reducedTxTimeout ? Math.Min(user, 20) : user;
    }

    /// <summary>
    /// Clears the receive metering values.
    /// </summary>
    /// <remarks>
    /// Caller must hold <see cref="_stateLock"/>.
    /// </remarks>
    private static void ClearMeteringForNewTransmission(RadioState state)
    {
        // The S-meter becomes zero, while the optional dBm and meter readings become null so they
        // read as absent.
        state.Metering.SMeter = 0;
        state.Metering.SignalDbm = null;
        state.Metering.SMeterMeter = null;
        state.Metering.SMeterSub = null;
        state.Metering.SMeterMeterSub = null;
        state.Metering.SignalDbmSub = null;
    }

    /// <summary>Clears the transmit metering values after unkeying.</summary>
    private static void ClearIdleDrivenMeteringMonitoringState(RadioState state)
    {
        // Only transmit-side readings are reset here; ALC goes to zero rather than null.
        state.Metering.Swr = null;
        state.Metering.SwrMeter = null;
        state.Metering.PowerWatts = null;
        state.Metering.PowerMeter = null;
        state.Metering.Alc = 0;
    }

    /// <summary>
    /// Arms the PTT watchdog on key-down and resets the transmit flags on unkey.
    /// </summary>
    private void SetInterfacePttState(bool tx)
    {
        // Key-down arms the watchdog with the effective timeout, replacing any timer already
        // running.
        if (tx)
        {
            RefreshPttWatchdogTimer(GetEffectiveTimeout());
            return;
        }

        // On unkey the timer is cancelled and both transmit flags are reset, so the next
        // transmission starts with the full timeout. A recorded pending unkey is cleared only when
        // the unkey was confirmed.
        CancelPttWatchdogTimer();
        _txStartedInMetering = false;
        _reducedTxTimeout = false;
        if (!_unkeyUnconfirmed)
            ClearPendingUnkey();
    }

    private void RefreshPttWatchdogTimer(int timeoutSeconds)
    {
        lock (_pttWatchdogLock)
        {
            // Disposing the old timer first keeps at most one watchdog armed. The infinite period
            // makes each timer fire once.
            _pttWatchdogTimer?.Dispose();
            _pttWatchdogTimer = new Timer(OnPttWatchdogElapsed, null, TimeSpan.FromSeconds(timeoutSeconds), Timeout.InfiniteTimeSpan);
        }
    }

    private void CancelPttWatchdogTimer()
    {
        lock (_pttWatchdogLock)
        {
            _pttWatchdogTimer?.Dispose();
            _pttWatchdogTimer = null;
        }
    }

    private void OnPttWatchdogElapsed(object? state)
    {
        // The timer callback cannot await, so the async handler runs on the thread pool. The task
        // is not observed, so that handler catches its own exceptions.
        Task.Run(HandlePttWatchdogExpiredAsync);
    }

    private async Task HandlePttWatchdogExpiredAsync()
    {
        try
        {
            // The timeout is recomputed at expiry, so a retry pass logs the configured timeout
            // rather than the 5 s retry delay.
            int timeoutSeconds = GetEffectiveTimeout();
            _logger.LogWarning("PTT watchdog expired for {RadioId} after {TimeoutSeconds}s, forcing transmission stop.", RadioId, timeoutSeconds);
            _adapter.RadioLog("Warning", $"PTT watchdog expired after {timeoutSeconds}s, forcing stop.", null);
            // When disconnected, no stop is sent; AbortIfDisconnected marks Ptt false and cancels
            // the timer instead.
            if (AbortIfDisconnected("watchdog stop"))
                return;

            // No cancellation token is used, so a shutdown cannot cut the forced stop short.
            var result = await ForceStopTransmissionAsync(CancellationToken.None);
            // This value only feeds the retry log message.
            bool unkeyUnconfirmed = _pttSafetyEnabled && _unkeyUnconfirmed;
            if (StopNeedsRetry(result))
            {
                if (AbortIfDisconnected("watchdog retry"))
                    return;

                _logger.LogError("PTT watchdog stop for {RadioId} not confirmed (Success={Success}, Unconfirmed={Unconfirmed}), retrying in {RetrySeconds}s.", RadioId, result.Success, unkeyUnconfirmed, 5);
                // Re-arming makes this a loop that repeats every 5 s until StopNeedsRetry returns
                // false or the adapter is disconnected.
                RefreshPttWatchdogTimer(5);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PTT watchdog stop failed for {RadioId}.", RadioId);
            try
            {
                // A thrown stop is treated like an unconfirmed one and retried in 5 s, unless the
                // adapter has dropped.
                if (!AbortIfDisconnected("watchdog retry"))
                    RefreshPttWatchdogTimer(5);
            }
            catch (Exception retryEx)
            {
                _logger.LogError(retryEx, "Could not re-arm the PTT watchdog for {RadioId}.", RadioId);
            }
        }
    }

    private void RecordPendingUnkey()
    {
        try
        {
            // Nothing is recorded when the safety feature is off, or when the state shows no PTT
            // and no unconfirmed unkey is outstanding.
            if (!_pttSafetyEnabled || (!CurrentState.Ptt && !_unkeyUnconfirmed))
                return;

            _pendingUnkeyRecorded = true;
            // The flag and the ledger entry are set together; failures are logged and not thrown.
            PendingUnkeyLedger.Add(_pendingUnkeyKey);
            _logger.LogWarning("Radio {RadioId} may still be transmitting, unkey recorded as pending.", RadioId);
            _adapter.RadioLog("Warning", "Possible stuck transmission recorded as pending unkey.", null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record pending unkey for {RadioId}.", RadioId);
        }
    }

    private bool AbortIfDisconnected(string context)
    {
        // Returns true when the caller should abandon its step.
        if (_adapter.State == ConnectionState.Connected)
            return false;

        _logger.LogWarning("Radio {RadioId} is not connected, skipping {Context}.", RadioId, context);
        _adapter.RadioLog("Warning", "Radio not connected, skipping " + context + ".", null);
        // If Ptt was true, this update itself cancels the timer and resets the transmit flags
        // through SetInterfacePttState.
        UpdateState(static s => s.Ptt = false);
        // This explicit cancel covers the case where Ptt was already false and the update did not
        // touch the timer.
        CancelPttWatchdogTimer();
        return true;
    }
    #endregion

    #region Value validation

    /// <summary>
    /// Validation is all-or-nothing: one bad field rejects the whole dictionary. Otherwise
    /// ApplyValues runs inside UpdateState under the state lock.
    /// </summary>
    private void ApplyValidatedUpdate(Dictionary<string, object> values, string source)
    {
        if (!TryValidateValues(values, out var error))
        {
            _logger.LogWarning("Rejected update for {RadioId} from {Source}: {Error}", RadioId, source, error);
            _adapter.RadioLog("Warning", "Rejected update from " + source + ": " + error, null);
            return;
        }

        UpdateState(s => ApplyValues(s, values, source));
    }

    /// <summary>
    /// Null values are skipped and unlisted keys accept any value. For example, "14074000" passes
    /// as a frequency because Convert parses strings, "14.074" fails, and the double 14.074 passes
    /// because it is rounded.
    /// </summary>
    private static bool TryValidateValues(Dictionary<string, object> values, out string error)
    {
        foreach (var (key, value) in values)
        {
            if (value == null)
                continue;

            // Lower-casing makes the key checks case-insensitive, so "FilterWidth_B" is treated as
            // an integer field.
            var lowerKey = key.ToLowerInvariant();
            if (IsFrequencyKey(lowerKey) && !IsInt64(value))
            {
                error = DescribeInvalidValue(key, "a 64-bit integer", value);
                return false;
            }

            if (IsIntegerKey(lowerKey) && !IsInt32(value))
            {
                error = DescribeInvalidValue(key, "a 32-bit integer", value);
                return false;
            }

            // These metering fields only need to convert to a float.
            if (lowerKey == "signaldbm" || lowerKey == "signaldbmsub" || lowerKey == "smetermeter" || lowerKey == "smetermetersub"
                || lowerKey == "swr" || lowerKey == "swrmeter" || lowerKey == "powerwatts" || lowerKey == "powermeter")
            {
                if (!IsSingle(value))
                {
                    error = DescribeInvalidValue(key, "a number", value);
                    return false;
                }
            }
        }

        // On success the error is empty, so callers must rely on the return value.
        error = string.Empty;
        return true;
    }

    private static bool IsFrequencyKey(string key)
        => key == "frequency" || key.StartsWith("frequency_", StringComparison.OrdinalIgnoreCase);

    private static bool IsIntegerKey(string key)
        => key == "filterwidth" || key.StartsWith("filterwidth_", StringComparison.OrdinalIgnoreCase)
            || key == "smeter" || key == "smetersub" || key == "power" || key == "alc" || key == "ritoffset" || key == "xitoffset";

    /// <summary>
    /// Any conversion exception, including overflow, counts as invalid. For example, 3000000000
    /// passes IsInt64 but fails IsInt32.
    /// </summary>
    private static bool IsInt64(object value)
    {
        try
        {
            Convert.ToInt64(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsInt32(object value)
    {
        try
        {
            Convert.ToInt32(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSingle(object value)
    {
        try
        {
            Convert.ToSingle(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The value is never null here because TryValidateValues skips null entries.
    /// </summary>
    private static string DescribeInvalidValue(string key, string expected, object value)
        => $"Field '{key}': expected {expected}, got '{value}' ({value.GetType().Name})";

    private static bool TryGetSuffix(string input, string prefix, out string suffix)
    {
        // The suffix must be non-empty. ("frequency_b", "frequency_") gives "B", while the bare
        // prefix returns false.
        if (input.StartsWith(prefix) && input.Length > prefix.Length)
        {
            suffix = input.Substring(prefix.Length).ToUpperInvariant();
            return true;
        }

        suffix = string.Empty;
        return false;
    }

    private List<string> ResolveVfoList(object raw, RadioState state)
    {
        // A string is not an IEnumerable<string>, so a plain string falls through to the
        // comma-split branch.
        if (raw is IEnumerable<string> names)
            return names.Select(n => ResolveVfoName(n, state)).ToList();

        if (raw is string text)
            return text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => ResolveVfoName(n, state)).ToList();

        return new List<string> { state.ActiveVfo };
    }

    private void HandlePushedValues(Dictionary<string, object> values)
    {
        // An empty push is ignored, so it neither updates the timestamps nor triggers a heartbeat.
        if (values.Count > 0)
            ApplyValidatedUpdate(values, "push");
    }

    /// <summary>
    /// Modes the reverse map does not know are returned unchanged.
    /// </summary>
    private string GetCanonicalModeName(string mode)
        => _handbook.ReverseModeMap.TryGetValue(mode, out var canonical) ? canonical : mode;

    #endregion
    #endregion
}
