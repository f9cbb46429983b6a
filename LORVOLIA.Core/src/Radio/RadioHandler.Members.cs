using System.Collections.Concurrent;
using System.Globalization;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio.Sync;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// What the other RadioHandler parts use but none of them declares: the fields that only they
/// need, forwarding members for the names under which they reach the fields of RadioHandler.cs,
/// and the small helpers they call.
/// </summary>
public partial class RadioHandler
{
    private static readonly ConcurrentDictionary<string, VfoChangeKeys> s_vfoChangeKeys = new(StringComparer.Ordinal);

    // ── Other names of the fields declared in RadioHandler.cs ──

    private RepeatedFailureLog _handlerLogState => _streamingDropLog;

    private IInterfaceAdapter _interfaceAdapter => _adapter;
    private IInterfaceAdapter _logAdapter => _adapter;
    private IInterfaceAdapter _ifaceAdapter => _adapter;

    private RadioHandbook _protocol => _handbook;
    private RadioHandbook Commands => _handbook;
    private RadioHandbook _profile => _handbook;

    private RadioConfiguration _info => _config;
    private RadioConfiguration _radioDto => _config;
    private RadioConfiguration _radioDefinition => _config;

    private bool _meteringEnabled => _signalEnabled;

    private object _stateLock => _stateGate;

    /// <summary>The last published snapshot is the raw snapshot taken at construction.</summary>
    private RadioState _lastPublishedState { get => _lastRawState; set => _lastRawState = value; }

    private EventHandler<RadioStateChangedEventArgs>? RadioStateChanged => _stateChanged;

    private CommandExecutor _commandExecutor => _fallbackExecutor;
    private IRadioSyncStrategy? _pollingManager => _sync;
    private IRadioSyncStrategy? _pollScheduler => _sync;

    private object _diagnosticCtsLock => _diagCtsLock;
    private CancellationTokenSource? _diagnosticCts => _diagCts;


    // ── Fields only the other parts use ──

    /// <summary>True while the state gate (<see cref="eew"/>) is armed.</summary>
    private bool _stateGateArmed;
    /// <summary>True once SetSignalReading was called.</summary>
    private bool _signalReadingSet;
    /// <summary>Last command token handed out by NextCommandToken.</summary>
    private int _lastCommandToken;
    private DateTime _lastPublishedAt = DateTime.MinValue;

    private readonly object _pttWatchdogLock = new();
    private Timer? _pttWatchdogTimer;
    private volatile bool _reducedTxTimeout;
    private volatile bool _txStartedInMetering;
    private volatile bool _unkeyUnconfirmed;
    private volatile bool _pendingUnkeyRecorded;
    private volatile bool _pttStateUnknown;
    private readonly bool _pttSafetyEnabled = true;
    private bool _pttReadbackAvailable => _handbook.Commands.ContainsKey("get_ptt");

    private volatile bool _radioReady;
    private volatile bool _cwSending;
    private volatile bool _immediatePollPending;
    private volatile bool _pollRunning;
    private TaskCompletionSource _pollStopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // ── IRadioHandler ──

    /// <summary>
    /// Stops any transmission: CW first where it is sending, then PTT off (see StopTransmitAsync).
    /// </summary>
    public Task<CommandResult> ForceStopTransmissionAsync(CancellationToken ct = default) => StopTransmitAsync(ct);

    // ── Other names of methods written in the other parts ──

    private RadioState GetCurrentState() => CurrentState;
    private string GetCurrentVfo() => GetActiveVfo();
    private string ResolveVfoName(object? name, RadioState state) => NormalizeVfoToken(name, state);
    private int NextOperationId() => NextCommandToken();
    private static TaskCompletionSource NewStreamConnectedTcs() => CreateReleasedGate();

    private bool TryResolveVfo(string? vfo, out string targetVfo, out string externalVfo, out CommandResult error)
        => TryResolveVfoToken(vfo, out targetVfo, out externalVfo, out error);

    private bool TryGetCommandSendText(string? vfo, out string targetVfo, out string externalVfo, out CommandResult error)
        => TryResolveVfoToken(vfo, out targetVfo, out externalVfo, out error);

    private bool TryBuildFrame(string frame, string what, out byte[] bytes) => TryRenderFrame(frame, what, out bytes);

    private Task<CommandResult> ExecuteCommandAsync(string commandName, Action<RadioState>? onSuccess,
        CancellationToken ct, params (string Key, object? Value)[] parameters)
        => SendSerializedAsync(commandName, onSuccess, ct, parameters);

    private Task<CommandResult> ExecuteCommandAndWaitForSetAsync(string commandName, Action<RadioState>? onSuccess,
        CancellationToken ct, params (string Key, object? Value)[] parameters)
        => SendSerializedAsync(commandName, onSuccess, ct, parameters);

    private Task<CommandResult> CommandModeFrequencyInternalAsync(string commandName, Action<RadioState>? onSuccess,
        CancellationToken ct, params (string Key, object? Value)[] parameters)
        => SendSerializedAsync(commandName, onSuccess, ct, parameters);

    private void SetRadioState(Action<RadioState> update) => UpdateState(update);
    private void ApplyStateUpdate(Action<RadioState> update) => UpdateState(update);

    /// <summary>Publishes the current snapshot to StateChanged listeners without changing it.</summary>
    private void EmitRadioState() => UpdateState(static _ => { });


    /// <summary>Values the handbook parsed from unsolicited data.</summary>
    private void ApplyUnsolicitedValues(Dictionary<string, object?> values) => HandlePushedValues(WithoutNulls(values));



    /// <summary>Starts the poll path when it is not running yet.</summary>
    private void StartPollingIfIdle()
    {
        if (!_pollRunning)
            _ = RunLoggedAsync(() => BeginMaintenanceLoopAsync(CancellationToken.None), "start sync");
    }

    private void OnAdapterError(object? sender, AdapterErrorEventArgs e) => OnAdapterErrorOccurred(sender, e);
    private void OnTciInitialized(object? sender, TciInitializedEventArgs e) => HandleTciInitialized(sender, e);

    /// <summary>
    /// Adapter connection events: the connected/disconnected bookkeeping of RadioHandler.cs runs
    /// first, so the state is current when the event is passed on to this handler's listeners.
    /// </summary>
    private void OnAdapterStateChanged(object? sender, ConnectionStateChangedEventArgs e)
    {
        if (e.NewState is ConnectionState.Connected or ConnectionState.Disconnected)
        {
            bool connected = e.NewState == ConnectionState.Connected;
            _ = RunLoggedAsync(() => OnAdapterStateChanged(connected, CancellationToken.None), "connection state");
        }
        OnAdapterConnectionStateChanged(sender, e);
    }

    // ── Helpers ──

    /// <summary>Reads one handbook command and, when asked, applies what it parsed to the state.</summary>
    private async Task<ReadCommandResult> ReadAndApplyAsync(string commandName, bool applyToState, string source, CancellationToken ct)
    {
        var result = await ReadCommandAsync(source, commandName, ct, true);
        if (applyToState && result.Success && result.ParsedValues.Count > 0)
            ApplyValidatedUpdate(new Dictionary<string, object>(result.ParsedValues), source);
        return result;
    }

    /// <summary>
    /// The handbook stores a field that failed to parse as null; such fields must not overwrite
    /// known state, so they are dropped.
    /// </summary>
    private static void ResolveFieldReferences(Dictionary<string, object?> values, string commandName)
    {
        foreach (var key in values.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList())
            values.Remove(key);
    }

    private static Dictionary<string, object> WithoutNulls(Dictionary<string, object?> values)
    {
        var result = new Dictionary<string, object>(values.Count);
        foreach (var (key, value) in values)
            if (value is not null) result[key] = value;
        return result;
    }

    private async Task RunLoggedAsync(Func<Task> work, string what)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Id}] {What} failed", RadioId, what);
        }
    }

    private int GetCommandTimeoutMs() => _handbook.Polling.CommandTimeoutMs ?? 2000;

    private static string GetInactiveVfo(RadioState state)
        => state.AvailableVfos.FirstOrDefault(v => !string.Equals(v, state.ActiveVfo, StringComparison.OrdinalIgnoreCase))
           ?? state.ActiveVfo;

    private string GetDefaultTargetAddress() => _config.Connection.CivAddress ?? string.Empty;

    /// <summary>
    /// Resolves the address a command goes to (the given target, else the configured CI-V
    /// address). The handbook frames carry their own preamble, so none is added here. Fails when
    /// the radio is not connected.
    /// </summary>
    private bool EnsureReady(string? target, out string address, out string preamble, out CommandResult? error)
    {
        preamble = string.Empty;
        address = string.IsNullOrWhiteSpace(target) ? GetDefaultTargetAddress() : target;
        if (_adapter.State != ConnectionState.Connected)
        {
            error = CommandResult.Fail("NOT_CONNECTED", "Radio is not connected");
            return false;
        }

        error = null;
        return true;
    }

    private void ValidateProtocol()
    {
        if (_handbook.Commands.Count == 0)
            _logger.LogWarning("[{RadioId}] Handbook {Model} defines no commands", RadioId, _handbook.Model);
    }

    /// <summary>Prepares and starts the sync strategy, so polled and pushed values reach the state.</summary>
    private async Task BeginMaintenanceLoopAsync(CancellationToken ct)
    {
        if (_sync is null)
        {
            _logger.LogWarning("[{RadioId}] No sync strategy for this radio; its state is not read", RadioId);
            return;
        }

        await _sync.PrepareAsync(ct);
        await _sync.StartAsync(ct);
        if (!_pollRunning)
            _pollStopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pollRunning = true;
    }

    /// <summary>
    /// Reads the handbook's essential polls until one answers, up to three rounds. A handbook
    /// without essential polls has nothing to wait for.
    /// </summary>
    private async Task<bool> PollUntilInitializedAsync(CancellationToken ct)
    {
        var commands = _handbook.Polling.EssentialPolls.Select(p => p.Command)
            .Where(c => _handbook.Commands.ContainsKey(c)).Distinct().ToList();
        if (commands.Count == 0)
        {
            _radioReady = true;
            return true;
        }

        for (int round = 0; round < 3; round++)
        {
            bool answered = false;
            foreach (var command in commands)
                answered |= (await ReadAndApplyAsync(command, true, "startup", ct)).Success;
            if (answered)
            {
                _radioReady = true;
                return true;
            }
            await Task.Delay(200, ct);
        }
        return false;
    }

    /// <summary>Runs one extra read of the essential polls after <paramref name="delayMs"/>.</summary>
    private void SchedulePoll(int delayMs)
    {
        lock (_streamGate)
        {
            _pollTimer?.Dispose();
            _pollTimer = new Timer(_ => _ = RunLoggedAsync(RunScheduledPollAsync, "scheduled poll"), null, delayMs, Timeout.Infinite);
        }
    }

    private async Task RunScheduledPollAsync()
    {
        try
        {
            foreach (var item in _handbook.Polling.EssentialPolls)
                await ReadAndApplyAsync(item.Command, true, "poll", CancellationToken.None);
        }
        finally
        {
            _immediatePollPending = false;
        }
    }

    private void StopHeartbeat()
    {
        lock (_streamGate)
        {
            _pollTimer?.Dispose();
            _pollTimer = null;
        }
    }

    private void StopRecovery() => CancelPttWatchdogTimer();

    private void CancelInFlight()
    {
        lock (_cancelGate)
        {
            _inFlightCts?.Cancel();
            _inFlightCts?.Dispose();
            _inFlightCts = null;
        }
    }

    private void ClearOwnershipFailure() => _ownerFailed = false;

    private void ClearControlPending() => Interlocked.Exchange(ref _controlPending, 0);

    private void CancelPending()
    {
        CancelInFlight();
        ClearControlPending();
    }

    private void ResetConnectionState()
    {
        _radioReady = false;
        _pttStateUnknown = false;
        _pollRunning = false;
        _pollStopped.TrySetResult();
        ResetSignalReadings();
    }

    /// <summary>
    /// On connect with the pending-unkey latch set, the transmitter is unkeyed once; when that is
    /// confirmed the latch and the ledger entry are cleared.
    /// </summary>
    private async Task TryApplyStartupResyncAsync(CancellationToken ct)
    {
        if (!_txLatchedUnrecoverable || Interlocked.Exchange(ref _resyncInProgress, 1) == 1)
            return;
        try
        {
            var result = await ForceStopTransmissionAsync(ct);
            if (result.Success && !CurrentState.Ptt)
                ClearPendingUnkey();
        }
        finally
        {
            Volatile.Write(ref _resyncInProgress, 0);
        }
    }

    private void OnTransmitStarted()
    {
        _txKeyed = true;
        _txStartedInMetering = _signalEnabled;
        _lastControlCommandUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// A stalled transmit audio session is switched off and, while still transmitting with audio
    /// enabled, on again, which makes the adapter negotiate the stream anew.
    /// </summary>
    private void RequestTransmitAudioRenegotiation(string message)
    {
        _logger.LogWarning("[{RadioId}] Transmit audio stalled: {Message}", RadioId, message);
        if (_adapter is not IAudioSessionSinkProvider sink)
            return;
        sink.EnableTransmitOverSession(false);
        if (CurrentState.Ptt && _config.AudioEnabled)
            sink.EnableTransmitOverSession(true);
    }

    private void ClearPendingUnkey()
    {
        PendingUnkeyLedger.Remove(_pendingUnkeyKey);
        _pendingUnkeyRecorded = false;
        _txLatchedUnrecoverable = false;
    }

    private bool StopNeedsRetry(CommandResult result)
        => !result.Success || CurrentState.Ptt || (_pttSafetyEnabled && _unkeyUnconfirmed);

    /// <summary>
    /// A transmitter that could not be released is recorded as a pending unkey and the watchdog
    /// tries again after <paramref name="retrySeconds"/>.
    /// </summary>
    private void EscalateStuckTransmit(int retrySeconds)
    {
        _unkeyUnconfirmed = true;
        RecordPendingUnkey();
        RefreshPttWatchdogTimer(retrySeconds);
    }

    /// <summary>Reads PTT back (where the handbook can) until it shows released or the time is up.</summary>
    private async Task<bool> WaitForPttReleaseAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        do
        {
            if (_pttReadbackAvailable)
                await ReadAndApplyAsync("get_ptt", true, "ptt release", CancellationToken.None);
            if (!CurrentState.Ptt)
            {
                _unkeyUnconfirmed = false;
                return true;
            }
            await Task.Delay(100);
        }
        while (DateTime.UtcNow < deadline);

        _unkeyUnconfirmed = true;
        return false;
    }

    /// <summary>Reads the tuner state back (where the handbook can) until the tune cycle ends.</summary>
    private async Task MonitorTuneAsync()
    {
        if (!_handbook.Commands.ContainsKey("get_tuner"))
            return;
        for (int i = 0; i < 10; i++)
        {
            await Task.Delay(1000);
            var result = await ReadAndApplyAsync("get_tuner", true, "tune", CancellationToken.None);
            if (result.Success && CurrentState.Tuner == TunerConstants.TunerStateOff)
                return;
        }
    }

    private static void ApplyRitEnabledState(RadioState state, bool enabled) => state.Rit.Enabled = enabled;

    private static void ApplyRitClearedState(RadioState state) => state.Rit.Offset = 0;

    /// <summary>auto_info changes no cached field; the poll scheduled after it reads the state back.</summary>
    private static void ApplyInstanceCommandState(RadioState state)
    {
    }

    /// <summary>The radio state has no member for a peer link, so nothing is cached.</summary>
    private static void ApplyPeerLinkState(RadioState state, bool enabled, string? peerAddress)
    {
    }

    /// <summary>The offset command is the RIT offset (the diagnostics test it as such).</summary>
    private static void ApplyOffsetState(RadioState state, int offset) => state.Rit.Offset = offset;

    /// <summary>The range command sets the active VFO's filter (the diagnostics test it as set_filter).</summary>
    private static void ApplyRangeState(RadioState state, int span, string address)
        => state.WithVfo(state.ActiveVfo, v => v.FilterWidth = span);

    // ── Parsed handbook values → radio state ──

    /// <summary>
    /// Applies values parsed from a handbook response to <paramref name="state"/> by state key (see
    /// <see cref="KnownStateKeys"/>). VFO selection keys go first, so a frequency or mode in the same
    /// response lands on the VFO it reports. Keys are matched without regard to case; unknown keys
    /// are ignored. The values were checked by TryValidateValues.
    /// </summary>
    private void ApplyValues(RadioState state, Dictionary<string, object> values, string source)
    {
        foreach (var (key, value) in values)
        {
            switch (key.ToLowerInvariant())
            {
                case "vfo": state.ActiveVfo = NormalizeVfoToken(value, state); break;
                case "txvfo": state.TxVfo = NormalizeVfoToken(value, state); break;
            }
        }

        foreach (var (key, value) in values)
        {
            if (value is null) continue;
            var lowerKey = key.ToLowerInvariant();
            if (TryGetSuffix(lowerKey, "frequency_", out var vfoSuffix))
                state.WithVfo(NormalizeVfoToken(vfoSuffix, state), v => v.Frequency = Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (TryGetSuffix(lowerKey, "mode_", out vfoSuffix))
                state.WithVfo(NormalizeVfoToken(vfoSuffix, state), v => v.Mode = GetCanonicalModeName(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty));
            else if (TryGetSuffix(lowerKey, "filterwidth_", out vfoSuffix))
                state.WithVfo(NormalizeVfoToken(vfoSuffix, state), v => v.FilterWidth = Convert.ToInt32(value, CultureInfo.InvariantCulture));
            else
                ApplyValue(state, lowerKey, value);
        }
    }

    private void ApplyValue(RadioState state, string key, object value)
    {
        switch (key)
        {
            case "frequency": state.WithVfo(state.ActiveVfo, v => v.Frequency = Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            case "mode": state.WithVfo(state.ActiveVfo, v => v.Mode = GetCanonicalModeName(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)); break;
            case "filterwidth": state.WithVfo(state.ActiveVfo, v => v.FilterWidth = Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
            case "split": state.Split = IsOn(value); break;
            case "ptt": state.Ptt = IsOn(value); break;
            case "smeter": state.Metering.SMeter = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
            case "smetersub": state.Metering.SMeterSub = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
            case "smetermeter": state.Metering.SMeterMeter = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "smetermetersub": state.Metering.SMeterMeterSub = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "signaldbm": state.Metering.SignalDbm = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "signaldbmsub": state.Metering.SignalDbmSub = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "swr": state.Metering.Swr = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "swrmeter": state.Metering.SwrMeter = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "power": state.Metering.Power = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
            case "powerwatts": state.Metering.PowerWatts = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "powermeter": state.Metering.PowerMeter = Convert.ToSingle(value, CultureInfo.InvariantCulture); break;
            case "alc": state.Metering.Alc = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
            case "rit": state.Rit.Enabled = IsOn(value); break;
            case "ritoffset": state.Rit.Offset = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
            case "xit": state.Xit.Enabled = IsOn(value); break;
            case "xitoffset": state.Xit.Offset = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
            case "cwwpm": state.CwWpm = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
            case "tuner": state.Tuner = value is string text ? text : IsOn(value) ? "on" : TunerConstants.TunerStateOff; break;
        }
    }

    /// <summary>bool as is; numbers other than 0; the text "1", "on" or "true".</summary>
    private static bool IsOn(object value) => value switch
    {
        bool b => b,
        string s => s.Trim() is "1" || s.Trim().Equals("on", StringComparison.OrdinalIgnoreCase) || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0,
    };
}
