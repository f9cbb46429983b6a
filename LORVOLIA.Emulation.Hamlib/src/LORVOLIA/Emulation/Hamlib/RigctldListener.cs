/*
 * Accepts TCP clients for one radio of a group and serves each on its own task, which begins a
 * session with the host, passes each ASCII request line to a RigctldSession and writes back its
 * reply. StartAsync starts the listener and the accept loop. StopAsync cancels the shared token,
 * stops the listener, then waits for the loop and for every client task still tracked. The accept
 * loop and StopAsync both use _clients, and each touches it only under its lock. A client whose
 * session the host refuses gets one error report line before its connection closes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LORVOLIA.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>
/// Accepts rigctld clients on the group's TCP port and serves each through its own
/// <see cref="RigctldSession"/>; a client whose session the host refuses gets an error report and is closed.
/// </summary>
internal sealed class RigctldListener
{
    private readonly ILogger _logger;
    private readonly IHamlibBridgeHost _host;
    private readonly string _radioId;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<Task> _clients = new();
    private Task? _acceptLoop;

    public RigctldListener(ILogger logger, int port, IPAddress bindAddress, string bindAddressPolicy, IHamlibBridgeHost host, string radioId)
    {
        _logger = logger;
        _host = host;
        _radioId = radioId;
        // Only the configured policy uses the given address; any other policy value binds to
        // loopback, so the port is reachable only from this machine.
        var address = bindAddressPolicy == HostConfiguration.BindAddressPolicyConfigured ? bindAddress : IPAddress.Loopback;
        _listener = new TcpListener(address, port);
    }

    /// <summary>The bound port, or null before the start.</summary>
    public int? Port => _acceptLoop is null ? null : ((IPEndPoint)_listener.LocalEndpoint).Port;

    public Task StartAsync()
    {
        _listener.Start();
        _acceptLoop = AcceptLoopAsync(_stopping.Token);
        _logger.LogInformation("Group {Group} rigctld listener on {Endpoint}", _host.GroupId, _listener.LocalEndpoint);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Cancelling before stopping the listener means the pending accept's exception passes the
        // cancellation filter in AcceptLoopAsync, so the loop returns quietly instead of logging
        // it as a failed accept.
        _stopping.Cancel();
        _listener.Stop();
        if (_acceptLoop is not null)
            await _acceptLoop;
        Task[] clients;
        // The tasks are copied under the lock so the list is not read while another thread changes
        // it.
        lock (_clients)
            clients = _clients.ToArray();
        await Task.WhenAll(clients);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException ex)
            {
                _logger.LogWarning(ex, "Group {Group} rigctld accept failed", _host.GroupId);
                continue;
            }

            lock (_clients)
            {
                // Finished client tasks are pruned on each accept, so the list holds only live
                // connections plus the new one.
                _clients.RemoveAll(t => t.IsCompleted);
                _clients.Add(ServeAsync(client, ct));
            }
        }
    }

    /// <summary>Begins the session, answers each request line, and ends the session when the client leaves.</summary>
    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        // ServeAsync is started inside the _clients lock; yielding first keeps the session setup
        // out of that lock and frees the accept loop to take the next client at once.
        await Task.Yield();
        var sessionId = "hamlib:" + client.Client.RemoteEndPoint;
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                if (!await _host.BeginSessionAsync(_radioId, sessionId, ct))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(RigctlProtocol.FormatReport(RigctlProtocol.IoError) + "\n"), ct);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Group {Group} rigctld session {Session} not begun", _host.GroupId, sessionId);
                return;
            }

            var session = new RigctldSession(_host, _radioId, sessionId, _logger);
            try
            {
                using var reader = new StreamReader(stream, Encoding.ASCII);
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    var reply = await session.ProcessLineAsync(line, ct);
                    // A null reply from the session ends the conversation, and the connection is
                    // closed.
                    if (reply is null)
                        break;
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), ct);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException)
            {
                _logger.LogDebug(ex, "Group {Group} rigctld session {Session} closed", _host.GroupId, sessionId);
            }
            finally
            {
                // This runs on every exit after the session began, including cancellation, I/O
                // failures and exceptions the catch does not take, so the host always hears that
                // the session ended.
                await _host.EndSessionAsync(_radioId, sessionId, "rigctld client disconnected");
            }
        }
    }
}
