/*
 * Runs a background loop that sends a control hint to stale clients, handles power-off and
 * VFO-swap requests, and tears down radios. Each request looks up its radio by id and wraps the
 * radio's command result in a response. Stopping a radio first stops its dependent radios, then
 * removes, disconnects and disposes it, and finally broadcasts an event. The sending helpers
 * quietly skip clients that are absent, not open, or whose message does not serialize.
 */
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Hub;

public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    /// <summary>
    /// Immutable value that groups a radio's connection status with the host UTC time, model name,
    /// dual-watch support, scan speed and group id.
    /// </summary>
    private readonly record struct RadioStatusSnapshot(
        RadioConnectionStatus Status,
        DateTime HostTimestampInUtc,
        string ModelName,
        bool SupportsDualWatch,
        long ScanSpeedBps,
        string GroupId);

    private async Task RemoteControlProcessLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first check runs one second after start. A
                // cancellation during the wait throws and ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

                if (_clients.IsEmpty && _observerClients.IsEmpty)
                    continue;

                var now = DateTime.UtcNow;
                var staleClients = _clients.Values
                    .Concat(_observerClients.Values)
                    .Where(_ => now - _.LastSeenAt > TimeSpan.FromSeconds(3))
                    .ToList();

                if (staleClients.Count > 0)
                    await BroadcastAsync(GroupMessageFactory.CreateControlHint(), cancellationToken, staleClients);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop keeps going, so one failed broadcast
                // does not stop later checks.
                _logger.LogError(ex, j.us(-1576719585));
            }
        }
    }

    public async Task<ResponseMessage> TryPowerOffAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        // An unknown radio id gets a not-found response, and no radio command is sent.
        if (!TryGetRadio(request.RadioId, out var radio))
            return CreateRadioNotFoundResponse(request);

        _logger.LogInformation(j.us(-1576722337), request.RadioId);
        var result = await radio.PowerOffAsync(cancellationToken);
        return CreateCommandResponse(request.Id, request.RadioId, result);
    }

    public async Task<ResponseMessage> TryVfoSwapAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        if (!TryGetRadio(request.RadioId, out var radio))
            return CreateRadioNotFoundResponse(request);

        _logger.LogDebug(j.us(-1576720773));
        var result = await radio.VfoSwapAsync(cancellationToken);
        return CreateCommandResponse(request.Id, request.RadioId, result);
    }

    internal async Task<bool> StopRadioAsync(string device_id, CancellationToken cancellationToken)
    {
        // The dependent ids are copied to a list first, because the recursive stops remove entries
        // from _radios while the loop runs.
        foreach (var dependentId in GetDependentRadioIds(device_id).ToList())
        {
            // Dependents that are already gone are skipped.
            if (!_radios.ContainsKey(dependentId))
                continue;

            _logger.LogInformation(j.us(-1576742009), dependentId, device_id, GroupId);
            await StopRadioAsync(dependentId, cancellationToken);
        }

        // A radio that is already absent still returns true, so repeated stops act as success.
        if (!_radios.TryRemove(device_id, out var radio))
        {
            _logger.LogInformation(j.us(-1576742037), device_id, GroupId);
            return true;
        }

        _connectionMonitor.StopMonitoring(device_id);

        // The handlers are detached before disconnecting, so events the radio raises from here on
        // no longer reach this group.
        radio.StateChanged -= OnRadioStateChanged;
        radio.ConnectionStateChanged -= OnRadioConnectionStateChanged;

        try
        {
            try
            {
                _logger.LogInformation(j.us(-1576742101), device_id, GroupId);
                await radio.DisconnectAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // A disconnect failure is only logged. The finally block still disposes the radio,
                // and the method goes on to broadcast and return true.
                _logger.LogError(ex, j.us(-1576741639), device_id, GroupId);
            }
        }
        finally
        {
            await radio.DisposeAsync();
        }

        await BroadcastAsync(GroupMessageFactory.CreateEvent(j.us(-1576714287)), null);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // The group is stopped before the remaining radios are disposed and the map is cleared.
        await StopAsync(default);

        foreach (var radio in _radios.Values)
            await radio.DisposeAsync();

        _radios.Clear();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// メッセージを全てのクライアントにブロードキャストします。
    /// </summary>
    public async Task BroadcastToAllClientsAsync(Message message, CancellationToken cancellationToken)
    {
        await SendToClientsAsync(_clients.Values, message, cancellationToken);
    }

    private async Task SendEventToClientAsync(string clientId, string eventName, IReadOnlyDictionary<string, object> details)
    {
        // An unknown client id is ignored without sending anything.
        if (!_clients.TryGetValue(clientId, out var client))
            return;

        // The details are copied into a new dictionary, so later changes by the caller do not
        // alter the message.
        var message = new EventMessage()
        {
            Event = eventName,
            Details = new Dictionary<string, object>(details)
        };
        // The send runs with no cancellation token, so it cannot be cancelled.
        await SendMessageAsync(client, message, CancellationToken.None);
    }

    private async Task SendMessageAsync(ConnectedClient client, Message message, CancellationToken cancellationToken)
    {
        // Sockets that are not open are skipped, and no send is attempted.
        if (client.WebSocket.State != WebSocketState.Open)
            return;

        var payload = SerializeMessage(client, message);
        // A null serialization result means nothing is sent to this client.
        if (payload is null)
            return;

        await SendAsync(client, payload, cancellationToken);
    }
}
