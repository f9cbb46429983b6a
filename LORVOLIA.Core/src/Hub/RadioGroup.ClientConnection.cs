/*
 * Serves one WebSocket connection for the group and answers management requests. The hello is
 * checked for format and then against GroupPassword, and the connection is turned away if the
 * group's run token is missing or cancelled. A hello with NoRegister set makes a passive observer
 * in _serviceClients, whose incoming text is only read and dropped. Any other hello makes a client
 * in _clients with a master or slave role, whose binary frames go to the control audio streams and
 * whose text goes to ProcessClientMessageAsync. On exit the client's audio streams are released
 * and it leaves its registry; a departing master is replaced by a remaining client and arbitration
 * is broadcast.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Configuration;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// A logical group of radio instances served by a single server.
/// Handles WebSocket client connections directly.
/// Role assignment: first client = master, rest = slave.
/// </summary>
public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
    public async Task HandleClientAsync(HttpContext context, WebSocket webSocket, CancellationToken ct)
    {
        // A fresh GUID is made for each connection, so a client that reconnects gets a new id and
        // none of its earlier state.
        var clientId = Guid.NewGuid().ToString();
        var remoteEndpoint = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        // connectedClient stays null until the handshake passes, so the finally block does no
        // cleanup for rejected connections. registeredAsService picks which registry that block
        // removes from.
        ConnectedClient? connectedClient = null;
        var registeredAsService = false;

        _logger.LogInformation("Client connecting from {Remote} to group {GroupId}",
            remoteEndpoint, GroupId);

        try
        {
            var hello = await WebSocketHandshake.ReadHelloAsync(webSocket, _jsonOptions, _logger, ct);
            var helloValidationError = WebSocketHandshake.ValidateHello(
                hello,
                _logger,
                $"{remoteEndpoint} (group {GroupId})");
            // A failed hello sends an error frame and returns before anything is registered.
            if (helloValidationError != null)
            {
                _logger.LogWarning(
                    "WebSocket hello validation failed from {Remote}: {Code} {Message}",
                    remoteEndpoint,
                    helloValidationError.Value.Code,
                    helloValidationError.Value.Message);
                await WebSocketHandshake.SendErrorAndCloseAsync(
                    webSocket,
                    _jsonOptions,
                    _logger,
                    helloValidationError.Value.Code,
                    helloValidationError.Value.Message,
                    ct);
                return;
            }

            var authError = WebSocketHandshake.ValidateAuthentication(hello, GroupPassword, true);
            if (authError != null)
            {
                _logger.LogWarning(
                    "WebSocket authentication failed from {Remote} for group {GroupId}: {Code} {Message}",
                    remoteEndpoint,
                    GroupId,
                    authError.Value.Code,
                    authError.Value.Message);
                await WebSocketHandshake.SendErrorAndCloseAsync(
                    webSocket,
                    _jsonOptions,
                    _logger,
                    authError.Value.Code,
                    authError.Value.Message,
                    ct);
                return;
            }

            // _runCts is copied once, so the null check and the cancellation check read the same
            // instance even if the field is replaced meanwhile.
            var runCts = _runCts;
            if (runCts == null || runCts.IsCancellationRequested)
            {
                _logger.LogInformation(
                    "Rejecting client {Remote} because group {GroupId} is shutting down",
                    remoteEndpoint,
                    GroupId);
                // CancellationToken.None is used so the shutdown error is still sent when ct is
                // already cancelled.
                await WebSocketHandshake.SendErrorAndCloseAsync(
                    webSocket,
                    _jsonOptions,
                    _logger,
                    "SERVER_SHUTTING_DOWN",
                    "The server is shutting down",
                    CancellationToken.None);
                return;
            }

            // Only an explicit true makes an observer; a null or false NoRegister takes the normal
            // master/slave path.
            registeredAsService = hello.NoRegister == true;
            if (registeredAsService)
            {
                // Observers are always Slave with IsServiceObserver set, and they never read or
                // change _masterClientId.
                connectedClient = new ConnectedClient
                {
                    ClientId = clientId,
                    WebSocket = webSocket,
                    Role = ClientRole.Slave,
                    ConnectedAt = DateTime.UtcNow,
                    RemoteEndpoint = remoteEndpoint,
                    AppName = hello.AppName.Trim(),
                    AppVersion = hello.AppVersion.Trim(),
                    ProtocolVersion = hello.ProtocolVersion.Trim(),
                    IsIdentified = true,
                    IsServiceObserver = true,
                    ReceiveSignal = hello.ReceiveSignal ?? false
                };
                // Anchor this observer to the current state epoch before the
                // client is published in the registry.
                connectedClient.AnchorStateSeq(Interlocked.Read(ref _stateSeq));
                // The client's SendLock is held from before it enters the registry until its
                // welcome is sent. Any other sender that takes this lock therefore cannot reach
                // the client before its welcome.
                await connectedClient.SendLock.WaitAsync(ct);
                try
                {
                    _serviceClients[clientId] = connectedClient;

                    _logger.LogInformation(
                        "Non-registering client {ClientId} connected from {Remote}, app={AppName} {AppVersion}, total: {Count}",
                        clientId,
                        remoteEndpoint,
                        connectedClient.AppName,
                        connectedClient.AppVersion,
                        _serviceClients.Count);

                    // Seq carries the sequence anchored just above, so the radio states in this
                    // welcome go with that epoch.
                    var welcome = new WelcomeMessage
                    {
                        GroupId = GroupId,
                        ClientId = clientId,
                        Role = "observer",
                        Radios = GetRadioStates().ToList(),
                        AuthRequired = RequiresAuthentication,
                        ManagementPort = ManagementPort,
                        KeepaliveIntervalMs = 10_000,
                        InstanceId = ServiceIdentity.InstanceId,
                        ServiceName = ServiceIdentity.ServiceName,
                        Seq = connectedClient.StateSeq
                    };

                    // If SerializeCached returns null, no welcome is sent, yet the connection
                    // stays registered and keeps reading.
                    var welcomeBytes = SerializeCached(connectedClient, welcome);
                    if (welcomeBytes != null)
                        await SendBytesAsync(connectedClient, welcomeBytes, ct);
                }
                finally
                {
                    connectedClient.SendLock.Release();
                }

                // Every text message from an observer is read and thrown away. The loop ends when
                // ReadTextMessageAsync returns null, the socket leaves Open, or ct is cancelled.
                var registeredServiceBuffer = new byte[4096];
                while (webSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var receivedText = await WebSocketHandshake.ReadTextMessageAsync(webSocket, registeredServiceBuffer, ct);
                    if (receivedText == null)
                        break;

                    _logger.LogDebug("Ignoring service-connection client {ClientId} while server is shutting down", clientId);
                }

                return;
            }

            ClientRole role;
            // The test and the assignment share _stateLock, so two concurrent connections cannot
            // both become master. For example, if A and B arrive together, the first to take the
            // lock sees null and becomes master; the other sees A's id and is Slave.
            lock (_stateLock)
            {
                role = _masterClientId == null ? ClientRole.Master : ClientRole.Slave;
                if (role == ClientRole.Master)
                    _masterClientId = clientId;
            }

            connectedClient = new ConnectedClient
            {
                ClientId = clientId,
                WebSocket = webSocket,
                Role = role,
                ConnectedAt = DateTime.UtcNow,
                RemoteEndpoint = remoteEndpoint,
                AppName = hello.AppName.Trim(),
                AppVersion = hello.AppVersion.Trim(),
                ProtocolVersion = hello.ProtocolVersion.Trim(),
                IsIdentified = true,
                ReceiveSignal = hello.ReceiveSignal ?? false
            };
            // This uses the same epoch anchoring as the observer path, done before the client is
            // published in _clients.
            connectedClient.AnchorStateSeq(Interlocked.Read(ref _stateSeq));
            await connectedClient.SendLock.WaitAsync(ct);
            try
            {
                _clients[clientId] = connectedClient;

                _logger.LogInformation(
                    "Client {ClientId} connected from {Remote} as {Role}, app={AppName} {AppVersion}, total: {Count}",
                    clientId,
                    remoteEndpoint,
                    role,
                    connectedClient.AppName,
                    connectedClient.AppVersion,
                    _clients.Count);

                var welcome = new WelcomeMessage
                {
                    GroupId = GroupId,
                    ClientId = clientId,
                    Role = role.ToString().ToLowerInvariant(),
                    Radios = GetRadioStates().ToList(),
                    AuthRequired = RequiresAuthentication,
                    ManagementPort = ManagementPort,
                    KeepaliveIntervalMs = 10_000,
                    InstanceId = ServiceIdentity.InstanceId,
                    ServiceName = ServiceIdentity.ServiceName,
                    Seq = connectedClient.StateSeq
                };

                var welcomeBytes = SerializeCached(connectedClient, welcome);
                if (welcomeBytes != null)
                    await SendBytesAsync(connectedClient, welcomeBytes, ct);
            }
            finally
            {
                connectedClient.SendLock.Release();
            }

            // The arbitration notice goes out only after the new master's welcome is sent and its
            // SendLock released.
            if (role == ClientRole.Master)
            {
                await BroadcastControlNoticeAsync(ControlNotice.Create("control_arbitration"), null);
            }

            // ReadMessageAsync returning null means the peer closed the connection. Binary frames
            // go to the control audio streams keyed by this client's id; text frames go to the
            // message processor.
            var buffer = new byte[8192];
            while (webSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var incoming = await WebSocketHandshake.ReadMessageAsync(webSocket, buffer, ct);
                if (incoming is null) break;

                if (incoming.Value.IsBinary)
                {
                    await _controlAudioStreams.HandleBinaryFrameAsync(connectedClient.ClientId, incoming.Value.Binary!, ct);
                    continue;
                }

                await ProcessClientMessageAsync(connectedClient, incoming.Value.Text!, ct);
            }
        }
        catch (WebSocketException ex)
        {
            _logger.LogWarning("WebSocket error for client {ClientId}: {Message}", clientId, ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Client {ClientId} disconnected with error", clientId);
        }
        finally
        {
            if (connectedClient != null)
            {
                // Audio stream release comes first. Its errors are only logged at debug, so
                // registry removal and master handover still run.
                try
                {
                    await _controlAudioStreams.ReleaseClientAsync(connectedClient.ClientId);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error releasing control audio streams after client {ClientId} disconnect", connectedClient.ClientId);
                }

                if (registeredAsService)
                {
                    _serviceClients.TryRemove(clientId, out _);
                    _logger.LogInformation("Non-registering client {ClientId} disconnected, total: {Count}",
                        clientId, _serviceClients.Count);
                }
                else
                {
                    // The client leaves _clients before a successor is chosen, so the departing
                    // client can never be picked as the new master.
                    _clients.TryRemove(clientId, out _);
                    lock (_stateLock)
                    {
                        _slaveVolumes.Remove(clientId);
                    }

                    // This read is outside the lock and only decides whether to attempt a
                    // handover; the real check is repeated under _stateLock below.
                    var wasMaster = _masterClientId == clientId;
                    if (wasMaster)
                    {
                        // Any microphone PTT is released before control passes to another client.
                        await ReleaseMicrophonePttAsync($"master client '{clientId}' disconnected");

                        ConnectedClient? promotedMaster = null;
                        var shouldBroadcastArbitration = false;
                        lock (_stateLock)
                        {
                            // The handover happens only if _masterClientId still holds this
                            // client's id once the lock is taken.
                            if (_masterClientId == clientId)
                            {
                                shouldBroadcastArbitration = true;
                                // The successor is whichever client _clients.Values yields first.
                                // If _clients is empty, _masterClientId becomes null, so the next
                                // client to connect becomes master at the role check above.
                                promotedMaster = _clients.Values.FirstOrDefault();
                                _masterClientId = promotedMaster?.ClientId;
                                if (promotedMaster != null)
                                {
                                    promotedMaster.Role = ClientRole.Master;
                                }
                            }
                        }

                        // CancellationToken.None is used because ct may already be cancelled
                        // during disconnect.
                        if (promotedMaster != null)
                        {
                            _logger.LogInformation("Promoted client {ClientId} to master", promotedMaster.ClientId);
                            await BroadcastControlArbitrationAsync(CancellationToken.None);
                        }

                        // The notice is broadcast whenever the master slot was cleared, even when
                        // no client was left to promote.
                        if (shouldBroadcastArbitration)
                        {
                            await BroadcastControlNoticeAsync(ControlNotice.Create("control_arbitration"), null);
                        }
                    }

                    _logger.LogInformation("Client {ClientId} disconnected, total: {Count}",
                        clientId, _clients.Count);
                }
            }
        }
    }

    /// <summary>
    /// Only ReconnectDisconnectedRadios is handled, and it returns the group id, the attempted,
    /// reconnected, failed and skipped figures, and the per-radio results. Any other action gets
    /// Success false with ErrorCodes.UnknownAction.
    /// </summary>
    public async Task<ResponseMessage> HandleManagementRequestAsync(
        RequestMessage request,
        CancellationToken ct)
    {
        if (request.Action == ControlActions.ReconnectDisconnectedRadios)
        {
            var result = await ReconnectDisconnectedRadiosAsync(ct);
            return new ResponseMessage
            {
                Id = request.Id,
                Success = true,
                Result = new
                {
                    result.GroupId,
                    result.Attempted,
                    result.Reconnected,
                    result.Failed,
                    result.Skipped,
                    result.Radios
                }
            };
        }

        return new ResponseMessage
        {
            Id = request.Id,
            Success = false,
            Error = new ErrorInfo { Code = ErrorCodes.UnknownAction, Message = $"Unknown management request type: {request.Action}" }
        };
    }

    /// <summary>
    /// Sends a control notice to one client through SendMessageAsync, with nothing else added.
    /// </summary>
    private async Task SendControlResultAsync(ConnectedClient client, ControlNotice message, CancellationToken ct)
    {
        await SendMessageAsync(client, message, ct);
    }
}
