using System.Net.WebSockets;
using System.Threading;
using LORVOLIA.Core;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Core.Radio;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

public partial class RadioGroup
{
    /// <summary>
    /// Handles a set-CW-speed request for a radio in this group.
    /// </summary>
    private async Task<ResponseMessage> HandleSetCwSpeedAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        if (!TryGetRadioHandler(request.RadioId, out var radioHandler))
        {
            return CreateRadioNotFoundResponse(request);
        }

        // A missing or unreadable value and a value of zero or below get the same
        // invalid-parameter reply; for example 0 or -5 is rejected, 20 is passed on.
        if (TryReadParameter<int>(request.Params, CommandParameters.Value, out var cwSpeed) != ParameterReadResult.Success
            || cwSpeed <= 0)
        {
            return CreateInvalidParameterResponse(request, CommandParameters.Value, "CW speed must be a positive integer");
        }

        var result = await radioHandler.SetCwSpeedAsync(cwSpeed, cancellationToken);
        return CreateCommandResponse(request.Id, request.RadioId, result);
    }

    /// <summary>
    /// Ensures a known radio handler is connected, reconnecting or recreating it when it is disconnected.
    /// </summary>
    /// <param name="radioId">The ID of the radio to ensure.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>False if the radio is not part of this group; otherwise the outcome of the reconnect or recreate.</returns>
    public async Task<bool> EnsureRadioAsync(string radioId, CancellationToken cancellationToken = default)
    {
        if (!_radioHandlers.TryGetValue(radioId, out var existing))
        {
            return false;
        }

        if (existing.ConnectionState == ConnectionState.Connected)
        {
            _logger.LogInformation("Radio {RadioId} already exists and connected in group {GroupName}", radioId, GroupId);
            return true;
        }

        // Recreation needs a factory; without one, or when recreation is not warranted, the
        // existing handler is reconnected in place.
        if (RadioHandlerFactory != null && ShouldRecreateRadio(existing))
        {
            var recreated = await RecreateRadioAsync(radioId, cancellationToken);
            // Status is broadcast whether or not recreation succeeded, so clients also learn when
            // a radio dropped out.
            await BroadcastRadioStatusAsync(default, null);
            return recreated;
        }

        _logger.LogInformation("Radio {RadioId} exists but disconnected, waiting for reconnection in group {GroupName}",
            radioId, GroupId);
        // The connection state after the reconnect decides the result, so this path reports false
        // if the radio is still disconnected.
        await existing.ConnectAsync(cancellationToken);
        await BroadcastRadioStatusAsync(default, null);
        return existing.ConnectionState == ConnectionState.Connected;
    }

    /// <summary>
    /// Writes a plain status summary of this group to an HTTP response.
    /// </summary>
    public async Task HandleStatusRequestAsync(HttpContext context, CancellationToken cancellationToken)
    {
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/plain";
        var status = $"Group: {GroupName}, Radios: {_radioHandlers.Count}, Clients: {_connectedClients.Count}";
        await context.Response.WriteAsync(status, cancellationToken);
    }

    /// <summary>
    /// Handles a request from a shared caller.
    /// </summary>
    internal async Task<ResponseMessage> HandleSharedRequestAsync(
        RequestMessage request,
        string radioId,
        string clientId,
        CancellationToken cancellationToken)
    {
        // The radio and client IDs from the shared caller overwrite whatever the request carried,
        // so command handling sees the caller's identity.
        request.RadioId = radioId;
        request.ClientId = clientId;
        var caller = CommandCaller.ForLegacyOwner(clientId, radioId);
        return await HandleCommandAsync(request, caller, cancellationToken);
    }

    /// <summary>
    /// Handles a VFO B to A request for a radio in this group.
    /// </summary>
    private async Task<ResponseMessage> HandleVfoBtoAAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        if (!TryGetRadioHandler(request.RadioId, out var radioHandler))
        {
            return CreateRadioNotFoundResponse(request);
        }

        _logger.LogDebug("Executing VFO B->A");
        var result = await radioHandler.VfoBtoAAsync(cancellationToken);
        return CreateCommandResponse(request.Id, request.RadioId, result);
    }

    /// <summary>
    /// Sends a message to a specific client.
    /// </summary>
    private async Task SendToClientAsync(ConnectedClient client, byte[] data, CancellationToken cancellationToken)
    {
        // Closed or closing sockets are skipped silently, so a message to a departed client is
        // dropped rather than raising.
        if (client.WebSocket.State != WebSocketState.Open)
            return;

        // The per-client lock serializes sends, because a WebSocket allows only one outstanding
        // SendAsync at a time; concurrent broadcasts and replies to the same client would
        // otherwise fail.
        await client.SendLock.WaitAsync(cancellationToken);
        try
        {
            await client.WebSocket.SendAsync(
                new ArraySegment<byte>(data),
                WebSocketMessageType.Text,
                true,
                cancellationToken);
        }
        finally
        {
            client.SendLock.Release();
        }
    }

    /// <summary>
    /// Disposes the existing handler of a radio and creates a new one with the handler factory.
    /// </summary>
    private async Task<bool> RecreateRadioAsync(string radioId, CancellationToken cancellationToken)
    {
        // Without a configuration entry nothing is removed, and the existing handler stays in
        // place.
        var radioConfig = _groupConfig.Radios.FirstOrDefault(r => r.Id == radioId);
        if (radioConfig == null)
        {
            return false;
        }

        _logger.LogInformation("Radio {RadioId} exists but disconnected in group {GroupName}, recreating...",
            radioId, GroupId);

        // The old handler is unhooked from monitoring and its events before disposal, so its late
        // state changes cannot reach the group or be broadcast after it is replaced.
        if (_radioHandlers.TryRemove(radioId, out var radio))
        {
            _connectionMonitor.StopMonitoring(radioId);
            radio.StateChanged -= OnRadioStateChanged;
            radio.ConnectionStateChanged -= OnRadioConnectionStateChanged;
            // A disposal failure is only logged, so a broken old handler never blocks creating its
            // replacement.
            try
            {
                await radio.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to dispose radio {RadioId} in group {GroupName}", radioId, GroupId);
            }
        }

        IRadioHandler? handler;
        try
        {
            handler = await RadioHandlerFactory(radioConfig, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create and connect radio {RadioId} in group {GroupName}", radioId, GroupId);
            return false;
        }

        // A null handler leaves the radio removed from the group, so later lookups for this ID
        // fail until it is added again.
        if (handler == null)
        {
            return false;
        }

        // A handler the factory returned is added even when it is not connected; the return value
        // reports the connection, not whether the radio is back in the group.
        AddRadio(handler);
        return handler.ConnectionState == ConnectionState.Connected;
    }
}
