/*
 * Gathers the smaller members the rest of RadioGroup relies on: protocol constants and message
 * texts, alias properties over shared fields, control-action dispatch, per-action parameter
 * checks, radio state and permission tests, broadcast helpers, diagnostics reporting and audio
 * routing. A control request goes through DispatchControlActionAsync, which first tries the
 * actions answered at once in DispatchNow, then the awaited radio actions, and
 * DispatchOrUnknownAsync turns a null result into an unknown-action error. Each radio handler
 * looks up the radio, then checks its parameters, and turns the radio's CommandResult into a
 * response through FromCommandResult. Bridge sessions reach the same shared path through the
 * IExclusiveControlHost members, but only after the claim check.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Members of <see cref="RadioGroup"/> that its other parts call and no part held.
/// </summary>
public partial class RadioGroup
{
    /// <summary>State properties that carry only the received-signal reading.</summary>
    private static readonly HashSet<string> SignalOnlyProperties = new(StringComparer.Ordinal)
    {
        "sMeter", "SignalDbm", "SignalDbmSub", "SMeterMeter", "SMeterSub", "SMeterMeterSub",
    };

    /// <summary>
    /// Action names used by this part; each maps to the shared ControlActions constant, so a change
    /// in the contract flows through.
    /// </summary>
    private static class Actions
    {
        public const string SetSignalHandler = ControlActions.SetReceiveSignal;
    }

    /// <summary>
    /// Parameter names read from request params.
    /// </summary>
    private static class CommandParameters
    {
        /// <summary>
        /// Key under which a command's single value is read.
        /// </summary>
        public const string Value = "value";
    }

    /// <summary>
    /// Protocol constants under local names; the error codes point at the shared contract codes.
    /// </summary>
    private static class GroupProtocol
    {
        public static class ErrorCodes
        {
            public const string Forbidden = LORVOLIA.Contracts.Protocol.ErrorCodes.Forbidden;
            /// <summary>
            /// The local name is plural while the shared code it points at is InvalidParam.
            /// </summary>
            public const string InvalidParams = LORVOLIA.Contracts.Protocol.ErrorCodes.InvalidParam;
        }

        /// <summary>
        /// Key of the on/off flag in a setPtt payload.
        /// </summary>
        public static class SetPttParams
        {
            /// <summary>
            /// Reads "enabled", the same key IsPttTriggeringCommand and IsQueryAction check.
            /// </summary>
            public const string IsOnKey = "enabled";
        }

        /// <summary>The audio stream a client releases (stopAudioStream).</summary>
        public static class ReleaseBusyParams
        {
            /// <summary>
            /// Key of the stream to release, matching the streamId returned when a stream opens.
            /// </summary>
            public const string BusyIdKey = "streamId";
        }

        /// <summary>
        /// Status strings placed in responses.
        /// </summary>
        public static class ResponseStatuses
        {
            /// <summary>A setPtt whose payload could not be read: the radio was unkeyed instead.</summary>
            public const string Tx = "unkeyed";
        }
    }

    /// <summary>
    /// Texts returned to clients or shown in notices; they reach users as they stand.
    /// </summary>
    private static class CatMessages
    {
        public const string ReleaseBusyRequiresClient = "Only a connected control client can stop an audio stream";
        public const string ReleaseBusyMissingBusyId = "streamId is required";
        public const string ReleaseBusyInvalidBusyIdType = "a stream id";
        public const string ManualReconnectSkippedMessage = "Not disconnected; left as it is";
        public const string ManualReconnectConnected = "Reconnected";
        public const string ManualReconnectNotConnected = "Still not connected";
        /// <summary>
        /// Meant as a prefix: the stop reason is appended after the colon and space.
        /// </summary>
        public const string SystemShutdownStoppingTransmission = "Stopping transmission: ";
    }

    /// <summary>
    /// Structured log templates; the placeholders are filled in argument order by the logger.
    /// </summary>
    private static class NLogMessages
    {
        public const string ClientStateFlushFailed = "Failed to send state to client {ClientId}";
        public const string StateBroadcastFailed = "State broadcast failed in group {GroupId}";
        public const string SystemShutdownForcedStop = "Radio {RadioId} in group {GroupId} is transmitting; forcing it to stop ({Reason})";
        public const string TransmissionStopFailedRadio = "Failed to stop transmission on radio {RadioId} in group {GroupId}";
        public const string PttInvalidPayload = "setPtt from client {ClientId} for radio {RadioId} had no readable on/off value; unkeying";
        public const string ManualReconnectStarted = "Reconnecting radio {RadioId} in group {GroupId}";
        public const string ManualReconnectFailed = "Reconnecting radio {RadioId} in group {GroupId} failed";
    }

    /// <summary>
    /// Event names used in broadcasts.
    /// </summary>
    private static class EventName
    {
        /// <summary>
        /// Name of the event raised when transmission is stopped for a shutdown.
        /// </summary>
        public const string SystemDownStopTransmission = "PTT";
    }

    private readonly object _stateLock = new();
    private readonly object _txInterlockLock = new();
    /// <summary>
    /// Keyed case-insensitively, so "R1" and "r1" share one entry; IsRadioReserved treats any entry
    /// as the radio keying, and _ClearTransmitOwner removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _radioPttStartTimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, float> _slaveVolumes = new();
    /// <summary>
    /// Sequence counter for state updates; _stateUpdatesReceived hands out a ref to this same
    /// field, so increments through either name change one value.
    /// </summary>
    private long _stateSeq;
    private ref long _stateUpdatesReceived => ref _stateSeq;
    /// <summary>
    /// The properties from here down are aliases that read or write existing fields under other
    /// names; no state of their own.
    /// </summary>
    private Dictionary<string, DateTime> _lastCommandTimes => _lockTimestamps;
    private int _minimumCommandIntervalMs => _lockDurationMs;
    private object _commandTimingLock => _assignmentMarkerLock;
    private ConcurrentDictionary<string, DateTime> _lastMasterActivityAt => _assignmentDecisionTimes;
    /// <summary>
    /// Setting _sharedCatServer writes _groupBridge, so the two names never disagree.
    /// </summary>
    private IGroupBridge? _sharedCatServer { get => _groupBridge; set => _groupBridge = value; }
    /// <summary>
    /// Both _sharedConnection and _exclusiveControl return the one _audioStreams instance.
    /// </summary>
    private ControlAudioStreams _sharedConnection => _audioStreams;
    private ControlAudioStreams _exclusiveControl => _audioStreams;

    // ==================== EXCLUSIVE CONTROL HOST ====================

    async Task<ResponseMessage> IExclusiveControlHost.ProcessAsOwnerAsync(
        string radioId, string sessionId, RequestMessage request, CancellationToken ct)
    {
        // Only the session that holds the radio's claim may act through the bridge.
        if (!string.Equals(_radioClaims.GetOwner(radioId), sessionId, StringComparison.Ordinal))
            return MakeErrorResponse(request, ErrorCodes.Forbidden, $"Session '{sessionId}' does not hold radio '{radioId}'");
        // Passes the session id as the caller, so the request runs as the claim holder on the
        // normal shared path.
        return await HandleSharedRequestAsync(request, radioId, sessionId, ct);
    }

    /// <summary>
    /// Release goes through the same path as a client giving up a radio, with the bridge's reason
    /// passed on.
    /// </summary>
    Task<bool> IExclusiveControlHost.ReleaseExclusiveAsync(string radioId, string sessionId, string reason) =>
        ReleaseClientRadioAsync(radioId, sessionId, reason);

    // ==================== CONTROL ACTIONS ====================

    /// <summary>
    /// Runs a control action named in <see cref="ControlActions"/>; null for any other action.
    /// The actions answered at once come first.
    /// </summary>
    private ResponseMessage? DispatchNow(RequestMessage request, CommandCaller? caller) => request.Action switch
    {
        ControlActions.GetAllState => HandleGetRadios(request),
        ControlActions.GetState => HandleGetRadioState(request),
        ControlActions.GetOwnership => HandleGetOwnership(request),
        ControlActions.RunDiagnostics => HandleStartDiagnostics(request),
        ControlActions.CancelDiagnostics => HandleCancelDiagnostics(request),
        ControlActions.SetReceiveSignal => HandleRadioCommand(request, caller ?? CommandCaller.ForSystem(GroupId)),
        _ => null,
    };

    /// <summary>
    /// Actions matched in DispatchNow never reach the second switch; a null from both switches
    /// means the action is unknown here.
    /// </summary>
    private async Task<ResponseMessage?> DispatchControlActionAsync(RequestMessage request, CommandCaller caller, CancellationToken ct) =>
        DispatchNow(request, caller) ?? request.Action switch
        {
            ControlActions.SetFrequency => await HandleSetFrequencyAsync(request, ct),
            ControlActions.SetMode => await HandleSetModeAsync(request, ct),
            ControlActions.SetPtt => await HandleSetPttAsync(request, ct),
            ControlActions.SetVfo => await RunOnRadioAsync<string>(request, "vfo", "string", (r, v, c) => r.SetVfoAsync(v, c), ct),
            ControlActions.SetSplit => await HandleSetSplitAsync(request, ct),
            ControlActions.SetRit => await HandleSetRitAsync(request, ct),
            ControlActions.SetXit => await HandleSetXitAsync(request, ct),
            ControlActions.VfoAtoB => await _HandleVfoAtoBAsync(request, ct),
            ControlActions.VfoBtoA => await HandleVfoBtoAAsync(request, ct),
            ControlActions.VfoEqualize => await HandleVfoEqualizeAsync(request, ct),
            ControlActions.VfoSwap => await TryVfoSwapAsync(request, ct),
            ControlActions.SetRxVfos => await HandleSetRxVfoAsync(request, ct),
            ControlActions.Tune => await _HandleTuneAsync(request, ct),
            ControlActions.SendRaw => await HandleSendRawCommandAsync(request, ct),
            ControlActions.SendRawCmdFireAndForget => await _HandleRawCommandAsync(request, ct),
            ControlActions.SendCw => await HandleSendCwAsync(request, ct),
            ControlActions.StopCw => await HandleStopCwAsync(request, ct),
            ControlActions.SetCwSpeed => await HandleSetCwSpeedAsync(request, ct),
            ControlActions.CwKeyDown => await HandleCwKeyDownAsync(request, ct),
            ControlActions.PowerOff => await TryPowerOffAsync(request, ct),
            ControlActions.ReconnectDisconnectedRadios => await HandleManagementRequestAsync(request, ct),
            ControlActions.StartAudioStream => await HandleStartAudioStreamAsync(request, caller, ct),
            ControlActions.StopAudioStream => await HandleReleaseBusyAsync(caller, request),
            ControlActions.TransferMaster => await _HandleTransferMasterAsync(request, ct),
            _ => null,
        };

    /// <summary>
    /// Echoes the unrecognised action name back in the error text.
    /// </summary>
    private ResponseMessage UnknownAction(RequestMessage request) =>
        MakeErrorResponse(request, ErrorCodes.UnknownAction, "Unknown action: " + request.Action);

    /// <summary>
    /// A null caller is replaced by the group's system caller, so every dispatched action has a
    /// caller.
    /// </summary>
    private async Task<ResponseMessage> DispatchOrUnknownAsync(RequestMessage request, CommandCaller? caller, CancellationToken ct) =>
        await DispatchControlActionAsync(request, caller ?? CommandCaller.ForSystem(GroupId), ct) ?? UnknownAction(request);

    /// <summary>Reads one required parameter and runs a radio command with it.</summary>
    private async Task<ResponseMessage> RunOnRadioAsync<T>(
        RequestMessage request, string name, string expected,
        Func<IRadioHandler, T, CancellationToken, Task<CommandResult>> command, CancellationToken ct)
    {
        // The radio is checked before parameters, so an unknown radio reports not-found even when
        // the params are also bad.
        if (!TryGetHandler(request.RadioId!, out var radio) || radio is null)
            return RadioNotFoundResponse(request);
        // Any result other than Present, whether the key is missing or not read as T, gives a
        // validation error naming the expected type.
        if (GetParam<T>(request.Params, name, out var value) != ParamResult.Present)
            return ValidationError(request, name, expected);
        // The radio id from the request is used as given; the handler lookup above confirmed it
        // exists.
        return FromCommandResult(request.Id, request.RadioId!, await command(radio, value, ct));
    }

    /// <summary>
    /// Reports the master client and, for each radio in the group, the session that holds its
    /// claim.
    /// </summary>
    private ResponseMessage HandleGetOwnership(RequestMessage request) => new()
    {
        Id = request.Id,
        Success = true,
        Result = new
        {
            masterClientId = _masterClientId,
            claims = _radios.Keys.ToDictionary(id => id, id => _radioClaims.GetOwner(id)),
        },
    };

    /// <summary>Frequency arrives in the client's view and goes to the radio in its own.</summary>
    private async Task<ResponseMessage> HandleSetFrequencyAsync(RequestMessage request, CancellationToken ct)
    {
        // Missing radio is reported before any parameter check.
        if (!TryGetHandler(request.RadioId!, out var radio) || radio is null)
            return RadioNotFoundResponse(request);
        // Zero and negatives fail here, e.g. frequency 0 or -5 gives a validation error rather
        // than a range error.
        if (GetParam<long>(request.Params, "frequency", out var frequency) != ParamResult.Present || frequency <= 0)
            return ValidationError(request, "frequency", "positive integer (Hz)");
        var requestedVfo = GetParamOrDefault<string?>(request.Params, "vfo", null);
        // The VFO is resolved under the radio's state read, so the offset chosen matches the VFO
        // the radio will actually use when none was named.
        var vfo = radio.ReadState(s => ResolveOffsetVfo(s, requestedVfo));
        // Offsets are set per radio and per VFO, so the lookup needs both.
        var offset = GetVfoFrequencyOffsetConfig(radio.RadioId, vfo);
        // The range is checked in client terms, before any conversion, so the error speaks in the
        // units the client sent.
        if (FrequencyOffsetBoundary.GetClientRangeError(frequency, offset) is { } rangeError)
            return MakeErrorResponse(request, ErrorCodes.FrequencyOutOfRange, rangeError);
        // Normalizes the client value first, then removes the offset to get the radio's own
        // frequency.
        var radioFrequency = FrequencyOffsetBoundary.ToServerFrequency(
            FrequencyOffsetBoundary.NormalizeInboundClientFrequency(frequency, offset), offset);
        // The VFO the client asked for, possibly null, is passed on; the resolved one was only for
        // picking the offset.
        return FromCommandResult(request.Id, radio.RadioId, await radio.SetFrequencyAsync(radioFrequency, requestedVfo, ct));
    }

    private async Task<ResponseMessage> HandleSetModeAsync(RequestMessage request, CancellationToken ct)
    {
        if (!TryGetHandler(request.RadioId!, out var radio) || radio is null)
            return RadioNotFoundResponse(request);
        // Whitespace-only modes are rejected as well as missing ones.
        if (GetParam<string>(request.Params, "mode", out var mode) != ParamResult.Present || string.IsNullOrWhiteSpace(mode))
            return ValidationError(request, "mode", "string");
        // filterWidth is optional: absent or unreadable leaves it null so the radio keeps its own
        // width.
        int? filterWidth = GetParam<int>(request.Params, "filterWidth", out var width) == ParamResult.Present ? width : null;
        var vfo = GetParamOrDefault<string?>(request.Params, "vfo", null);
        return FromCommandResult(request.Id, radio.RadioId, await radio.SetModeAsync(mode, filterWidth, vfo, ct));
    }

    private async Task<ResponseMessage> HandleSetSplitAsync(RequestMessage request, CancellationToken ct)
    {
        if (!TryGetHandler(request.RadioId!, out var radio) || radio is null)
            return RadioNotFoundResponse(request);
        // Split needs an explicit boolean; txVfo is optional and null when absent.
        if (GetParam<bool>(request.Params, "enabled", out var enabled) != ParamResult.Present)
            return ValidationError(request, "enabled", "boolean");
        var txVfo = GetParamOrDefault<string?>(request.Params, "txVfo", null);
        return FromCommandResult(request.Id, radio.RadioId, await radio.SetSplitAsync(enabled, txVfo, ct));
    }

    private async Task<ResponseMessage> HandleSetRxVfoAsync(RequestMessage request, CancellationToken ct)
    {
        if (!TryGetHandler(request.RadioId!, out var radio) || radio is null)
            return RadioNotFoundResponse(request);
        // Both vfo and enabled are required; vfo is checked first, so a request missing both
        // reports vfo.
        if (GetParam<string>(request.Params, "vfo", out var vfo) != ParamResult.Present || string.IsNullOrWhiteSpace(vfo))
            return ValidationError(request, "vfo", "string");
        if (GetParam<bool>(request.Params, "enabled", out var enabled) != ParamResult.Present)
            return ValidationError(request, "enabled", "boolean");
        return FromCommandResult(request.Id, radio.RadioId, await radio.SetRxVfoAsync(vfo, enabled, ct));
    }

    private async Task<ResponseMessage> HandleSendCwAsync(RequestMessage request, CancellationToken ct)
    {
        if (!TryGetHandler(request.RadioId!, out var radio) || radio is null)
            return RadioNotFoundResponse(request);
        // Only null or empty text fails; text of spaces passes on to the radio.
        if (GetParam<string>(request.Params, "text", out var text) != ParamResult.Present || string.IsNullOrEmpty(text))
            return ValidationError(request, "text", "non-empty string");
        // wpm is optional; null lets the radio use its current speed. append defaults to false
        // when absent.
        int? wpm = GetParam<int>(request.Params, "wpm", out var speed) == ParamResult.Present ? speed : null;
        var append = GetParamOrDefault(request.Params, "append", false);
        return FromCommandResult(request.Id, radio.RadioId, await radio.SendCwAsync(text, wpm, append, ct));
    }

    private async Task<ResponseMessage> HandleStartAudioStreamAsync(RequestMessage request, CommandCaller caller, CancellationToken ct)
    {
        // Only a connected control client can own a stream, since frames are sent back to it by
        // client id.
        if (!TryGetClient(caller, out var client) || client is null)
            return MakeErrorResponse(request, ErrorCodes.NotIdentified, "Audio streams belong to a connected control client");
        // Only "tx", in any case, selects transmit; a missing value or anything else, e.g. "both",
        // opens a receive stream.
        var direction = string.Equals(GetParamOrDefault(request.Params, "direction", "rx"), "tx", StringComparison.OrdinalIgnoreCase)
            ? ControlAudioDirection.Tx
            : ControlAudioDirection.Rx;
        // Sample rate defaults to 48000 when the client sends none.
        var sampleRate = GetParamOrDefault(request.Params, "sampleRate", 48000);
        // A request without a radio id passes an empty string; frames go to the client through
        // SendToClientAsync.
        var grant = await _audioStreams.OpenAsync(client.ClientId, request.RadioId ?? string.Empty, direction, sampleRate,
            (frame, token) => SendToClientAsync(client.ClientId, frame, token), ct);
        // Success returns the stream id, rate and channel count the stream manager granted, which
        // may differ from what was asked; failure passes on its code and message.
        return grant.Success
            ? new ResponseMessage
            {
                Id = request.Id,
                Success = true,
                RadioId = request.RadioId,
                Result = new { streamId = grant.StreamId, sampleRate = grant.SampleRateHz, channels = grant.Channels },
            }
            : MakeErrorResponse(request, grant.ErrorCode!, grant.ErrorMessage!);
    }

    // ==================== RADIO STATE AND CHECKS ====================

    private RadioConfiguration? GetRadioConfig(string radioId) =>
        _configuration.Radios.FirstOrDefault(r => r.Id == radioId);

    /// <summary>A radio whose handler stays in the group but that the configuration no longer holds as enabled.</summary>
    private bool IsSignalHandlerOnly(string radioId) => GetRadioConfig(radioId) is not { Enabled: true };

    /// <summary>
    /// True only for a radio present in the group whose connection is Connected; Connecting and
    /// Reconnecting count as off.
    /// </summary>
    private bool IsHandlerOn(string radioId) =>
        _radios.TryGetValue(radioId, out var radio) && radio.ConnectionState == ConnectionState.Connected;

    /// <summary>
    /// A radio coming on queues a signal update to the client.
    /// </summary>
    private void HandleRadioOn(ConnectedClient client, string radioId) => QueueSignal(client, radioId);

    /// <summary>
    /// Suppressed is the opposite of IsSignalReadForRadio.
    /// </summary>
    private bool IsSignalSuppressed(string radioId) => !IsSignalReadForRadio(radioId);

    /// <summary>
    /// Clients whose socket is closing or closed are skipped as receivers.
    /// </summary>
    private static bool IsReceivable(ConnectedClient client) => client.WebSocket.State == WebSocketState.Open;

    /// <summary>
    /// Only the metering part of the state goes into the dictionary.
    /// </summary>
    private static Dictionary<string, object> ToStateDictionary(RadioState state) => BuildMeteringPayload(state.Metering);

    /// <summary>
    /// TX audio needs both a connected radio and transmit audio available; either one missing
    /// refuses it.
    /// </summary>
    private static bool CanAcceptTxAudio(RadioState state) =>
        state.ConnectionStatus == RadioConnectionStatus.Connected && state.AudioTransmitAvailable;

    /// <summary>A command that may key the transmitter.</summary>
    private static bool IsPttTriggeringCommand(RequestMessage request) => request.Action switch
    {
        ControlActions.SetPtt or ControlActions.CwKeyDown => GetParamOrDefault(request.Params, "enabled", false),
        ControlActions.Tune or ControlActions.SendCw => true,
        _ => false,
    };

    /// <summary>
    /// A command that may run while the radio transmits: one that only reads, one that opens or
    /// closes an audio stream (the client opens TX audio after keying), or one that ends the transmission.
    /// </summary>
    private static bool IsQueryAction(RequestMessage request) => request.Action switch
    {
        ControlActions.GetAllState or ControlActions.GetState or ControlActions.GetOwnership or ControlActions.StopCw => true,
        ControlActions.StartAudioStream or ControlActions.StopAudioStream => true,
        ControlActions.SetPtt or ControlActions.CwKeyDown => !GetParamOrDefault(request.Params, "enabled", true),
        _ => false,
    };

    /// <summary>A bridge session holds the radio.</summary>
    private bool IsRadioLocked(string radioId) => _radioClaims.IsClaimed(radioId);

    /// <summary>The TX interlock has the radio stamped as keying.</summary>
    private bool IsRadioReserved(string radioId) => _radioPttStartTimes.ContainsKey(radioId);

    /// <summary>Restarts the radio's reconnect watch with the group's current settings.</summary>
    private void ApplyReconnectConfiguration(IRadioHandler handler)
    {
        // Stopping first drops the old watch, so the new one runs with the current reconnect
        // settings rather than beside the old one.
        _connectionMonitor.StopMonitoring(handler.RadioId);
        _connectionMonitor.StartMonitoring(handler, GetReconnectConfig(handler));
    }

    /// <summary>
    /// A radio in Error or whose configuration changed is rebuilt rather than reconnected.
    /// </summary>
    private bool ShouldRecreateRadio(IRadioHandler radio) => radio.ConnectionState == ConnectionState.Error || ConfigDiffers(radio);

    /// <summary>
    /// Uses the same test as ShouldRecreateRadio.
    /// </summary>
    private bool UseSerialHighPerformanceConnect(IRadioHandler radio) => ShouldRecreateRadio(radio);

    /// <summary>
    /// Recovery here means recreating the radio.
    /// </summary>
    private Task<bool> ConnectSerialHighPerformanceWithRecoveryAsync(string radioId, CancellationToken ct) => RecreateRadioAsync(radioId, ct);

    /// <summary>Recreates a radio whose configuration changed, reconnects one that is down; true when either ran.</summary>
    private async Task<bool> RestartHadlerIfNeededAsync(IRadioHandler handler, RadioConfiguration configuration, CancellationToken ct)
    {
        // Configuration changes are checked before connection state, so a connected radio with new
        // settings is still rebuilt; without a factory this step is skipped.
        if (RadioHandlerFactory is not null && ConfigDiffers(handler))
            return await RecreateRadioAsync(configuration.Id, ct);
        // A radio already connected or on its way is left alone and reported as not restarted.
        if (handler.ConnectionState is ConnectionState.Connected or ConnectionState.Connecting or ConnectionState.Reconnecting)
            return false;
        // Any other state, such as Disconnected or Error, gets a plain connect.
        await handler.ConnectAsync(ct);
        return true;
    }

    /// <summary>
    /// Read-only view over one RadioState for status reports.
    /// </summary>
    private readonly record struct StatusSnapshot(RadioState State)
    {
        public bool IsResponsive => State.ConnectionStatus != RadioConnectionStatus.NoResponse;
        public DateTime LastSeen => State.LastSeen;
        /// <summary>
        /// Only Stopped and Disconnected count as off, so NoResponse still reads as powered on.
        /// </summary>
        public bool IsPowerOn => State.ConnectionStatus is not (RadioConnectionStatus.Stopped or RadioConnectionStatus.Disconnected);
        public string ActiveVfo => State.ActiveVfo;
        /// <summary>
        /// Reads the active VFO's frequency; null when the active VFO has no entry.
        /// </summary>
        public long? VfoB_MemoryChannel => State.Vfos.GetValueOrDefault(State.ActiveVfo)?.Frequency;
        /// <summary>
        /// Mode of the active VFO, or null when the active VFO has no entry.
        /// </summary>
        public string? OperateMode => State.Vfos.GetValueOrDefault(State.ActiveVfo)?.Mode;
    }

    /// <summary>
    /// Connected splits on responsiveness: a silent connected radio reports NoResponse, as does
    /// Error; any state not listed reports Disconnected.
    /// </summary>
    private static RadioConnectionStatus ResolveConnectionState(ConnectionState state, bool isResponsive) => state switch
    {
        ConnectionState.Connected => isResponsive ? RadioConnectionStatus.Connected : RadioConnectionStatus.NoResponse,
        ConnectionState.Connecting => RadioConnectionStatus.Connecting,
        ConnectionState.Reconnecting => RadioConnectionStatus.Reconnecting,
        ConnectionState.Error => RadioConnectionStatus.NoResponse,
        _ => RadioConnectionStatus.Disconnected,
    };

    /// <summary>The radio's frequency as clients see it (offset applied).</summary>
    private long? ResolveFrequency(string radioId, string vfo, long? radioFrequency) =>
        radioFrequency is { } hz ? FrequencyOffsetBoundary.ToClientFrequency(hz, GetVfoFrequencyOffsetConfig(radioId, vfo)) : null;

    // ==================== EVENTS, NOTICES AND BROADCASTS ====================

    private void SyncFollowers(RadioStateChangedEventArgs e)
    {
        // Leader handling runs before follower handling for the same change.
        OnLeaderStateChanged(e);
        OnFollowerStateChanged(e);
    }

    /// <summary>
    /// Each state change feeds the PTT timeout check.
    /// </summary>
    private void TrackRadioActivity(RadioStateChangedEventArgs e) => HandleRadioForPttTimeout(e);

    /// <summary>Bridges read the state they need through GetProjectedState, so nothing is pushed to them.</summary>
    private static void NotifyBridgeOfStateChange(RadioStateChangedEventArgs e) { }

    /// <summary>Groups carry no log level of their own; the hub's level applies.</summary>
    private static void ApplyLogLevelConfiguration() { }

    /// <summary>
    /// Unkeying every radio is done by the group shutdown path with the given reason.
    /// </summary>
    private Task UnkeyAllRadiosAsync(string reason) => ShutdownAsync(reason);

    /// <summary>
    /// Releasing microphone PTT also goes through the shutdown path.
    /// </summary>
    private Task ReleaseMicrophonePttAsync(string reason) => ShutdownAsync(reason);

    /// <summary>
    /// Arbitration changes are announced as a master change.
    /// </summary>
    private Task BroadcastControlArbitrationAsync(CancellationToken ct) => _BroadcastMasterChangedAsync(ct);

    /// <summary>
    /// With no recipient list, the message goes to both control clients and observers.
    /// </summary>
    private Task BroadcastAsync(Message message, CancellationToken ct, IEnumerable<ConnectedClient>? clients = null) =>
        BroadcastToClientsAsync(clients ?? _clients.Values.Concat(_observerClients.Values), message, ct);

    /// <summary>
    /// Overload without a token: the send cannot be cancelled.
    /// </summary>
    private Task BroadcastAsync(Message message, IEnumerable<ConnectedClient>? clients) =>
        BroadcastAsync(message, CancellationToken.None, clients);

    private Task BroadcastEventAsync(EventMessage message, IEnumerable<ConnectedClient>? clients) => BroadcastAsync(message, clients);

    private Task BroadcastControlNoticeAsync(ControlNotice notice, IEnumerable<ConnectedClient>? clients) => BroadcastAsync(notice, clients);

    /// <summary>
    /// Sends a plain text notice to every control client and observer.
    /// </summary>
    private Task BroadcastNoticeAsync(string text) => BroadcastAsync(ControlNotice.Create(text), null);

    /// <summary>
    /// The loop is started and not awaited, so the caller returns at once while it runs.
    /// </summary>
    private void _StartInactivityMonitor(CancellationToken ct) => _ = RemoteControlProcessLoopAsync(ct);

    /// <summary>
    /// Clearing the transmit owner removes the PTT start stamp, so IsRadioReserved turns false for
    /// the radio.
    /// </summary>
    private void _ClearTransmitOwner(string radioId) => ClearPttStartTime(radioId);

    private static class GroupMessageFactory
    {
        /// <summary>
        /// Builds the notice with the "control_hint" text.
        /// </summary>
        public static ControlNotice CreateControlHint() => ControlNotice.Create("control_hint");
        /// <summary>
        /// Bare event with only its name set.
        /// </summary>
        public static EventMessage CreateEvent(string name) => new() { Event = name };
    }

    private static class GroupEvents
    {
        /// <summary>
        /// Ownership event carrying the radio id and the owner list under "owners".
        /// </summary>
        public static EventMessage OwnersChanged(string radioId, List<string> owners) => new()
        {
            Event = ControlEvents.OwnershipChanged,
            RadioId = radioId,
            Details = new Dictionary<string, object> { ["owners"] = owners },
        };
    }

    /// <summary>Runs a radio's diagnostics and reports the result to the client that asked.</summary>
    private async Task RunDiagnosticsAsync(
        IRadioHandler radio, string radioId, string requestId, string? clientId, IDisposable logLevelScope, CancellationToken ct)
    {
        // The scope is disposed when the run ends, whether it succeeds, is cancelled or fails.
        using (logLevelScope)
        {
            try
            {
                var report = await radio.RunDiagnosticsAsync(ct);
                // Without a client id the report is not sent anywhere; it goes only to the client
                // that asked, tagged with its request id.
                if (clientId is not null)
                    await SendEventToClientAsync(clientId, ControlEvents.DiagnosticsCompleted, new Dictionary<string, object>
                    {
                        ["requestId"] = requestId,
                        ["radioId"] = radioId,
                        ["report"] = report,
                    });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is swallowed silently; other failures are logged and the client
                // receives no completion event.
                _logger.LogError(ex, "Diagnostics failed for radio {RadioId} in group {GroupId}", radioId, GroupId);
            }
        }
    }

    // ==================== AUDIO ====================

    /// <summary>
    /// Radio audio reaches a control client only through the radio's <see cref="RadioAudioHub"/>:
    /// receive audio is a capture subscription whose buffers go to onAudio. Transmit audio from a
    /// control client has no lease holder here yet, so it is refused.
    /// </summary>
    private async Task<IAsyncDisposable?> CaptureSignalAudioAsync(
        string radioId, string clientId, int sampleRateHz, Func<AudioBuffer, Task> onAudio, CancellationToken ct)
    {
        // No radio or no audio hub gives null, which the caller takes as no capture.
        if (!_radios.TryGetValue(radioId, out var radio) || radio.Audio is null)
            return null;
        // Subscribes under the client id at the requested rate; the subscription may still come
        // back null.
        var subscription = (await radio.Audio.SubscribeCaptureAsync(clientId, sampleRateHz, ct)).Subscription;
        if (subscription is not null)
            _ = Task.Run(async () =>
            {
                // Buffers are pumped in the background until the buffer stream ends, so this
                // method returns the subscription without waiting.
                await foreach (var buffer in subscription.Buffers.ReadAllAsync())
                    await onAudio(buffer);
            });
        return subscription;
    }

    /// <summary>Writes a client's TX frame to the transmit lease its TX stream on the radio holds.</summary>
    private async Task<bool> SendTxAudioAsync(string radioId, string clientId, AudioBuffer buffer, CancellationToken ct)
    {
        // Returns false when this client holds no transmit lease on the radio, i.e. has no TX
        // stream open on it.
        if (_audioStreams.TransmitLeaseOf(radioId, clientId) is not { } lease)
            return false;
        // A frame is only written once the lease is found.
        await lease.WriteAsync(buffer, ct);
        return true;
    }
}
