/*
 * Pushes group state to WebSocket clients and handles several group-level operations:
 * force-stopping transmitting radios on shutdown, releasing an exclusive-control hold, setting
 * PTT, and manually reconnecting radios. FlushStateToClientAsync builds a full snapshot for one
 * client while holding that client's send lock. BroadcastStateAsync hands off to
 * BroadcastStateCoreAsync and only logs failures. ReconnectDisconnectedRadiosAsync ends with one
 * broadcast so clients see the new connection states. The command handlers turn missing or
 * malformed parameters into error responses, except SetPtt, which falls back to turning PTT off.
 */
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    /// <summary>
    /// Sends one full state snapshot to a single client. Cancellation ends it silently, and any
    /// other failure is logged as a warning and not rethrown, so one bad client cannot break a
    /// caller that loops over clients.
    /// </summary>
    private async Task FlushStateToClientAsync(ConnectedClient client, StateChangeSet changes, CancellationToken cancellationToken)
    {
        try
        {
            // Closed sockets are skipped before waiting on the lock, so no time is spent queueing
            // behind other sends for a dead client.
            if (client.WebSocket.State != System.Net.WebSockets.WebSocketState.Open)
            {
                return;
            }

            await client.SendLock.WaitAsync(cancellationToken);
            try
            {
                // Checked again because the socket can close while this call waits for the lock.
                if (client.WebSocket.State != System.Net.WebSockets.WebSocketState.Open)
                {
                    return;
                }

                // The pending signal is cleared before the snapshot is taken, so a change raised
                // after this point sets the signal again and triggers another flush instead of
                // being lost.
                client.ClearPendingSignal();
                // Radio states are materialized once so the same list feeds both Changes and
                // Radios, keeping the two parts of the message consistent.
                var radios = GetRadioStates().ToList();
                var stateMessage = new StateUpdateMessage
                {
                    MasterId = MasterId,
                    Seq = client.NextStateSeq(),
                    Full = true,
                    GroupChanges = changes.GroupChanges is null
                        ? new List<string>()
                        : new List<string>(changes.GroupChanges),
                    Changes = BuildProtocolChanges(changes, radios),
                    Radios = radios
                };

                var data = SerializeForClient(client, stateMessage);
                // A null payload means nothing is sent; the finally block still releases the lock.
                if (data is null)
                {
                    return;
                }

                await SendBytesAsync(client, data, cancellationToken);
            }
            finally
            {
                client.SendLock.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, NLogMessages.ClientStateFlushFailed, client.ClientId);
        }
    }

    /// <summary>
    /// Always passes CancellationToken.None. Any exception is logged at error level with the group
    /// id and never reaches the caller.
    /// </summary>
    public async Task BroadcastStateAsync(StateChangeSet changes = default, IReadOnlyCollection<ConnectedClient>? clients = null)
    {
        try
        {
            await BroadcastStateCoreAsync(changes, CancellationToken.None, clients);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, NLogMessages.StateBroadcastFailed, GroupId);
        }
    }

    /// <summary>
    /// Only radios whose state reports PTT on are stopped. Each radio has its own try block, so one
    /// failed stop does not prevent the rest, and CancellationToken.None keeps a stop from being
    /// abandoned.
    /// </summary>
    public async Task ShutdownAsync(string reason)
    {
        foreach (var radio in RadioHandlers.Values)
        {
            try
            {
                if (!radio.ReadState<bool>(state => state.Ptt))
                {
                    continue;
                }

                _logger.LogWarning(NLogMessages.SystemShutdownForcedStop, radio.RadioId, GroupId, reason);
                radio.RadioLog(EventName.SystemDownStopTransmission, CatMessages.SystemShutdownStoppingTransmission + reason);

                await radio.ForceStopTransmissionAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, NLogMessages.TransmissionStopFailedRadio, radio.RadioId, GroupId);
            }
        }
    }

    private async Task<ResponseMessage> HandleReleaseBusyAsync(CommandCaller caller, RequestMessage request)
    {
        // Only WebSocket callers have an id here; every other caller kind gets null and is refused
        // as Forbidden.
        var callerClientId = caller.Kind == CommandCallerKind.WebSocketClient ? caller.CallerId : null;
        if (string.IsNullOrWhiteSpace(callerClientId))
        {
            return ErrorResponse(request, GroupProtocol.ErrorCodes.Forbidden, CatMessages.ReleaseBusyRequiresClient);
        }

        // The id is read as a long so out-of-range values can be rejected before the uint cast.
        // For example, 4294967295 passes, while 4294967296 or -1 is rejected as invalid params.
        var busyIdExtractErr = TryGetRequiredParam<long>(request.Params, GroupProtocol.ReleaseBusyParams.BusyIdKey, out var busyIdRaw);
        // A missing key gets its own message; a key present with the wrong type falls through to
        // the range check below.
        if (busyIdExtractErr == ExtractParamError.MissingKey)
        {
            return ErrorResponse(request, GroupProtocol.ErrorCodes.InvalidParams, CatMessages.ReleaseBusyMissingBusyId);
        }

        if (busyIdExtractErr != ExtractParamError.None || busyIdRaw < 0 || busyIdRaw > uint.MaxValue)
        {
            return InvalidParams(request, GroupProtocol.ReleaseBusyParams.BusyIdKey, CatMessages.ReleaseBusyInvalidBusyIdType);
        }

        // A null result means the hold was released; a non-null result carries the error code and
        // message to return.
        var grant = await _exclusiveControl.StopAsync(callerClientId, (uint)busyIdRaw);
        if (grant is { } denied)
        {
            return ErrorResponse(request, denied.ErrorCode, denied.ErrorMessage);
        }

        return new ResponseMessage
        {
            Id = request.Id,
            Success = true
        };
    }

    private async Task<ResponseMessage> HandleSetPttAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        if (!TryGetRadio(request.RadioId, out var radio))
        {
            return RadioNotFoundResponse(request);
        }

        // A malformed or missing isOn is not rejected. It is logged and treated as false, so a bad
        // request turns transmission off rather than leaving it in its current state.
        var isOnExtractErr = TryGetRequiredParam<bool>(request.Params, GroupProtocol.SetPttParams.IsOnKey, out var isOn);
        var invalidPayload = isOnExtractErr != ExtractParamError.None;

        if (invalidPayload)
        {
            _logger.LogWarning(NLogMessages.PttInvalidPayload, request.ClientId, request.RadioId);
            isOn = false;
        }

        var result = await radio.SetPttAsync(isOn, cancellationToken);
        if (invalidPayload)
        {
            var response = ToRadioCommandResponse(request.Id, request.RadioId, result);
            // The status is overridden only on the invalid-payload path; valid requests keep
            // whatever status ToRadioCommandResponse produced.
            response.Status = GroupProtocol.ResponseStatuses.Tx;
            return response;
        }

        return ToRadioCommandResponse(request.Id, request.RadioId, result);
    }

    public async Task<ReconnectDisconnectedRadiosResult> ReconnectDisconnectedRadiosAsync(CancellationToken cancellationToken)
    {
        var results = new List<ReconnectRadioResult>();
        var attempted = 0;
        var reconnected = 0;
        var stillDisconnected = 0;
        var skipped = 0;

        // Radios are ordered by id, case-insensitively, so the result list has a stable order.
        foreach (var radio in RadioHandlers.Values.OrderBy(r => r.RadioId.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            var previousState = radio.ConnectionState;
            // Only Disconnected or Error radios are attempted. Skipped radios report the same
            // before and after state, with the connected flag true only for Connected.
            var shouldReconnect = previousState is ConnectionState.Disconnected or ConnectionState.Error;

            if (!shouldReconnect)
            {
                skipped++;
                results.Add(new ReconnectRadioResult(
                    radio.RadioId,
                    false,
                    previousState.ToString().ToLowerInvariant(),
                    previousState.ToString().ToLowerInvariant(),
                    previousState == ConnectionState.Connected,
                    CatMessages.ManualReconnectSkippedMessage));
                continue;
            }

            attempted++;

            try
            {
                _logger.LogInformation(NLogMessages.ManualReconnectStarted, radio.RadioId, GroupId);

                // The high-performance serial path with recovery is used only when a handler
                // factory exists and the radio qualifies; otherwise the handler connects itself.
                var connected = RadioHandlerFactory is not null && UseSerialHighPerformanceConnect(radio)
                    ? await ConnectSerialHighPerformanceWithRecoveryAsync(radio.RadioId, cancellationToken)
                    : await radio.ConnectAsync(cancellationToken);

                // The state is read from the handler currently registered under this id rather
                // than from the loop variable. A missing entry is reported as Disconnected.
                var newState = RadioHandlers.TryGetValue(radio.RadioId, out var updatedRadio)
                    ? updatedRadio.ConnectionState
                    : ConnectionState.Disconnected;

                // A radio counts as reconnected if the connect call returned true or the
                // registered state is Connected, so attempted always equals reconnected plus
                // stillDisconnected.
                if (connected || newState == ConnectionState.Connected)
                {
                    reconnected++;
                }
                else
                {
                    stillDisconnected++;
                }

                results.Add(new ReconnectRadioResult(
                    radio.RadioId,
                    true,
                    previousState.ToString().ToLowerInvariant(),
                    newState.ToString().ToLowerInvariant(),
                    connected || newState == ConnectionState.Connected,
                    connected || newState == ConnectionState.Connected
                        ? CatMessages.ManualReconnectConnected
                        : CatMessages.ManualReconnectNotConnected));
            }
            catch (OperationCanceledException)
            {
                // Cancellation aborts the whole loop and also skips the final broadcast.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception counts as still disconnected, and its message becomes the
                // result text.
                stillDisconnected++;
                _logger.LogWarning(ex, NLogMessages.ManualReconnectFailed, radio.RadioId, GroupId);
                var currentState = RadioHandlers.TryGetValue(radio.RadioId, out var updatedRadio)
                    ? updatedRadio.ConnectionState
                    : ConnectionState.Disconnected;

                results.Add(new ReconnectRadioResult(
                    radio.RadioId,
                    true,
                    previousState.ToString().ToLowerInvariant(),
                    currentState.ToString().ToLowerInvariant(),
                    false,
                    ex.Message));
            }
        }

        // One broadcast after all attempts, not one per radio.
        await BroadcastStateAsync();

        return new ReconnectDisconnectedRadiosResult(
            GroupId,
            attempted,
            reconnected,
            stillDisconnected,
            skipped,
            results);
    }
}
