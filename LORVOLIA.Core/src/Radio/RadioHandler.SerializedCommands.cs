/*
 * Runs handbook CAT commands for auto-info, RIT and power, and runs the read-only diagnostics
 * suite for this radio handler. Each public setter checks its input and whether the handbook has
 * the command, then calls SendSerializedAsync. That method runs the command through the command
 * executor with the handler's timeout and changes cached state only when the command succeeds.
 * RunDiagnosticsAsync allows one run at a time. For polled radios it stops polling around the run
 * and restarts it afterwards if the radio is still connected.
 */
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio.Sync;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Orchestrates radio operations that combine multiple CAT commands.
/// </summary>
public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
    /// <summary>
    /// These names are keys looked up in the handbook's Commands dictionary; a radio whose handbook
    /// lacks one gets a failure result instead of a send.
    /// </summary>
    private const string InstanceCommandName = "auto_info";
    private const string RitCommandName = "set_rit";
    private const string RitOffsetCommandName = "set_rit_offset";
    private const string RitClearCommandName = "rit_clear";
    private const string PowerCommandName = "set_power";
    /// <summary>
    /// The limit is applied to the absolute value, so offsets from -9999 to 9999 Hz pass while
    /// 10000 or -10000 are rejected.
    /// </summary>
    private const int MaxRitOffsetHz = 9999;
    /// <summary>
    /// Power bounds are inclusive: 1 and 100 pass, 0 and 101 are rejected.
    /// </summary>
    private const int MinPower = 1;
    private const int MaxPower = 100;

    // ═══════════════════════════════════════════════════════════
    // COMMAND EXECUTION
    // ═══════════════════════════════════════════════════════════

    public async Task<CommandResult> ExecuteCommandInstanceAsync(CancellationToken ct = default)
    {
        _adapter.RadioLog("RX7", "ExecuteCommand: Entry");

        // SendSerializedAsync repeats this lookup; checking here as well lets the miss be written
        // to both the radio log and the logger before returning.
        if (!Commands.Commands.ContainsKey(InstanceCommandName))
        {
            _adapter.RadioLog("RX7", "ExecuteCommand: Command not found");
            _logger.LogWarning("[{Radio}] ExecuteCommandInstanceAsync: Command '{CommandName}' not found in handbook", RadioId, InstanceCommandName);
            return CommandResult.Fail("COMMAND_NOT_FOUND", $"Command '{InstanceCommandName}' not found");
        }

        // The logged figure is the literal 20, the same number later passed to SchedulePoll; the
        // executor's real timeout comes from GetCommandTimeoutMs.
        _logger.LogInformation("[{Radio}] ExecuteCommandInstanceAsync: Executing at timeout {Timeout}ms",
            RadioId, 20);

        // Execute the command
        var result = await SendSerializedAsync(InstanceCommandName, ApplyInstanceCommandState, ct,
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));

        if (result.Success)
        {
            // After a successful auto-info command a poll is scheduled after 20 ms, so the new
            // state is read back quickly instead of on the next regular cycle.
            _immediatePollPending = true;
            SchedulePoll(20);
        }

        // A failed result is returned unchanged and schedules no early poll.
        return result;
    }

    /// <summary>
    /// Sends a handbook command through the command executor and applies the
    /// state update when the command succeeds.
    /// </summary>
    private async Task<CommandResult> SendSerializedAsync(string commandName, Action<RadioState>? onSuccess,
        CancellationToken ct, params (string Key, object? Value)[] parameters)
    {
        // Only whether the key exists matters here; an unknown name returns COMMAND_NOT_FOUND
        // without reaching the executor.
        if (!Commands.Commands.TryGetValue(commandName, out _))
            return CommandResult.Fail("COMMAND_NOT_FOUND", "Command '" + commandName + "' not found");

        // The timeout is read on every call, so a changed setting applies to the next command.
        var timeoutMs = GetCommandTimeoutMs();
        // Parameters go to the executor as given, including null values such as a missing RIT
        // offset.
        var execution = await _commandExecutor.ExecuteAsync(commandName, timeoutMs, ct, parameters);

        // The state delegate runs only on success, so a failed command leaves the cached state as
        // it was.
        if (execution.Success && onSuccess != null)
            ApplyStateUpdate(onSuccess);

        if (execution.Success)
            return CommandResult.Ok(execution.ParsedValues);

        // Missing error details fall back to COMMAND_FAILED and "Command failed", so callers
        // always get a code and a message.
        return CommandResult.Fail(execution.ErrorCode ?? "COMMAND_FAILED", execution.ErrorMessage ?? "Command failed");
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for the poll engine to stop.
    /// Returns true when polling is no longer running.
    /// </summary>
    private async Task<bool> WaitForPollIdleAsync(TimeSpan timeout)
    {
        // Returns at once without waiting when polling is not running.
        if (!_pollRunning)
            return true;

        try
        {
            // WaitAsync throws TimeoutException when the time runs out; it is swallowed so the
            // caller gets a bool instead.
            await _pollStopped.Task.WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
        }

        // The flag is read again after the wait, so a timeout still returns true if polling
        // stopped in the meantime.
        return !_pollRunning;
    }

    // ═══════════════════════════════════════════════════════════
    // RIT / POWER
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// Turns RIT on or off and, when an offset is given, sets the offset afterwards.
    /// </summary>
    public async Task<CommandResult> SetRitAsync(bool enabled, int? offsetHz = null, CancellationToken ct = default)
    {
        _adapter.RadioLog("RX7", $"SetRit: enabled={enabled} offset={(offsetHz.HasValue ? offsetHz.Value.ToString() : "none")}");

        // A missing offset skips this check; for example, -12000 gives Abs 12000 > 9999 and fails
        // before any VFO lookup or send.
        if (offsetHz.HasValue && Math.Abs(offsetHz.Value) > MaxRitOffsetHz)
        {
            _adapter.RadioLog("RX7", $"SetRit: offset {offsetHz.Value} Hz rejected, limit is ±{MaxRitOffsetHz} Hz");
            return CommandResult.Fail("INVALID_PARAMETER", $"RIT offset {offsetHz.Value} Hz is out of range (±{MaxRitOffsetHz} Hz)");
        }

        // No VFO is requested explicitly; when resolution fails, the result built by TryResolveVfo
        // is returned as is.
        if (!TryResolveVfo(null, out var targetVfo, out var requestedRxVfo, out var error))
            return error;

        _logger.LogDebug("[{Radio}] SetRit: enabled={Enabled}, offset={Offset}", RadioId, enabled, offsetHz);

        // The resolved VFO is passed both as targetVfo and as vfo, and the offset goes along with
        // this first command even when it is null.
        var result = await SendSerializedAsync(RitCommandName, state => ApplyRitEnabledState(state, enabled), ct,
            ("enabled", enabled ? 1 : 0),
            ("offset_hz", offsetHz),
            ("targetVfo", targetVfo),
            ("requestedRxVfo", requestedRxVfo),
            ("vfo", targetVfo),
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));

        // The offset step runs only after RIT was switched successfully and when an offset was
        // given.
        if (!result.Success || !offsetHz.HasValue)
            return result;

        // With no offset command the enable result is returned, so the caller sees success even
        // though the offset was not applied.
        if (!Commands.Commands.ContainsKey(RitOffsetCommandName))
        {
            _adapter.RadioLog("RX7", $"SetRit: offset {offsetHz.Value} Hz requested but the radio has no RIT offset command; offset not applied");
            return result;
        }

        // The result of the offset command replaces the enable result, so an offset failure is
        // reported even though RIT was already switched.
        return await SetRitOffsetAsync(offsetHz.Value, ct);
    }

    /// <summary>
    /// Sets the power level (1–100).
    /// </summary>
    public async Task<CommandResult> SetPowerAsync(int power, CancellationToken ct = default)
    {
        _adapter.RadioLog("RX7", $"SetPowerAsync: {power}");
        _logger.LogDebug("[{Radio}] SetPower: {Power}", RadioId, power);

        // The support check comes before the range check, so a radio without the command answers
        // NOT_SUPPORTED even for an out-of-range value.
        if (!Commands.Commands.ContainsKey(PowerCommandName))
            return CommandResult.Fail("NOT_SUPPORTED", "Power command not supported by this radio");

        if (power < MinPower || power > MaxPower)
        {
            _adapter.RadioLog("RX7", $"SetPower: value {power} rejected, range is {MinPower}-{MaxPower}.");
            return CommandResult.Fail("INVALID_PARAMETER", $"Power {power} is out of range {MinPower}-{MaxPower}.");
        }

        // On success the cached meter power is set to the requested value, not a value read back
        // from the radio.
        return await SendSerializedAsync(PowerCommandName, s => s.Metering.Power = power, ct,
            ("power", power),
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));
    }

    /// <summary>
    /// Clears the RIT offset.
    /// </summary>
    public async Task<CommandResult> ClearRitAsync(CancellationToken ct = default)
    {
        _adapter.RadioLog("RX7", "ClearRit: Entry");
        _logger.LogDebug("[{Radio}] ClearRit", RadioId);

        if (!Commands.Commands.ContainsKey(RitClearCommandName))
        {
            // Without a clear command, clearing RIT sends set_rit with enabled 0, and the cache also
            // resets the offset to 0, so disabled RIT never shows a leftover offset.
            if (Commands.Commands.ContainsKey(RitCommandName))
                return await ExecuteParameterlessBooleanControlAsync(
                    RitCommandName, 0, delegate(RadioState s) { s.Rit.Enabled = false; s.Rit.Offset = 0; }, ct);
            // With neither a clear command nor set_rit, the radio cannot clear RIT at all.
            return CommandResult.Fail("NOT_SUPPORTED", "RIT clear command not supported by this radio");
        }

        return await SendSerializedAsync(RitClearCommandName, ApplyRitClearedState, ct,
            ("trx", _config.Connection.TrxIndex.GetValueOrDefault()));
    }

    // ═══════════════════════════════════════════════════════════
    // DIAGNOSTICS TEST SUITE
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// Non-zero while diagnostics are running; stops overlapping diagnostics runs.
    /// </summary>
    private int _diagnosticsActive;

    /// <summary>
    /// Linked cancellation source of the active diagnostics run; null when idle.
    /// </summary>
    private CancellationTokenSource? _diagCts;

    /// <summary>
    /// Serializes <see cref="_diagCts"/> assignment.
    /// </summary>
    private readonly object _diagCtsLock = new();

    /// <summary>
    /// Runs the read-only diagnostics suite against the connected radio.
    /// The poll engine is stopped for the run unless the radio is push-based,
    /// and restarted afterwards while the radio is still connected.
    /// </summary>
    public async Task<DiagnosticsReport> RunDiagnosticsAsync(CancellationToken ct = default)
    {
        // Atomically changes 0 to 1; a second caller gets a report with a single DIAG_000 failure,
        // zero duration and a false flag, and touches neither polling nor _diagCts.
        if (Interlocked.CompareExchange(ref _diagnosticsActive, 1, 0) != 0)
        {
            _logger.LogWarning(
                "[{Radio}] RunDiagnostics: suppressed (already running) — returning empty report",
                RadioId);
            return new DiagnosticsReport(
                new List<DiagTestResult>
                {
                    DiagTestResult.Fail("DIAG_000", "Diagnostics already running", TimeSpan.Zero)
                },
                TimeSpan.Zero,
                false);
        }

        // The linked source is cancelled when the caller's token is, and it is stored in _diagCts
        // while the run is active.
        var diagCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        lock (_diagCtsLock)
        {
            _diagCts = diagCts;
        }

        // Decided once and reused in finally, so polling is restarted only when this run stopped
        // it.
        var pausePollDuringDiag = _pollingManager != null && !Commands.IsPushBased;

        DiagnosticsReport? diagResult = null;
        try
        {
            if (pausePollDuringDiag)
            {
                _adapter.RadioLog("A005", "RunDiag: stopping poll engine");
                await _pollingManager!.StopAsync();
                _adapter.RadioLog("A005", "RunDiag: quiesce receive after poll");
                // Receive is quiesced with the run's token, so cancelling here ends in the catch
                // block below.
                await _adapter.QuiesceReceiveAsync(
                    TimeSpan.FromMilliseconds(150),
                    TimeSpan.FromMilliseconds(750),
                    diagCts.Token
                );
            }
            else
            {
                _adapter.RadioLog("A005", "RunDiag: CAT poll not paused");
            }

            // GetCommandTimeoutMs is passed as a delegate, so the runner reads the timeout
            // whenever it calls it.
            var runner = new DiagnosticsRunner(_logger, _adapter, Commands, this, RadioId, GetCommandTimeoutMs);
            diagResult = await runner.RunAsync(diagCts.Token);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a one-entry DIAG_000 failure report
            // carrying the exception message; nothing is rethrown.
            _logger.LogError(ex,
                "[{Radio}] RunDiagnostics: exception — partial/fresh-attempt result fails closed for mutation unless a current guard-owned ProcessedQuiet remains; calling off",
                RadioId);
            var r = new List<DiagTestResult>();
            r.Add(DiagTestResult.Fail(
                "DIAG_000",
                "Diagnostics aborted — partial/fresh-attempt result has no mutation-safe current guard-owned ProcessedQuiet; log replies and cap errors remain forensic only, and the operator should verify radio state directly before changes: " + ex.Message,
                TimeSpan.Zero));
            diagResult = new DiagnosticsReport(r, TimeSpan.Zero, false);
        }
        finally
        {
            // Clearing and disposing happen under the same lock used for assignment, so code
            // holding the lock never sees a disposed source in _diagCts.
            lock (_diagCtsLock)
            {
                _diagCts = null;
                diagCts.Dispose();
            }

            // The flag is cleared before the poll restart is awaited, so a new run can already
            // begin during the restart.
            Interlocked.Exchange(ref _diagnosticsActive, 0);

            if (pausePollDuringDiag && ConnectionState == ConnectionState.Connected && _pollingManager != null)
            {
                try
                {
                    _adapter.RadioLog("A005", "RunDiag: restarting poll engine");
                    // CancellationToken.None keeps a cancelled caller token from blocking the
                    // restart of polling.
                    await _pollingManager.StartAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // A restart failure is only logged; the diagnostics report is still returned.
                    _logger.LogWarning(ex, "[{Radio}] RunDiagnostics: poll restore failed — next cycle will retry", RadioId);
                }
            }
        }

        // diagResult is always set here, either by the runner or by the catch block.
        return diagResult;
    }
}
