/*
 * Handles shutdown of the group, per-client JSON requests, release of a client's radio claim, VFO
 * equalize and raw text sends. StopAsync tears down in a fixed order: it sends a notice, cancels
 * background work, then stops the shared transport, the TCP server, client sockets, the WebSocket
 * server, reconcilers, radios and the monitor. HandleMessageAsync deserializes a request, stamps
 * it with the sender's ID, routes it through ProcessRequestAsync and replies with SendAsync.
 * Errors in these paths are logged, not rethrown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Once a stop has finished, later calls return at once, because _isRunning is cleared only
        // as the final step.
        if (!_isRunning)
            return;
        
        _logger.LogInformation("Stopping RadioGroup '{GroupId}'", GroupId);
        // The notice is sent before any socket closes, so connected clients can still receive it.
        await BroadcastNoticeAsync("RadioGroup '" + GroupId + "' is stopping");
        
        // Cancel background tasks
        _cts?.Cancel();
        
        // Stop all shared connections
        try
        {
            // Failures here are logged at debug level and swallowed, so one broken component does
            // not stop the rest of the teardown.
            await _sharedConnection.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error stopping shared transport for group '{GroupId}'", GroupId);
        }
        if (_sharedCatServer != null)
        {
            try
            {
                await _sharedCatServer.StopAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error stopping shared TCP server for group '{GroupId}'", GroupId);
            }
            // The field is nulled so a later stop skips the server.
            _sharedCatServer = null;
        }
        
        // Close WebSocket connections for this group
        foreach (var client in _clients.Values.Concat(_observerClients.Values))
        {
            try
            {
                // Only open sockets get the close handshake. CloseGrace() supplies the
                // cancellation token that limits how long each close can wait.
                if (client.WebSocket.State == WebSocketState.Open)
                {
                    await client.WebSocket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "RadioGroup stopping",
                        Services.WebSocketHandshake.CloseGrace());
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error closing WebSocket for client {ClientId}", client.ClientId);
            }
        }
        
        // Both maps are cleared only after the loop over their values has finished.
        _clients.Clear();
        _observerClients.Clear();
        
        // Dispose WebSocket server
        if (_wsServer != null)
        {
            await _wsServer.DisposeAsync();
            _wsServer = null;
        }

        // Shut down per-radio reconcilers
        var reconcilers = _reconcilers;
        // A fresh case-insensitive map is swapped in before awaiting, so the loop runs over the
        // old map, which nothing else now changes.
        _reconcilers = new Dictionary<string, FollowerReconciler>(StringComparer.OrdinalIgnoreCase);
        foreach (var reconciler in reconcilers.Values)
            await StopReconcilerAsync(reconciler);

        // ToList copies the keys, so the loop stays valid if StopRadioAsync changes
        // _radioHandlers.
        foreach (var radioId in _radioHandlers.Keys.ToList())
        {
            await StopRadioAsync(radioId, ct);
        }
        _connectionMonitor.StopAll();
        
        _isRunning = false;
    }
    
    /// <summary>
    /// Handles incoming JSON command and sends response.
    /// </summary>
    // ReSharper disable once UnusedMember.Global
    private async Task HandleMessageAsync(ConnectedClient client, string json, CancellationToken ct)
    {
        _logger.LogTrace("[{ClientId}] Received: {Json}", client.ClientId, json);
        
        try
        {
            var request = JsonSerializer.Deserialize<RequestMessage>(json, _jsonOptions);
            // A JSON literal null yields null and is dropped with no reply. Malformed JSON throws
            // and ends in the catch below.
            if (request == null) return;
            
            // Inject client ID for server-level ownership tracking
            request.ClientId = client.ClientId;

            var response = await ProcessRequestAsync(
                request,
                CommandCaller.ForWebSocketClient(client.ClientId, client.IsIdentified),
                ct);
            
            // The guard skips a second serialization of the response when trace logging is off.
            if (_logger.IsEnabled(LogLevel.Trace))
                _logger.LogTrace("[{ClientId}] Response: {Json}", client.ClientId, 
                    JsonSerializer.Serialize(response, _jsonOptions));
            
            await SendAsync(client, response, ct);
        }
        catch (Exception ex)
        {
            // No error response goes back to the client. The failure is only logged.
            _logger.LogError(ex, "Error handling message from client {ClientId}", client.ClientId);
        }
    }

    /// <summary>
    /// Releases a radio held by a client after announcing the reason to the group.
    /// </summary>
    /// <returns>True if the client owned the radio and it was released.</returns>
    public async Task<bool> ReleaseClientRadioAsync(string radioId, string clientId, string reason)
    {
        // Ordinal match against the current owner. With no owner or a different owner, the method
        // returns false and announces nothing.
        if (!string.Equals(_radioClaims.GetOwner(radioId), clientId, StringComparison.Ordinal))
            return false;

        try
        {
            // An announcement failure is logged, and the release still goes ahead.
            await BroadcastNoticeAsync($"Control held by {clientId} is released: {reason}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to announce release by {ClientId} on radio '{RadioId}' in group '{GroupId}'",
                clientId, radioId, GroupId);
        }

        var released = _radioClaims.Release(radioId, clientId);
        if (released)
            _ = BroadcastEventAsync(GroupEvents.OwnersChanged(radioId, new List<string> { "none" }), null);
        return released;
    }

    /// <summary>Equalizes the VFOs of the radio named in the request.</summary>
    private async Task<ResponseMessage> HandleVfoEqualizeAsync(RequestMessage request, CancellationToken ct)
    {
        // An unknown radio ID returns a not-found response without calling the radio.
        if (!TryGetRadio(request.RadioId, out var radio))
            return CreateRadioNotFoundResponse(request);

        _logger.LogDebug("Executing VFO equalize");
        var result = await radio.VfoEqualizeAsync(ct);
        return CreateCommandResponse(request.Id, request.RadioId, result);
    }
    
    /// <summary>Sends a message to a client.</summary>
    // ReSharper disable once UnusedMember.Local
    private async Task SendBytesAsync(ConnectedClient client, byte[] bytes, CancellationToken ct)
    {
        try
        {
            // Sockets that are not open are skipped silently. Send errors are logged as warnings
            // with only the message text.
            if (client.WebSocket.State == WebSocketState.Open)
            {
                await client.WebSocket.SendAsync(
                    new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to send to client {ClientId}: {Message}", 
                client.ClientId, ex.Message);
        }
    }
}
