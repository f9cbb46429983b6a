/*
 * Starts a radio group's network host and serves its master-control and radio-command requests.
 * StartAsync links a cancellation source to the caller's token, then starts the Kestrel WebSocket
 * host with the group's request handlers, the inactivity monitor and, if one is produced, a
 * bridge, before marking the group running. A master transfer changes client roles under
 * _masterLock, then broadcasts a master.changed event and, when the master actually changed, a
 * state update to every connected client. The command handlers look up the radio, check parameters
 * and wrap the radio's result in a response.
 */
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// RadioGroup manages its own WebSocket listener and radio connections.
/// </summary>
public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    /// <summary>
    /// Start the radio group: listen for radio commands
    /// </summary>
    /// <param name="ct">Cancellation token to stop the group</param>
    public async Task StartAsync(CancellationToken ct)
    {
        // _isRunning is set only after the host and bridge have started, so a call that throws
        // partway leaves the group marked as not running.
        if (!_isRunning)
        {
            _WriteConsoleBanner($"Starting group {GroupId} ({GroupName}) on port {Port}", ConsoleColor.White, ConsoleColor.Blue);

            // The linked source is cancelled whenever ct is, and its token is what the host and
            // the inactivity monitor receive.
            _linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            _wsHost = new KestrelWebSocketHost(
                _logger,
                Port,
                _bindAddress,
                HandleWebSocketAsync,
                HandleHttpRequestAsync,
                IsOpenFloorConnectionAllowed);
            await _wsHost.StartAsync(_linkedCts.Token);

            _StartInactivityMonitor(_linkedCts.Token);

            // The factory is optional; when it is null or returns null, the group runs without a
            // bridge.
            _groupBridge = _bridgeFactory?.Invoke(this, _configuration, _bindAddress, _bindAddressPolicy, _logger);
            if (_groupBridge != null)
            {
                await _groupBridge.StartAsync();
            }

            _isRunning = true;
        }
    }

    private async Task _BroadcastMasterChangedAsync(CancellationToken ct)
    {
        var msg = new EventMessage
        {
            Event = "master.changed",
            Details = new Dictionary<string, object>
            {
                ["masterClientId"] = _currentMasterId ?? string.Empty
            }
        };

        await _BroadcastMessageAsync(msg, ct);
    }

    private async Task _BroadcastStateAsync(
        StateBroadcast payload,
        CancellationToken ct = default,
        IReadOnlyCollection<ConnectedClient>? targets = null)
    {
        // A null targets means every client in both _clients and _observerClients. ToList takes
        // one snapshot so the count check, the timestamps and the sends all use the same set.
        var clients = (targets ?? _clients.Values.Concat(_observerClients.Values)).ToList();
        if (clients.Count == 0)
        {
            return;
        }

        // The counter rises once per broadcast, not once per client, and only when at least one
        // recipient exists.
        Interlocked.Increment(ref _stateUpdatesReceived);
        foreach (var client in clients)
        {
            client.LastStateUpdateAt = DateTime.UtcNow;
        }

        _logger.LogTrace(
            "Broadcasting state update for {RadioCount} radio(s) to {MasterCount} master(s) and {SlaveCount} slave(s)",
            clients.Count,
            _clients.Count,
            _observerClients.Count);

        // Sends run concurrently; WhenAll finishes after all of them and rethrows if any send
        // faulted.
        await Task.WhenAll(clients.Select(client => _SendStateAsync(client, payload, ct)));
    }

    private async Task<ResponseMessage> _HandleTransferMasterAsync(RequestMessage req, CancellationToken ct)
    {
        string? previousMasterId;
        var transferred = false;
        lock (_masterLock)
        {
            previousMasterId = _currentMasterId;
            // The old master is demoted only when the requester is a registered client, so a
            // request from an unknown client leaves every role unchanged. Example: master A,
            // request from B, giving A as Slave and B as Master; a request from A itself sets A to
            // Slave and then straight back to Master.
            if (previousMasterId != null && _clients.ContainsKey(req.ClientId) && _clients.TryGetValue(previousMasterId, out var previous))
            {
                previous.Role = ClientRole.Slave;
            }

            if (_clients.TryGetValue(req.ClientId, out var next))
            {
                _currentMasterId = req.ClientId;
                next.Role = ClientRole.Master;
                transferred = true;
                _lastMasterActivityAt[req.ClientId] = DateTime.UtcNow;
            }
        }

        if (transferred)
        {
            _logger.LogInformation("Master transferred from {PreviousMasterId} to {ClientId}", previousMasterId, req.ClientId);
        }

        // The master.changed event is broadcast and success is returned even when no transfer took
        // place.
        await _BroadcastMasterChangedAsync(ct);

        // The state broadcast is skipped when the requester was already master, so re-claiming
        // control sends only the event.
        if (transferred && !string.Equals(previousMasterId, req.ClientId, StringComparison.Ordinal))
        {
            await _BroadcastStateAsync(StateBroadcast.FromReason("master-transferred"), targets: null);
        }

        return new ResponseMessage
        {
            Id = req.Id,
            Success = true,
            Result = new MessageResult<string>("Master transferred")
        };
    }

    private async Task<ResponseMessage> _HandleTuneAsync(RequestMessage req, CancellationToken ct)
    {
        if (!_TryGetRadio(req.RadioId, out var radio))
        {
            return _CreateRadioNotFoundResponse(req);
        }

        _logger.LogInformation("Client {ClientId} requested tune on radio {RadioId}", req.ClientId, req.RadioId);
        var result = await radio.TuneAsync(ct);
        return _CreateCommandResponse(req.Id, req.RadioId, result);
    }

    private async Task<ResponseMessage> _HandleVfoAtoBAsync(RequestMessage req, CancellationToken ct)
    {
        if (!_TryGetRadio(req.RadioId, out var radio))
        {
            return _CreateRadioNotFoundResponse(req);
        }

        _logger.LogDebug("Copying VFO A to VFO B");
        var result = await radio.VfoAtoBAsync(ct);
        return _CreateCommandResponse(req.Id, req.RadioId, result);
    }

    private async Task<ResponseMessage> _HandleRawCommandAsync(RequestMessage req, CancellationToken ct)
    {
        if (!_TryGetRadio(req.RadioId, out var radio))
        {
            return _CreateRadioNotFoundResponse(req);
        }

        // Any lookup result other than Found, or an empty string, gives the same invalid-parameter
        // response as malformed base64.
        if (_TryGetParam<string>((Dictionary<string, object>)req.Params, "data", out var data) != ParamLookupResult.Found
            || string.IsNullOrEmpty(data))
        {
            return _CreateInvalidParamResponse(req, "data", "Expected base64-encoded command bytes");
        }

        byte[] bytes;
        try
        {
            // Malformed input throws FormatException, which is mapped to the invalid-parameter
            // response.
            bytes = Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            return _CreateInvalidParamResponse(req, "data", "Expected base64-encoded command bytes");
        }

        var result = await radio.SendRawCmdFireAndForgetAsync(bytes, ct);
        return _CreateCommandResponse(req.Id, req.RadioId, result);
    }

    private async Task _ForceStopTransmissionAsync(string radioId, string reason)
    {
        try
        {
            // An unknown radio returns silently. CancellationToken.None keeps the stop from being
            // cancelled, failures are logged rather than thrown, and the transmit owner is cleared
            // only after the stop completes.
            if (!_radios.TryGetValue(radioId, out var radio))
            {
                return;
            }

            radio.RadioLog("PTT", "Forcing transmission stop (" + reason + ")");
            await radio.ForceStopTransmissionAsync(CancellationToken.None);
            _ClearTransmitOwner(radioId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to force-stop transmission on radio {RadioId}", radioId);
        }
    }

    private async Task<(bool Success, string? Error)> _TryPowerOnRadioAsync(string radioId, CancellationToken ct)
    {
        // Failures come back as a tuple instead of exceptions. Availability and connection are
        // checked before any CAT command is sent, and a missing radio error message becomes
        // "Unknown error".
        if (!_radios.TryGetValue(radioId, out var radio))
        {
            return (false, $"Radio '{radioId}' is not available in group {GroupId}");
        }

        if (radio.ConnectionState != ConnectionState.Connected)
        {
            return (false, "Radio '" + radioId + "' is not connected");
        }

        _logger.LogInformation("Executing CAT operation for radio {RadioId} in group {GroupId}", radioId, GroupId);
        var result = await radio.PowerOnAsync(ct);
        return result.Success
            ? (true, null)
            : (false, result.ErrorMessage ?? "Unknown error");
    }
}
