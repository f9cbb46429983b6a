using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

/// <summary>
/// Members of <see cref="WebSocketHostController"/> that its other part calls: the bound port and
/// the admission of each WebSocket client.
/// </summary>
internal sealed partial class WebSocketHostController
{
    /// <summary>The port the server listens on; null while it is not listening.</summary>
    public int? Port => _boundPort;

    /// <summary>A started host reports the port it actually bound (the configured one, or the one picked for 0).</summary>
    private void SetBoundPort(int? port) => _boundPort = port is null ? null : _host?.Port ?? port;

    /// <summary>
    /// Serves one client: it becomes the owner (displacing an older one), runs its session, and
    /// frees the owner slot when the session ends.
    /// </summary>
    private async Task OnClientAsync(WebSocket socket, HttpContext context, CancellationToken ct)
    {
        var clientLabel = $"{context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}";
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        var session = new TciClientSession(socket, _exclusiveControl, _radioName, _moduleName, _radioId, _logger);
        var pending = new PendingSession(session, cancellation);
        try
        {
            var outcome = await TryConnectAsync(pending, clientLabel, ct);
            if (outcome != ConnectOutcome.Admitted)
            {
                await CloseSocketAsync(socket, outcome == ConnectOutcome.RejectedWhileTransmitting
                    ? "radio is transmitting" : "radio is busy", ct);
                await session.DisposeAsync();
                return;
            }

            _logger.LogInformation("TCI emulator '{RadioName}' serving {Client}", _radioName, clientLabel);
            await session.RunSessionLoop(cancellation.Token);
        }
        finally
        {
            lock (_ownerSync)
            {
                if (ReferenceEquals(_owner, pending))
                    _owner = null;
            }
            pending.Completion.TrySetResult();
            cancellation.Dispose();
        }
    }
}
