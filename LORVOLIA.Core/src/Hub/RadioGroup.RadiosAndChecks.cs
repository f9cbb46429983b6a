/*
 * Handles the radio side of the group: a client switching signal reception on or off, adding and
 * powering on radio handlers, and a chain of request checks (permissions, transmit in progress, tx
 * interlock, command pacing). Each check returns an error response to reject a request, or null to
 * let it continue. GetParam reads request parameters that arrive either as typed objects or as
 * JsonElement values. The tx interlock state is shared by CheckTxInterlock,
 * ActiveRadioExceptOrStale and the PTT state-change handler, through _radioPttStartTimes under
 * _txInterlockLock: a start time is recorded when a keying request is admitted and cleared when
 * PTT drops. State sent to clients passes through ApplyOutputBoundary for metering and per-VFO
 * frequency offsets, and ApplyInboundFrequencyOffset maps client frequencies back.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;
using LORVOLIA.Core.Services;

namespace LORVOLIA.Core.Hub;

public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    /// <summary>
    /// Window during which a PTT start time recorded by CheckTxInterlock still counts as another
    /// radio being keyed, even if no handler reports Ptt yet. For example, an entry 2.5 s old
    /// blocks other radios, but one 3.5 s old does not.
    /// </summary>
    private const double InterlockTimeoutSeconds = 3.0;

    /// <summary>
    /// Handles a client's request to turn signal reception on or off.
    /// </summary>
    private ResponseMessage HandleRadioCommand(RequestMessage request, CommandCaller caller)
    {
        // Only a caller that resolves to a registered client can toggle reception; any other
        // caller gets NotIdentified.
        if (!TryGetClient(caller, out var client))
        {
            return ErrorResponse(request, ErrorCodes.NotIdentified, "Only a connected control client can change its signal setting");
        }

        // Only a value convertible to bool counts as Present. A missing key, a JSON null or a
        // non-boolean value all produce the validation error below.
        var powerRes = GetParam<bool>(request.Params, "power", out var powerStatus);
        if (powerRes != ParamResult.Present)
        {
            return ValidationError(request, "power", "boolean");
        }

        client.ReceiveSignal = powerStatus;
        _logger.LogInformation("Client {clientId} ({appName}) set SignalHandler={status}", 
            client.ClientId, client.AppName, powerStatus ? "ON" : "OFF");

        // If client is turning SignalHandler ON, propagate current radio states
        if (powerStatus)
        {
            // When switching on, the client is told about each controllable radio whose handler is
            // already on, so it does not have to wait for the next change. Radios that are off are
            // not announced here.
            foreach (var handler in _handlers.Values)
            {
                // Skip SignalHandler-only radios
                if (IsSignalHandlerOnly(handler.RadioId))
                    continue;

                if (IsHandlerOn(handler.RadioId))
                {
                    HandleRadioOn(client, handler.RadioId);
                }
            }
        }
        else
        {
            // Clear any pending signal state
            client.ClearPendingSignal();
        }

        // Built whatever the new setting is. Ids are unique because AddRadio keys _handlers by
        // RadioId, so ToDictionary meets no duplicate key.
        var powerByRadio = _handlers.Values
            .Where(h => !IsSignalHandlerOnly(h.RadioId))
            .ToDictionary(h => h.RadioId, h => IsHandlerOn(h.RadioId));

        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new { SignalHandler = powerStatus, PowerByRadio = powerByRadio }
        };
    }

    /// <summary>
    /// Empty ids, SignalHandler-only radios and unknown ids all return false with handler null, so
    /// callers treat them alike as not found.
    /// </summary>
    private bool TryGetHandler(string radioId, out IRadioHandler? handler)
    {
        handler = null;
        if (string.IsNullOrEmpty(radioId))
        {
            return false;
        }
        // SignalHandler-only radios are not controllable via the protocol
        if (IsSignalHandlerOnly(radioId))
        {
            return false;
        }
        return _handlers.TryGetValue(radioId, out handler);
    }

    /// <summary>
    /// The missing id appears only in the message; the response's RadioId field is left unset,
    /// unlike in ValidationError.
    /// </summary>
    private static ResponseMessage RadioNotFoundResponse(RequestMessage request)
    {
        return new ResponseMessage
        {
            Id = request.Id,
            Success = false,
            Error = new ErrorInfo
            {
                Code = ErrorCodes.NotFound,
                Message = "Radio not found: " + request.RadioId
            }
        };
    }

    /// <summary>
    /// On success, Data goes into Result and Error stays null. On failure, Result is null and a
    /// missing code or message falls back to CommandFailed and "Command failed".
    /// </summary>
    private static ResponseMessage FromCommandResult(string requestId, string radioId, CommandResult result)
    {
        var response = new ResponseMessage
        {
            Id = requestId,
            Success = result.Success,
            RadioId = radioId,
            Result = result.Success ? result.Data : null,
            Error = result.Success
                ? null
                : new ErrorInfo
                {
                    Code = result.ErrorCode ?? ErrorCodes.CommandFailed,
                    Message = result.ErrorMessage ?? "Command failed"
                }
        };
        return response;
    }

    /// <summary>
    /// Gives one of three outcomes. Missing covers a null dictionary, an absent key, a null value
    /// or a JSON null. Present means a usable value. Invalid means conversion threw or produced
    /// null. An already typed value is accepted first, as it is. For example, JsonElement 5 with
    /// T=int gives 5 and Present, while JsonElement "abc" with T=int makes GetInt32 throw and gives
    /// Invalid.
    /// </summary>
    private static ParamResult GetParam<T>(Dictionary<string, object>? parameters, string name, out T value)
    {
        value = default!;
        if (parameters == null || !parameters.TryGetValue(name, out var raw) || raw == null)
        {
            return ParamResult.Missing;
        }

        if (raw is JsonElement { ValueKind: JsonValueKind.Null })
        {
            return ParamResult.Missing;
        }

        if (raw is T typed)
        {
            value = typed;
            return ParamResult.Present;
        }

        // Unwraps nullable targets, so T=int? uses the int getter and conversion.
        var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            if (raw is JsonElement element)
            {
                // Typed getters throw when the JSON kind does not match. For T=bool, the JSON
                // string "true" therefore ends as Invalid rather than true. Other target types are
                // converted from the element's text.
                object? converted = targetType == typeof(long) ? element.GetInt64()
                    : targetType == typeof(int) ? element.GetInt32()
                    : targetType == typeof(bool) ? element.GetBoolean()
                    : targetType == typeof(string) ? element.GetString()
                    : Convert.ChangeType(element.ToString(), targetType);
                // A null result can only come from the string getter or the text conversion; it is
                // reported as Invalid rather than stored.
                if (converted == null)
                {
                    return ParamResult.Invalid;
                }

                value = (T)converted;
                return ParamResult.Present;
            }

            // Non-JSON values are converted directly. For example, a long 5 with T=int becomes 5.
            // A value that cannot be converted, or is out of range, throws and is caught as
            // Invalid.
            value = (T)Convert.ChangeType(raw, targetType);
            return ParamResult.Present;
        }
        catch
        {
            return ParamResult.Invalid;
        }
    }

    /// <summary>
    /// Missing and Invalid both return defaultValue, so a malformed parameter is silently replaced
    /// rather than reported.
    /// </summary>
    private static T GetParamOrDefault<T>(Dictionary<string, object>? parameters, string name, T defaultValue)
    {
        if (GetParam<T>(parameters, name, out var value) != ParamResult.Present)
        {
            return defaultValue;
        }
        return value;
    }

    /// <summary>
    /// For example, paramName "power" and expectedType "boolean" give "Invalid or missing parameter
    /// 'power': expected boolean".
    /// </summary>
    private static ResponseMessage ValidationError(RequestMessage request, string paramName, string expectedType)
    {
        return new ResponseMessage
        {
            Id = request.Id,
            Success = false,
            RadioId = request.RadioId,
            Error = new ErrorInfo
            {
                Code = ErrorCodes.InvalidParam,
                Message = $"Invalid or missing parameter '{paramName}': expected {expectedType}"
            }
        };
    }

    /// <summary>
    /// Radios lists every handler, including SignalHandler-only ones. GetRadioStates leaves those
    /// out.
    /// </summary>
    public Contracts.Protocol.Management.GroupStatus GetStatus()
    {
        return new Contracts.Protocol.Management.GroupStatus
        {
            GroupId = GroupId,
            GroupName = GroupName,
            IsRunning = _isRunning,
            Port = Port,
            ConnectedClients = _clients.Count,
            MasterClientId = _masterClientId,
            Clients = _clients.Values.Select(c => c.ToClientInfo()).ToList(),
            Radios = _handlers.Values.Select(GetRadioStatus).ToList()
        };
    }

    /// <summary>
    /// Maps a handler's connection state to the status to report. Connected keeps a current
    /// Connecting status, Error becomes NoResponse, and any other unlisted state keeps the current
    /// status unchanged.
    /// </summary>
    private static RadioConnectionStatus ApplyManualDisconnect(ConnectionState state, RadioConnectionStatus currentStatus)
    {
        return state switch
        {
            ConnectionState.Connected => (currentStatus == RadioConnectionStatus.Connecting)
                ? RadioConnectionStatus.Connecting
                : RadioConnectionStatus.Connected,
            ConnectionState.Connecting => RadioConnectionStatus.Connecting,
            ConnectionState.Reconnecting => RadioConnectionStatus.Reconnecting,
            ConnectionState.Error => RadioConnectionStatus.NoResponse,
            _ => currentStatus
        };
    }

    /// <summary>
    /// A second handler with an id already present is ignored: the existing handler stays and no
    /// events are wired for the newcomer.
    /// </summary>
    public void AddRadio(IRadioHandler handler)
    {
        if (!_handlers.TryAdd(handler.RadioId, handler))
        {
            return;
        }
        
        // Events are subscribed before health monitoring starts, so state and connection changes
        // it triggers reach the group.
        handler.StateChanged += OnRadioStateChanged;
        handler.ConnectionStateChanged += OnRadioConnectionStateChanged;
        handler.SetSignalReading(GetSignalReading(handler.RadioId));
        _healthMonitor.StartMonitoring(handler, this.GetReconnectConfig(handler));
        // A handler that arrives connected sent its connect and first state before the group
        // listened: its follow link takes that state as the reverse baseline and is re-asserted.
        if (handler.ConnectionState == ConnectionState.Connected && _followReconcilers.TryGetValue(handler.RadioId, out var follower))
        {
            follower.NotifyFollowerChanged(handler.CurrentState);
            NotifyFollowerConnected(follower);
        }
        _logger.LogInformation("Radio {radioId} added to group {groupId}", handler.RadioId, GroupId);
        
        // The event name is the lowercased id plus "Power"; for example, radio "R1" gives
        // "r1Power".
        var power = $"{handler.RadioId.ToLower()}Power";
        BroadcastEventAsync(EventMessage.RadioState(power), null);
    }

    /// <summary>
    /// Reconnect is enabled only when both the group's AutoReconnect and the radio's own setting
    /// are on; a radio without its own section uses a default ReconnectConfiguration. The interval
    /// always comes from the group, at least 1 s, in milliseconds: 0 becomes 1000 and 5 becomes
    /// 5000. MaxAttempts stays per radio.
    /// </summary>
    private ReconnectConfiguration GetReconnectConfig(IRadioHandler handler)
    {
        var base_ = handler.Configuration.Reconnect ?? new ReconnectConfiguration();

        var groupInterval = Math.Max(1, _config.ReconnectIntervalSeconds);
        return new ReconnectConfiguration
        {
            Enabled     = _config.AutoReconnect && base_.Enabled,
            Interval    = groupInterval * 1000,  // GroupConfiguration is in seconds → convert to ms
            MaxAttempts = base_.MaxAttempts
        };
    }

    /// <summary>
    /// Failures, including exceptions, come back as (false, message) rather than being thrown.
    /// Unlike StartExistingRadioAsync, this does not check whether the radio is enabled or
    /// SignalHandler-only.
    /// </summary>
    public async Task<(bool success, string error)> PowerOnRadioAsync(string radioId, CancellationToken ct = default)
    {
        if (!_handlers.TryGetValue(radioId, out var handler))
        {
            _logger.LogWarning("Cannot power on radio {radioId} - radio not found in group {groupId}", radioId, GroupId);
            return (false, "Radio not found");
        }

        try
        {
            // Apply current config so reconnect settings are fresh for this session
            var radioConfig = GetRadioConfig(handler.RadioId);
            // Reconnect settings are reapplied only when the group has a config entry for this
            // radio.
            if (radioConfig != null)
                ApplyReconnectConfiguration(handler);

            // A radio whose link is up may be switched off: it gets its power-on command first.
            if (handler.ConnectionState == ConnectionState.Connected)
                await _TryPowerOnRadioAsync(radioId, ct);

            // ConnectAsync runs in both cases, including after a power-on command to an already
            // connected radio.
            var connected = await handler.ConnectAsync(ct);
            if (!connected)
            {
                var msg = $"radio {radioId} failed to connect";
                _logger.LogError(msg);
                return (false, msg);
            }

            // After connecting, a full snapshot goes to clients rather than only later changes.
            await BroadcastStateAsync();
            _logger.LogInformation("Radio {radioId} powered on successfully", radioId);
            return (true, "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error powering on radio {radioId}", radioId);
            return (false, ex.Message);
        }
    }

    public bool ContainsRadio(string radioId) => _handlers.ContainsKey(radioId);

    public bool IsRadioConnected(string radioId)
    {
        return _handlers.TryGetValue(radioId, out var handler) &&
               handler.ConnectionState == ConnectionState.Connected;
    }

    /// <summary>
    /// Returns false for SignalHandler-only radios, radios missing or disabled in the group config,
    /// and ids with no handler. Otherwise it returns true, even when no restart was needed; the
    /// power event is broadcast only after a restart.
    /// </summary>
    public async Task<bool> StartExistingRadioAsync(string radioId, CancellationToken ct = default)
    {
        if (IsSignalHandlerOnly(radioId))
            return false;

        var groupConfig = _config.Radios.FirstOrDefault(r => r.Id == radioId);
        if (groupConfig == null || !groupConfig.Enabled)
            return false;

        if (!_handlers.TryGetValue(radioId, out var existingHandler))
        {
            _logger.LogError("StartExistingRadio: handler for {radioId} not found in group {groupId}",
                radioId, GroupId);
            return false;
        }
        _logger.LogInformation("StartExistingRadio: starting {radioId} on group {groupId}",
            radioId, GroupId);
        if (await RestartHadlerIfNeededAsync(existingHandler, existingHandler.Configuration, ct))
        {
            _ = BroadcastEventAsync(EventMessage.RadioState($"{radioId.ToLower()}Power"), null);
        }
        return true;
    }

    /// <summary>
    /// Compares the group's entry and the handler's configuration by their serialized JSON text. A
    /// radio with no group entry is reported as not differing.
    /// </summary>
    private bool ConfigDiffers(IRadioHandler handler)
    {
        var configFromGroup = _config.Radios.FirstOrDefault(r => r.Id == handler.RadioId);
        if (configFromGroup == null)
            return false;

        var configJsonFromGroup = System.Text.Json.JsonSerializer.Serialize(configFromGroup);
        var configJsonFromHandler = System.Text.Json.JsonSerializer.Serialize(handler.Configuration);

        return configJsonFromGroup != configJsonFromHandler;
    }

    /// <summary>
    /// Unknown ids return false without any restart.
    /// </summary>
    private async Task<bool> RestartHadlerIfNeededAsync(string radioId, CancellationToken ct)
    { 
        if (!_handlers.TryGetValue(radioId, out var handler))
        {
            return false;
        }

        return await RestartHadlerIfNeededAsync(handler, handler.Configuration, ct);
    }

    /// <summary>
    /// Actions whose authorization depends on parameters get null here, so this check never blocks
    /// them. A missing RadioId is looked up as an empty string for the owner.
    /// </summary>
    private ResponseMessage? ValidateCommandPermissions(RequestMessage request, CommandCaller caller)
    {
        if (CommandAuthorization.AuthorizationDependsOnParameters(request.Action))
        {
            return null;
        }

        var owner = _claims.GetOwner(request.RadioId ?? string.Empty);
        var result = CommandAuthorization.Evaluate(
            request.Action,
            caller,
            _masterClientId,
            request.RadioId,
            owner);

        if (result.IsAllowed)
        {
            return null;
        }

        return new ResponseMessage
        {
            Id = request.Id,
            Success = false,
            Error = new ErrorInfo { Code = result.ErrorCode, Message = result.ErrorMessage }
        };
    }

    /// <summary>
    /// SetSignalHandler is refused while any radio reports Ptt, naming the first keyed radio found.
    /// Other actions on a known radio are refused while that radio reports Ptt, unless they are
    /// queries. Unknown or empty radio ids pass.
    /// </summary>
    private ResponseMessage? ValidateSpecificCommandPermissions(RequestMessage request)
    {
        if (request.Action == Actions.SetSignalHandler)
        {
            if (TryGetKeyedRadio(out var keyedRadioId))
            {
                _logger.LogWarning(
                    "Command from client {clientId} rejected: radio {radioId} is transmitting",
                    request.ClientId, keyedRadioId);
                return new ResponseMessage
                {
                    Id = request.Id,
                    Success = false,
                    Error = new ErrorInfo
                    {
                        Code = ErrorCodes.TxInProgress,
                        Message = "Radio " + keyedRadioId + " is transmitting; try again after it unkeys"
                    }
                };
            }
            return null;
        }

        if (!string.IsNullOrEmpty(request.RadioId) && _handlers.TryGetValue(request.RadioId, out var handler))
        {
            if (handler.ReadState(s => s.Ptt) && !IsQueryAction(request))
            {
                _logger.LogWarning(
                    "Command {action} rejected on SignalHandler-only radio {radioId} from client {clientId}",
                    request.Action, request.ClientId, request.RadioId);
                return new ResponseMessage
                {
                    Id = request.Id,
                    Success = false,
                    RadioId = request.RadioId,
                    Error = new ErrorInfo
                    {
                        Code = ErrorCodes.TxInProgress,
                        Message = $"Radio {request.RadioId} is a SignalHandler-only radio and cannot be controlled",
                        Details = new Dictionary<string, object>
                        {
                            ["reason"] = "signal_handler_only",
                            ["radioId"] = request.RadioId!
                        }
                    }
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Does nothing when the interlock is off, the request names no radio, or the action does not
    /// trigger PTT. Otherwise the check and the recording of the start time happen under one lock.
    /// This means two keying requests for different radios arriving together cannot both pass: the
    /// second sees the first's fresh start time.
    /// </summary>
    private ResponseMessage? CheckTxInterlock(RequestMessage request, out string? blockedRadioId)
    {
        blockedRadioId = null;

        if (!_config.TxInterlock || string.IsNullOrEmpty(request.RadioId) || !IsPttTriggeringCommand(request))
            return null;

        string? activeRadioId;
        bool stale;
        lock (_txInterlockLock)
        {
            if (!ActiveRadioExceptOrStale(request.RadioId, out activeRadioId, out stale))
            {
                _radioPttStartTimes[request.RadioId] = DateTime.UtcNow;
                // Set only when the request is admitted; it stays null on rejection and on the
                // early return above.
                blockedRadioId = request.RadioId;
                return null;
            }
        }

        // Logging and building the response happen outside the lock.
        _logger.LogWarning("Tx interlock rejected {action} for {radioId}/{clientId}: radio {activeRadioId} PTT is active{staleLabel}",
            request.Action, request.RadioId, request.ClientId, activeRadioId, stale ? " (stale)" : "");

        var blockedRadio = request.RadioId;
        var response = new ResponseMessage
        {
            Id = request.Id,
            Success = false,
            RadioId = request.RadioId,
            Error = new ErrorInfo
            {
                Code = ErrorCodes.TxInProgress,
                Message = $"Tx interlock: radio {blockedRadio} cannot transmit while radio {activeRadioId} is keyed" +
                          (stale
                              ? " (WARNING: the radio's firmware may still be physically keying — HD 1990 does not auto-unkey on timed tx watchdog, so audio will leak.)"
                              : "") +
                          ".",
                Details = new Dictionary<string, object>
                {
                    ["reason"] = "tx_interlock",
                    ["radioId"] = activeRadioId!
                }
            }
        };
        return response;
    }

    /// <summary>
    /// Checks in two tiers. First, a live Ptt on another handler gives stale false. Failing that,
    /// another radio's start time no older than InterlockTimeoutSeconds, for a radio still in the
    /// group, gives stale true. For example, if radio B was admitted 1.2 s ago but its state has
    /// not shown Ptt yet, a request for A is blocked with stale true.
    /// </summary>
    private bool ActiveRadioExceptOrStale(string radioId, out string? activeRadioId, out bool stale)
    {
        if (ActiveRadioExcept(radioId, out activeRadioId))
        {
            stale = false;
            return true;
        }

        // No live PTT reported. Look for another radio keyed through the interlock
        // whose startedAt entry has not yet expired.
        var now = DateTime.UtcNow;
        foreach (var kvp in _radioPttStartTimes)
        {
            // The requesting radio's own entry never blocks it; ids are compared
            // case-insensitively.
            if (string.Equals(kvp.Key, radioId, StringComparison.OrdinalIgnoreCase)) continue;
            var age = (now - kvp.Value).TotalSeconds;
            if (age <= InterlockTimeoutSeconds && _handlers.ContainsKey(kvp.Key))
            {
                activeRadioId = kvp.Key;
                stale = true;
                return true;
            }
        }
        activeRadioId = null;
        stale = false;
        return false;
    }

    /// <summary>
    /// Removing an absent entry is a no-op.
    /// </summary>
    private void ClearPttStartTime(string radioId)
    {
        _radioPttStartTimes.TryRemove(radioId, out _);
    }

    /// <summary>
    /// Runs on each state change. A PTT falling edge clears the start time. Updates where PTT stays
    /// on, not only the rising edge, pass on to the checks below. When another radio is keyed, the
    /// radio with a start-time entry counts as blocking and the other radio of the pair is unkeyed.
    /// For example, if A just keyed and has an entry while B is keyed live, B is unkeyed. If only B
    /// has an entry, A is unkeyed. If neither has one, it only logs.
    /// </summary>
    private void HandleRadioForPttTimeout(RadioStateChangedEventArgs args)
    {
        try
        {
            var oldPtt = args.OldState.Ptt;
            var newPtt = args.NewState.Ptt;

            // PTT off → clear timer
            if (oldPtt && !newPtt)
            {
                ClearPttStartTime(args.RadioId);
                return;
            }

            // Only check interlock when PTT turns ON
            if (!newPtt)
                return;

            // Interlock not enabled
            if (!_config.TxInterlock)
                return;

            // Find any other radio that is currently transmitting.
            if (!ActiveRadioExcept(args.RadioId, out var activeRadioId))
                return;

            // Find which radio had the stale timer (the one blocking us)
            var currentRadioHasTimer = _radioPttStartTimes.ContainsKey(args.RadioId);
            var blockingRadioId = currentRadioHasTimer ? args.RadioId : (_radioPttStartTimes.ContainsKey(activeRadioId!) ? activeRadioId : null);

            if (blockingRadioId == null)
            {
                _logger.LogWarning("RadioGroup {groupId}: PTT detected on {radioId} but no blocking radio found (active radio {activeRadioId}) - NOT sending Unkey",
                    GroupId, args.RadioId, activeRadioId);
                return;
            }

            // Determine which radio needs Unkey:
            // - If blockingRadioId is the one with stale timer, unkey it
            // - Otherwise unkey the new one
            var radioNeedingUnkey = string.Equals(blockingRadioId, args.RadioId, StringComparison.OrdinalIgnoreCase)
                ? activeRadioId!
                : args.RadioId;

            _logger.LogWarning("PTT detected on {radioId} while {activeRadioId} is keyed in RadioGroup {groupId}: {blockingRadioId} has stale/maxTime timer - unkeying {radioNeedingUnkey}",
                args.RadioId, activeRadioId, GroupId, blockingRadioId, radioNeedingUnkey);

            // Unkey the radio that needs it
            _ = UnkeyRadioAsync(blockingRadioId, radioNeedingUnkey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling PTT timeout for radio {radioId}", args.RadioId);
        }
    }

    private async Task UnkeyRadioAsync(string blockingRadioId, string radioId)
    {
        try
        {
            if (!_handlers.TryGetValue(radioId, out var handler))
            {
                _logger.LogWarning("RadioGroup {groupId}: Cannot unkey radio {radioId} - handler not found",
                    GroupId, radioId);
                return;
            }

            // CancellationToken.None is passed, so the unkey cannot be cancelled by any caller
            // token.
            await handler.SetPttAsync(false, CancellationToken.None);
            _logger.LogWarning("RadioGroup {groupId}: Unkeyed radio {radioId} due to tx interlock PTT timeout",
                GroupId, radioId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RadioGroup {groupId}: Failed to unkey radio {radioId}",
                GroupId, radioId);
        }
    }

    /// <summary>
    /// Returns the first keyed radio in enumeration order other than radioId, compared
    /// case-insensitively.
    /// </summary>
    private bool ActiveRadioExcept(string radioId, out string? activeRadioId)
    {
        foreach (var handler in _handlers.Values)
        {
            if (handler.ReadState(s => s.Ptt) &&
                !string.Equals(handler.RadioId, radioId, StringComparison.OrdinalIgnoreCase))
            {
                activeRadioId = handler.RadioId;
                return true;
            }
        }

        activeRadioId = null;
        return false;
    }

    /// <summary>
    /// Only SetSignalHandler from clients other than the master is paced. A client with no recorded
    /// time passes. Example: interval 500 ms, last command 379.6 ms ago gives a wait of 120.4 ms
    /// and RetryAfterMs 121.
    /// </summary>
    private ResponseMessage? ValidateCommandTiming(RequestMessage request)
    {
        if (request.Action != Actions.SetSignalHandler || request.ClientId == _masterClientId)
        {
            return null;
        }

        double elapsedMs;
        // This method only reads _lastCommandTimes; it does not record the current command time.
        lock (_commandTimingLock)
        {
            if (_lastCommandTimes.TryGetValue(request.ClientId, out var lastTime))
            {
                elapsedMs = (DateTime.UtcNow - lastTime).TotalMilliseconds;
                if (elapsedMs < _minimumCommandIntervalMs)
                {
                    var waitMs = _minimumCommandIntervalMs - elapsedMs;
                    _logger.LogWarning("Command timing violation: client {clientId} sent commands too quickly. Wait {waitMs:F1}ms", request.ClientId, waitMs);

                    return new ResponseMessage
                    {
                        Id = request.Id,
                        Success = false,
                        Error = new ErrorInfo
                        {
                            Code = ErrorCodes.OwnershipCooldown,
                            Message = $"Minimum command interval not met. Wait {waitMs:F1}ms before next command",
                            RetryAfterMs = (int)Math.Ceiling(waitMs)
                        }
                    };
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Unlike ActiveRadioExcept, no radio is excluded; the first keyed handler found is returned.
    /// </summary>
    private bool TryGetKeyedRadio(out string? radioId)
    {
        foreach (var handler in _handlers.Values)
        {
            if (handler.ReadState(s => s.Ptt))
            {
                radioId = handler.RadioId;
                return true;
            }
        }

        radioId = null;
        return false;
    }

    public Task EmergencyUnkeyAsync(string reason)
    {
        return UnkeyAllRadiosAsync(reason);
    }

    /// <summary>
    /// Leaves out SignalHandler-only radios. Each state passes through ApplyOutputBoundary, which
    /// edits the result of Clone rather than CurrentState itself.
    /// </summary>
    public IReadOnlyList<RadioState> GetRadioStates()
    {
        return _handlers.Values
            .Where(h => !IsSignalHandlerOnly(h.RadioId))
            .Select(h => ApplyOutputBoundary(h.CurrentState))
            .ToList();
    }

    /// <summary>
    /// Returns the bridge profile name only for claimed radios. An unresolved name or any exception
    /// is logged and gives null, so state output never fails here.
    /// </summary>
    private string? GetBridgeControlledBy(string radioId)
    {
        try
        {
            if (!_claims.IsClaimed(radioId))
                return null;

            var profileName = _groupBridge?.ProfileName;
            if (string.IsNullOrEmpty(profileName))
            {
                _logger.LogWarning("Radio {radioId} in group {groupId} is claimed but group bridge profile name not resolved",
                    radioId, GroupId);
                return null;
            }

            return profileName;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error computing BridgeControlledBy for radio {radioId} in group {groupId}",
                radioId, GroupId);
            return null;
        }
    }

    /// <summary>
    /// For a radio whose handler is off, SMeter is zeroed, the other signal readings are nulled and
    /// ReducedBandwidth is set. Clients therefore see no stale metering.
    /// </summary>
    private RadioState ApplyOutputBoundary(RadioState source)
    {
        var state = source.Clone();
        state.BridgeControlledBy = GetBridgeControlledBy(state.RadioId);

        if (!IsHandlerOn(state.RadioId))
        {
            state.Metering.SMeter = 0;
            state.Metering.SignalDbm = null;
            state.Metering.SMeterMeter = null;
            state.Metering.SMeterSub = null;
            state.Metering.SMeterMeterSub = null;
            state.Metering.SignalDbmSub = null;
            state.Metering.ReducedBandwidth = true;
        }

        foreach (var vfo in state.Vfos.Values)
        {
            // The offset is null unless offsets are enabled for the radio and this VFO has an
            // entry. The VFO gets its own clone of the offset config, and ApplyOutbound adjusts
            // its frequencies for client output.
            var offset = GetVfoFrequencyOffsetConfig(state.RadioId, vfo.Vfo);
            vfo.FrequencyOffset = offset?.Clone();
            FrequencyOffsetBoundary.ApplyOutbound(vfo, offset, null);
        }

        return state;
    }

    /// <summary>
    /// The inbound counterpart of ApplyOutbound: a frequency sent by a client is mapped to the
    /// server frequency using the same per-VFO offset lookup.
    /// </summary>
    private long ApplyInboundFrequencyOffset(string radioId, string vfo, long frequencyHz)
    {
        var offset = GetVfoFrequencyOffsetConfig(radioId, vfo);
        return FrequencyOffsetBoundary.ToServerFrequency(frequencyHz, offset);
    }

    /// <summary>
    /// Blank ids and radios with no group entry give null; the id match uses ordinal equality.
    /// </summary>
    private FrequencyOffsetConfiguration? GetRadioFrequencyOffsetConfig(string radioId)
    {
        if (string.IsNullOrWhiteSpace(radioId))
        {
            return null;
        }

        return _config.Radios.FirstOrDefault(r => r.Id == radioId)?.FrequencyOffset;
    }

    /// <summary>
    /// Returns null unless the radio has an offset config, it is enabled, the VFO name is not blank
    /// and Vfos holds that name.
    /// </summary>
    private VfoFrequencyOffsetConfiguration? GetVfoFrequencyOffsetConfig(string radioId, string? vfo)
    {
        var offsetConfig = GetRadioFrequencyOffsetConfig(radioId);
        if (offsetConfig == null ||
            !offsetConfig.Enabled ||
            string.IsNullOrWhiteSpace(vfo))
        {
            return null;
        }

        return offsetConfig.Vfos.TryGetValue(vfo, out var vfoConfig)
            ? vfoConfig
            : null;
    }

    /// <summary>
    /// A blank request uses ActiveVfo; otherwise the trimmed name is used. The casing is taken from
    /// AvailableVfos when a case-insensitive match exists. For example, " vfoa " with "VFOA"
    /// available gives "VFOA". With no match, the requested name is returned as it is.
    /// </summary>
    private static string ResolveOffsetVfo(RadioState state, string? requestedVfo)
    {
        var requested = string.IsNullOrWhiteSpace(requestedVfo)
            ? state.ActiveVfo
            : requestedVfo.Trim();

        return state.AvailableVfos
                   .FirstOrDefault(v => string.Equals(v, requested, StringComparison.OrdinalIgnoreCase)) ??
               requested;
    }
}
