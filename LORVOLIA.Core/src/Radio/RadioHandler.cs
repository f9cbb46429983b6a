/*
 * Sits between callers and one radio. The constructor builds a cached RadioState from the handbook
 * and configuration, subscribes to the adapter's events and creates a sync strategy that receives
 * this handler as both its push host and its poll host. Most control methods send a named handbook
 * command through the internal CommandExecutor with an argument dictionary. Only when that command
 * succeeds do they patch the cached state through UpdateState; on failure the cache is left
 * untouched. Connect and disconnect events from the adapter set the connection status, reset
 * transient control flags and start a resync on connect. Raw byte sends skip both the handbook and
 * the cache.
 */
using System.Collections.Concurrent;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Radio.Sync;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio;

public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
    private readonly ILogger<RadioHandler> _logger;
    private readonly IInterfaceAdapter _adapter;
    private readonly RadioHandbook _handbook;
    private readonly RepeatedFailureLog _streamingDropLog = new();
    private readonly object _stateGate = new();
    private DateTime _lastControlCommandUtc = DateTime.MinValue;
    private bool _ownerFailed;
    private readonly object _streamGate = new();
    private TaskCompletionSource _connectedGate = NewStreamConnectedTcs();
    private readonly object _cancelGate = new();
    private readonly RadioConfiguration _config;
    private volatile bool _signalEnabled;
    private readonly RadioAudioHub _audio;
    private readonly CommandExecutor _fallbackExecutor;
    private readonly IRadioSyncStrategy _sync;
    private RadioState _state;
    private RadioState _lastRawState;
    private System.Threading.Timer? _pollTimer;
    private volatile bool _txKeyed;
    private volatile bool _txAudioHeld;
    private volatile bool _txDrainedBeforeUnkey;
    private volatile bool _disposed;
    private volatile bool _txLatchedUnrecoverable;
    /// <summary>
    /// Ledger key derived from the connection settings, so a pending unkey is tracked per
    /// connection rather than per handler instance.
    /// </summary>
    private readonly string _pendingUnkeyKey;
    private int _resyncInProgress;
    private CancellationTokenSource? _inFlightCts;
    private int _controlPending;
    private EventHandler<RadioStateChangedEventArgs>? _stateChanged;
    private EventHandler<ConnectionStateChangedEventArgs>? _connectionStateChanged;
    /// <summary>
    /// Placeholder VFO name used when the handbook lists no VFOs, and as the marker that no
    /// receiver is selected yet.
    /// </summary>
    internal const string ReservedUnselectedVfoToken = "UNSELECTED";


    public RadioHandler(
        ILogger<RadioHandler> logger,
        IInterfaceAdapter adapter,
        RadioHandbook handbook,
        RadioConfiguration config,
        string? logIdentifier = null,
        IAudioDeviceEnumerator? audioDevices = null,
        IAudioEndpointRecoveryHost? audioRecoveryHost = null)
    {
        _logger = logger;
        _adapter = adapter;
        _handbook = handbook;
        _config = config;
        // The key is computed before the latch check below. If the ledger already holds a pending
        // unkey for this connection, the handler starts out latched.
        _pendingUnkeyKey = PendingUnkeyLedger.KeyFor(config.Connection);
        _txLatchedUnrecoverable = PendingUnkeyLedger.IsPending(_pendingUnkeyKey);
        _signalEnabled = config.ReceiveSignal;
        // The identifier must be assigned before the audio hub is built, because the hub is given
        // _adapter.RadioIdentifier. An explicit logIdentifier wins over the configured id.
        _adapter.RadioIdentifier = logIdentifier ?? config.Id;
        _audio = new RadioAudioHub(logger, audioDevices, config, _adapter.RadioIdentifier, audioRecoveryHost,
            _adapter as IAudioSessionSourceProvider, _adapter as IAudioSessionSinkProvider);
        // Session transmit starts disabled. A stalled transmit stream raises TransmitAudioStalled,
        // which requests a renegotiation of transmit audio.
        if (_adapter is IAudioSessionSinkProvider sinkProvider)
        {
            sinkProvider.EnableTransmitOverSession(false);
            sinkProvider.TransmitAudioStalled += RequestTransmitAudioRenegotiation;
        }

        // Create internal fallback executor
        _fallbackExecutor = new CommandExecutor(logger, adapter, handbook, config.Connection.CivAddress, config.Id);

        // Infer initial signal VFO from the handbook RSSI command's voicemeter_vfo
        var availableVfosList = handbook.AvailableVfos;
        // With available VFOs ["A", "B"] the default is "A". With an empty list it is
        // "UNSELECTED", which then fills ActiveVfo, RxVfos and TxVfo.
        var defaultVfo = availableVfosList.Count > 0 ? availableVfosList[0] : ReservedUnselectedVfoToken;

        // Derive signal VFO from the handbook command whose response_schema has "voicemeter_vfo": true
        string? signalVfo = null;
        // Takes the first non-blank SignalVfo among the commands, in dictionary enumeration order,
        // and falls back to handbook.SignalVfo only when no command supplies one.
        var signalVfoCommand = handbook.Commands.Values
            .Select(c => c.SignalVfo)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? handbook.SignalVfo; // fallback to SignalVfo property (also inferred from handbook data)
        if (!string.IsNullOrWhiteSpace(signalVfoCommand))
        {
            // Validate it exists in the available VFOs list
            signalVfo = availableVfosList.FirstOrDefault(v => v == signalVfoCommand);
            // A signal VFO that is not in the available list is not used. The state's SignalVfo
            // stays null and only a warning is logged.
            if (signalVfo == null)
            {
                _logger.LogWarning(LocalizedMessage.BuildKey(LocalizedMessageCatalog.RadioSignalVfoMissingFromAvailableVfos),
                    config.Id, signalVfoCommand, string.Join(", ", availableVfosList));
            }
        }

        // Capability lists are sorted with ordinal comparison, and state field names are
        // deduplicated case-insensitively, so "Freq" and "freq" produce one entry.
        _state = new RadioState
        {
            RadioId = config.Id,
            GroupId = config.GroupId ?? string.Empty,
            RadioName = config.Name,
            HandbookId = config.Handbook,
            Manufacturer = handbook.Manufacturer,
            Model = handbook.Model,
            ConnectionStatus = RadioConnectionStatus.Disconnected,
            AvailableVfos = [.. availableVfosList],
            Vfos = [],
            SupportedModes = new List<string>(handbook.SupportedModes),
            AudioCaptureAvailable = Audio.CaptureConfigured,
            AudioTransmitAvailable = Audio.RenderConfigured,
            AvailableCommands = handbook.Commands.Keys.OrderBy(static x => x, StringComparer.Ordinal).ToList(),
            CommandVfoScopes = handbook.Commands
                .Where(static kv => !string.IsNullOrEmpty(kv.Value.VfoScope))
                .ToDictionary(static kv => kv.Key, static kv => kv.Value.VfoScope!, StringComparer.OrdinalIgnoreCase),
            AvailableStateFields = handbook.Commands.Values
                .SelectMany(static c => c.Response.Fields)
                .Select(static r => r.Name)
                .Where(static n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static x => x, StringComparer.Ordinal)
                .ToList(),
            SignalVfo = signalVfo,
            RxVfoSets = handbook.GetReceiverSets(),
            IsPushBased = handbook.IsPushBased,
            FrequencyResolution = handbook.FrequencyResolution,
            FrequencyGroups = handbook.FrequencyGroups.OrderBy(static g => g).ToList(),
            RatedPowerWatts = handbook.RatedPowerWatts,
            ActiveVfo = defaultVfo,
            RxVfos = [defaultVfo],
            TxVfo = defaultVfo
        };

        // One empty VfoState per available VFO. With no available VFOs the Vfos map stays empty.
        foreach (var vfo in availableVfosList)
        {
            _state.Vfos[vfo] = new VfoState { Vfo = vfo };
        }

        // A clone is kept as the baseline raw state, so later changes to _state do not alter it.
        _lastRawState = _state.Clone();

        // Event handlers are attached only after the state exists, so early adapter events find it
        // initialised. Initialized is subscribed only when the adapter is a TciAdapter.
        _adapter.StateChanged += OnAdapterStateChanged;
        _adapter.DataReceived += OnAdapterDataReceived;
        _adapter.Error += OnAdapterError;
        if (_adapter is TciAdapter tciAdapter) tciAdapter.Initialized += OnTciInitialized;

        // A missing TrxIndex defaults to transceiver 0.
        _sync = RadioSyncStrategyFactory.Create(
            this, this, _adapter, _logger, config.Connection.TrxIndex ?? 0, config.Connection.SlicePair);
    }

    /// <param name="vfo">Optional VFO target.</param>
    public async Task<CommandResult> SetModeAsync(string mode, int? filterWidth = null, string? vfo = null, CancellationToken ct = default)
    {
        // A null vfo is sent as an empty string. filter_width is added only when a value is given.
        var args = new Dictionary<string, object?> { ["mode"] = mode, ["vfo"] = vfo ?? string.Empty };
        if (filterWidth.HasValue) args["filter_width"] = filterWidth.Value;

        var response = await _fallbackExecutor.ExecuteAsync("set_mode", args, ct);

        if (response.Success)
        {
            // Picks the target VFO in order: the explicit vfo, then the current ActiveVfo, then
            // the first key in Vfos, then the placeholder. For example, with vfo null and
            // ActiveVfo "B", the target is "B".
            var targetVfo = !string.IsNullOrEmpty(vfo) ? vfo
                : !string.IsNullOrEmpty(GetCurrentState().ActiveVfo) ? GetCurrentState().ActiveVfo
                : GetCurrentState().Vfos.Keys.FirstOrDefault() ?? ReservedUnselectedVfoToken;

            // The mode is written to the cache only after the radio accepted set_mode.
            UpdateState(s =>
            {
                s.Vfos[targetVfo].Mode = mode;
                // A new filter width replaces the cached one; without one the cache keeps its width
                // until the radio reports it again.
                if (filterWidth.HasValue)
                {
                    s.Vfos[targetVfo].FilterWidth = filterWidth.Value;
                }
            });
        }

        return response;
    }

    public async Task<CommandResult> TuneAsync(CancellationToken ct = default)
    {
        // Sends tune with no arguments and changes no cached state.
        var response = await _fallbackExecutor.ExecuteAsync("tune", new Dictionary<string, object>(), ct);
        return response;
    }

    public async Task<CommandResult> SetVfoAsync(string vfo, CancellationToken ct = default)
    {
        var response = await _fallbackExecutor.ExecuteAsync("set_vfo", new Dictionary<string, object> { ["vfo"] = vfo }, ct);

        if (response.Success)
        {
            UpdateState(s =>
            {
                s.ActiveVfo = vfo;
                // On handbooks where the selected VFO also transmits, TxVfo moves together with
                // ActiveVfo.
                if (_handbook.SelectedVfoFollowsTx)
                    s.TxVfo = vfo;
            });
        }

        return response;
    }

    private async Task<CommandResult> OnAdapterStateChanged(bool connected, CancellationToken ct)
    {
        if (connected)
        {
            // The ledger is read again on every connect, so an unkey still pending from an earlier
            // session latches the handler again.
            _txLatchedUnrecoverable = PendingUnkeyLedger.IsPending(_pendingUnkeyKey);
            ClearOwnershipFailure();
            UpdateState(s =>
            {
                s.ConnectionStatus = RadioConnectionStatus.Connected;
                // While latched, the cached Ptt is forced true, so the state shows the transmitter
                // as possibly keyed.
                if (_txLatchedUnrecoverable) s.Ptt = true;
            });
            // The resync is awaited only after Connected has been published.
            await TryApplyStartupResyncAsync(ct);
        }
        else
        {
            // On disconnect, in-flight work is cancelled and the ownership and control-pending
            // flags are cleared before Disconnected is published. The handler then returns success
            // in both branches.
            CancelInFlight();
            ClearOwnershipFailure();
            ClearControlPending();
            UpdateState(s =>
            {
                s.ConnectionStatus = RadioConnectionStatus.Disconnected;
            });
        }

        return CommandResult.SuccessResult();
    }

    public async Task<CommandResult> SetRitOffsetAsync(int offsetHz, CancellationToken ct = default)
    {
        // The cached RIT offset changes only after the radio accepted the command.
        var response = await _fallbackExecutor.ExecuteAsync("set_rit_offset", new Dictionary<string, object?> { ["offset_hz"] = offsetHz }, ct);
        if (response.Success)
            UpdateState(s => s.Rit.Offset = offsetHz);
        return response;
    }

    public async Task<CommandResult> SetXitOffsetAsync(int offsetHz, CancellationToken ct = default)
    {
        var response = await _fallbackExecutor.ExecuteAsync("set_xit_offset", new Dictionary<string, object?> { ["offset_hz"] = offsetHz }, ct);
        if (response.Success)
            UpdateState(s => s.Xit.Offset = offsetHz);
        return response;
    }

    private async Task<CommandResult> ExecuteParameterlessBooleanControlAsync(
        string commandName, int value, Action<RadioState> updateState, CancellationToken ct)
    {
        // The caller's value is passed as the "enabled" argument. The caller's updateState
        // delegate runs only on success.
        var response = await _fallbackExecutor.ExecuteAsync(
            commandName, new Dictionary<string, object?> { ["enabled"] = value }, ct);
        if (response.Success)
            UpdateState(updateState);
        return response;
    }

    public async Task<CommandResult> SetFilterAsync(int lowHz, int highHz, string? vfo = null, CancellationToken ct = default)
    {
        var response = await _fallbackExecutor.ExecuteAsync("set_filter", new Dictionary<string, object?> { ["low_hz"] = lowHz, ["high_hz"] = highHz, ["vfo"] = vfo ?? string.Empty }, ct);
        if (response.Success)
        {
            var targetVfo = !string.IsNullOrEmpty(vfo) ? vfo
                : !string.IsNullOrEmpty(GetCurrentState().ActiveVfo) ? GetCurrentState().ActiveVfo
                : GetCurrentState().Vfos.Keys.FirstOrDefault() ?? ReservedUnselectedVfoToken;
            UpdateState(s =>
            {
                // The cached width is the span between the edges. For example, lowHz 300 and
                // highHz 2700 give 2400.
                s.Vfos[targetVfo].FilterWidth = highHz - lowHz;
            });
        }
        return response;
    }

    public async Task<CommandResult> SendRawCommandAsync(byte[] command, CancellationToken ct = default)
    {
        // The bytes go straight to the adapter, bypassing the handbook, so cached state is not
        // updated.
        var sent = await _adapter.SendAsync(command, ct);
        return sent ? CommandResult.SuccessResult() : CommandResult.FailureResult("send failed");
    }

    public async Task<CommandResult> SendRawCmdFireAndForgetAsync(byte[] command, CancellationToken ct = default)
    {
        // Any non-TCI adapter gives a null tci. null?.State is not Connected, so the method
        // returns "not connected" without sending.
        var tci = _adapter as TciAdapter;
        if (tci?.State != ConnectionState.Connected)
            return CommandResult.FailureResult("not connected");
        var result = await tci.SendAsync(command, ct);
        return result ? CommandResult.SuccessResult() : CommandResult.FailureResult("send failed");
    }

    public async Task<CommandResult> SendCwAsync(string text, int? wpm = null, bool append = false, CancellationToken ct = default)
    {
        if (wpm.HasValue)
        {
            // The speed is set first. If that fails, its result is returned and the text is never
            // sent.
            var speed = await SetCwSpeedAsync(wpm.Value, ct);
            if (!speed.Success) return speed;
        }

        // append selects the command that adds text to what is already being sent rather than
        // starting a new send.
        var commandName = append ? "send_cw_append" : "send_cw";
        var response = await _fallbackExecutor.ExecuteAsync(
            commandName,
            new Dictionary<string, object?> { ["text"] = text },
            ct);
        // _cwSending is set only after the command is accepted. StopCwAsync clears it the same
        // way.
        if (response.Success) _cwSending = true;
        return response;
    }

    public async Task<CommandResult> StopCwAsync(CancellationToken ct = default)
    {
        var commandName = "stop_cw";
        var response = await _fallbackExecutor.ExecuteAsync(commandName, new Dictionary<string, object?>(), ct);
        if (response.Success) _cwSending = false;
        return response;
    }

    public async Task<CommandResult> SetCwSpeedAsync(int wpm, CancellationToken ct = default)
    {
        var commandName = "set_cw_speed";
        var response = await _fallbackExecutor.ExecuteAsync(commandName, new Dictionary<string, object?> { ["wpm"] = wpm }, ct);
        return response;
    }

    public async Task<CommandResult> CwKeyDownAsync(bool enabled, CancellationToken ct = default)
    {
        // The bool selects between two commands that take no arguments. Key state is not cached.
        var commandName = enabled ? "cw_key_down" : "cw_key_up";
        var response = await _fallbackExecutor.ExecuteAsync(commandName, new Dictionary<string, object?>(), ct);
        return response;
    }

    public async Task<CommandResult> VfoAtoBAsync(CancellationToken ct = default)
    {
        // VFO copy and equalize commands leave the cache as it is until the radio reports new
        // values.
        var response = await _fallbackExecutor.ExecuteAsync("vfo_atob", new Dictionary<string, object?>(), ct);
        return response;
    }

    public async Task<CommandResult> VfoBtoAAsync(CancellationToken ct = default)
    {
        var response = await _fallbackExecutor.ExecuteAsync("vfo_btoa", new Dictionary<string, object?>(), ct);
        return response;
    }

    public async Task<CommandResult> VfoEqualizeAsync(CancellationToken ct = default)
    {
        var response = await _fallbackExecutor.ExecuteAsync("vfo_equalize", new Dictionary<string, object?>(), ct);
        return response;
    }

    public async Task<CommandResult> SetSplitAsync(bool enabled, string? txVfo = null, CancellationToken ct = default)
    {
        // enabled is sent as 1 or 0. tx_vfo is sent, and TxVfo is cached, only when the caller
        // gives one.
        var args = new Dictionary<string, object?> { ["enabled"] = enabled ? 1 : 0 };
        if (txVfo is not null) args["tx_vfo"] = txVfo;
        var response = await _fallbackExecutor.ExecuteAsync("set_split", args, ct);
        if (response.Success)
            UpdateState(s => { s.Split = enabled; if (txVfo is not null) s.TxVfo = txVfo; });
        return response;
    }

    public async Task<CommandResult> SetRxVfoAsync(string vfo, bool enabled, CancellationToken ct = default)
    {
        // Handbooks with a schema below 4 are rejected before any command is sent.
        if (_handbook.SchemaVersion < 4)
        {
            _logger.LogWarning("[{Id}] SetRxVfoAsync ignored: handbook schema v{Version} does not advertise multi-receiver", RadioId, _handbook.SchemaVersion);
            return CommandResult.FailureResult("Adapter does not support per-receiver VFO selection");
        }

        // Only a TCI adapter may drive per-receiver selection through the handbook.
        if (!string.Equals(_adapter.AdapterType, "tci", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("[{Id}] SetRxVfoAsync ignored: adapter '{Kind}' is not a multi-receiver-capable adapter", RadioId, _adapter.AdapterType);
            return CommandResult.FailureResult("Selected adapter is not multi-receiver-capable");
        }

        var args = new Dictionary<string, object?> { ["vfo"] = vfo, ["enabled"] = enabled ? 1 : 0 };
        var response = await _fallbackExecutor.ExecuteAsync("set_rx_vfo", args, ct);
        if (response.Success)
        {
            if (enabled)
            {
                UpdateState(s =>
                {
                    // The Contains check keeps RxVfos free of duplicates. ActiveVfo is replaced
                    // only while it still holds the placeholder.
                    if (!s.RxVfos.Contains(vfo)) s.RxVfos.Add(vfo);
                    if (s.ActiveVfo == ReservedUnselectedVfoToken) s.ActiveVfo = vfo;
                });
            }
            else
            {
                UpdateState(s =>
                {
                    // The active VFO moves only when the removed VFO was active and other
                    // receivers remain. For example, RxVfos ["A", "B"] with active "A": disabling
                    // "A" makes "B" active. Disabling the last receiver leaves ActiveVfo on the
                    // removed VFO.
                    if (s.RxVfos.Remove(vfo) && s.ActiveVfo == vfo && s.RxVfos.Count > 0)
                        s.ActiveVfo = s.RxVfos[0];
                });
            }
        }
        return response;
    }

    public async Task<CommandResult> PowerOnAsync(CancellationToken ct = default)
    {
        // Power on and power off share the powerstat command with enabled 1 or 0. The result is
        // cached as the string "true" or "false" in DynamicVfoValues.
        var response = await _fallbackExecutor.ExecuteAsync("powerstat", new Dictionary<string, object?> { ["enabled"] = 1 }, ct);
        if (response.Success)
            UpdateState(s => s.DynamicVfoValues["powerstat"] = "true");
        return response;
    }

    public async Task<CommandResult> PowerOffAsync(CancellationToken ct = default)
    {
        var response = await _fallbackExecutor.ExecuteAsync("powerstat", new Dictionary<string, object?> { ["enabled"] = 0 }, ct);
        if (response.Success)
            UpdateState(s => s.DynamicVfoValues["powerstat"] = "false");
        return response;
    }
}
