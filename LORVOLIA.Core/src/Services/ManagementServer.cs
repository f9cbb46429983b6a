using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Net;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Validation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Services;

public partial class ManagementServer : IAsyncDisposable
{
    private readonly ILogger<ManagementServer> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Configuration is read through this manager at each use rather than cached, so bind address,
    /// passwords and groups come from the current configuration at the moment they are needed.
    /// </summary>
    private readonly LorvoLiaConfigurationManager _configManager;
    private readonly HandbookRepository _handbookRepository;
    private readonly CoreRuntimePaths _runtimePaths;
    private readonly SupportBundleBuilder _supportBundleBuilder;
    /// <summary>
    /// Callback that actually changes the process log level; ApplyLogLevel wraps it so a failing
    /// callback is only logged.
    /// </summary>
    private readonly Action<string> _applyLogLevel;
    private readonly Func<GroupManager>? _groupManagerFactory;
    private readonly IAudioDeviceEnumerator? _audioDeviceEnumerator;
    private readonly ISerialPortContainerResolver? _serialPortContainerResolver;
    /// <summary>
    /// Optional; when absent the status reports no update available and no latest version.
    /// </summary>
    private readonly UpdateCheckState? _updateCheckState;
    /// <summary>
    /// Null until SetGroupManager runs; while null, status shows every group as stopped with no
    /// clients and GetConfigurationRejection accepts any candidate.
    /// </summary>
    private GroupManager? _groupManager;

    /// <summary>
    /// Regular identified sessions keyed by the GUID string assigned at connect; only these are
    /// counted and listed as management clients in the status, and only those with IsSubscribed set
    /// receive status pushes.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManagementConnectedClient> _clients = new();
    /// <summary>
    /// Sessions whose hello set NoRegister; they get every status push without subscribing, their
    /// requests are dropped, and they are left out of the client count and list.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManagementConnectedClient> _serviceObservers = new();
    /// <summary>
    /// Non-null from the moment StartAsync creates it until StopAsync disposes it or its start
    /// fails; IsRunning and the double-start guard both test it.
    /// </summary>
    private KestrelWebSocketHost? _webSocketHost;
    /// <summary>
    /// Linked to the caller's token in StartAsync and used to start the host; StopAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Shared by every serialize and deserialize call: camelCase property names and compact output.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Holds the embedded index page after its first successful load; a failed load leaves it null
    /// so the next request tries again.
    /// </summary>
    private string? _indexHtmlCache;
    /// <summary>
    /// Both timers are created at the end of StartAsync and disposed at the start of StopAsync.
    /// </summary>
    private Timer? _statusKeepaliveTimer;
    /// <summary>
    /// Drives the 500 ms change check; both timers call into the same broadcast code from
    /// thread-pool threads.
    /// </summary>
    private Timer? _statusPollTimer;
    /// <summary>
    /// The last status pushed, used as the baseline by HasStatusChanged; the change path and the
    /// keepalive path both overwrite it, and null makes the next poll push unconditionally.
    /// </summary>
    private ServiceStatus? _lastBroadcastStatus;

    // Port the hub actually bound, as opposed to the configured/requested port. Written by
    // StartAsync; 0 until then.
    private int _boundPort;

    /// <summary>
    /// Only stores dependencies and builds the support bundle builder and JSON options; nothing is
    /// bound or started until StartAsync.
    /// </summary>
    public ManagementServer(
        ILogger<ManagementServer> logger,
        ILoggerFactory loggerFactory,
        LorvoLiaConfigurationManager configManager,
        HandbookRepository handbookRepository,
        CoreRuntimePaths runtimePaths,
        Action<string> applyLogLevel,
        Func<GroupManager> groupManagerFactory,
        IAudioDeviceEnumerator? audioDeviceEnumerator = null,
        ISerialPortContainerResolver? serialPortContainerResolver = null,
        UpdateCheckState? updateCheckState = null)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _configManager = configManager;
        _handbookRepository = handbookRepository;
        _runtimePaths = runtimePaths;
        _supportBundleBuilder = new SupportBundleBuilder(configManager, runtimePaths);
        _applyLogLevel = applyLogLevel;
        _groupManagerFactory = groupManagerFactory;
        _audioDeviceEnumerator = audioDeviceEnumerator;
        _serialPortContainerResolver = serialPortContainerResolver;
        _updateCheckState = updateCheckState;
        // Setting DefaultJsonTypeInfoResolver explicitly gives reflection-based metadata for every
        // type, including the anonymous result objects built in responses.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
        };
    }

    // The group manager is read fresh on every status query and every forwarded request
    // rather than captured once.
    public void SetGroupManager(GroupManager groupManager) => _groupManager = groupManager;

    /// <summary>
    /// Becomes true as soon as StartAsync creates the host, even before its start finishes, and
    /// false again after a failed start or StopAsync.
    /// </summary>
    public bool IsRunning => _webSocketHost is not null;

    /// <summary>
    /// Port the hub actually bound: the <c>StartAsync</c> request once started, 0 until then.
    /// </summary>
    public int Port => _boundPort;

    /// <summary>
    /// The only writer of _boundPort; StartAsync calls it twice, first with the requested port and
    /// then with the port the host reports.
    /// </summary>
    private void BindPort(int port) => _boundPort = port;

    /// <summary>
    /// IPv4 addresses of all network interfaces that are up.
    /// </summary>
    public IReadOnlyList<string> LocalIpv4Addresses => GetLocalIpv4Addresses();

    /// <summary>
    /// Claims the port, builds the WebSocket/HTTP host and starts the status timers.
    /// </summary>
    public async Task StartAsync(int port, CancellationToken ct = default)
    {
        // Starting twice without StopAsync in between is rejected here, before any field is
        // touched.
        if (_webSocketHost is not null)
        {
            throw new InvalidOperationException("Management server already running");
        }

        // Records the requested port early so Port has a value while the host is starting; for a
        // request of 0 it stays 0 until the host reports its real port.
        BindPort(port);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The bind address comes from the current hub configuration at each start; the same
        // setting also feeds IsIpAllowed.
        var bindAddress = ServiceBindAddress.Resolve(_configManager.Configuration.Hub.BindAddress, _logger, "Management server");

        _webSocketHost = new KestrelWebSocketHost(
            _logger,
            port,
            bindAddress,
            HandleWebSocketAsync,
            HandleStaticRequestAsync,
            IsIpAllowed);
        // On a failed start the host is disposed and cleared so IsRunning is false and a later
        // StartAsync is allowed; the timers are never created and the exception reaches the
        // caller.
        try
        {
            await _webSocketHost.StartAsync(_cts.Token);
        }
        catch
        {
            await _webSocketHost.DisposeAsync();
            _webSocketHost = null;
            throw;
        }
        // With port 0 the host picks a free port; that one is what Port reports from here on.
        BindPort(_webSocketHost.Port);

        _logger.LogInformation("Management server started on {BindAddress}:{Port}", bindAddress, port);

        // Both timers start only after the host is listening; the poll fires every 500 ms and the
        // keepalive every 15 s, the same 15000 ms interval the welcome message announces to
        // clients.
        _statusPollTimer = new Timer(OnStatusPollTimer, null, 500, 500);
        _statusKeepaliveTimer = new Timer(OnStatusKeepaliveTimer, null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Order matters: cancelling the token first ends session loops, and disposing both timers
    /// before closing sockets means no new status pushes start while sockets are being closed.
    /// Calling it when the server never started only logs, since every field is checked for null.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        _cts?.Cancel();
        _statusKeepaliveTimer?.Dispose();
        _statusKeepaliveTimer = null;
        _statusPollTimer?.Dispose();
        _statusPollTimer = null;

        // Regular clients and observers are closed together from a snapshot of both dictionaries;
        // only sockets still open get a close frame, with the grace period
        // WebSocketHandshake.CloseGrace supplies.
        foreach (var client in _clients.Values.Concat(_serviceObservers.Values))
        {
            try
            {
                if (client.WebSocket.State == WebSocketState.Open)
                {
                    await client.WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server shutting down",
                        WebSocketHandshake.CloseGrace());
                }
            }
            catch (Exception ex)
            {
                // A failure on one socket is only logged at debug level so the remaining clients
                // are still closed.
                _logger.LogDebug(ex, "Closing management client {ClientId}", client.ClientId);
            }
        }

        // After this clear, the session handlers' own TryRemove calls find nothing, which is
        // harmless.
        _clients.Clear();
        _serviceObservers.Clear();

        // The host is disposed last, after clients were told to close.
        if (_webSocketHost is not null)
        {
            await _webSocketHost.DisposeAsync();
            _webSocketHost = null;
        }

        _logger.LogInformation("Management server stopped");
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is a full StopAsync, so disposing a running server shuts it down the same way.
        await StopAsync();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Each incoming connection is checked against the hub bind address setting as it stands at
    /// connect time.
    /// </summary>
    private bool IsIpAllowed(IPAddress address)
        => BindAddresses.AllowsRemoteClient(_configManager.Configuration.Hub.BindAddress, address);

    /// <summary>
    /// Timer callbacks run on thread-pool threads and must not throw; both broadcast methods catch
    /// their own exceptions.
    /// </summary>
    private void OnStatusPollTimer(object? state) => BroadcastStatusIfChanged();

    private void OnStatusKeepaliveTimer(object? state) => BroadcastStatusKeepalive();

    /// <summary>
    /// Handles one WebSocket session for its whole life: handshake, registration with the welcome,
    /// a receive loop, then cleanup. A session that fails the handshake returns before client is
    /// assigned, so the finally block has nothing to undo.
    /// </summary>
    private async Task HandleWebSocketAsync(WebSocket webSocket, HttpContext http, CancellationToken ct)
    {
        // A new GUID per connection; it keys the dictionary entry and is echoed to the client in
        // the welcome.
        var clientId = Guid.NewGuid().ToString();
        // Only the IP address text is kept, without the port; when the connection has no remote
        // address the literal unknown is stored, which IsLocalClient never treats as loopback.
        var remoteEndpoint = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        ManagementConnectedClient? client = null;
        // Declared outside the try so the finally block knows which dictionary to remove the
        // session from.
        var isServiceObserver = false;
        _logger.LogInformation("WebSocket connection from {Remote}", remoteEndpoint);

        try
        {
            try
            {
                // The hello and authentication checks run before anything is registered,
                // so a rejected connection never becomes visible in the client counts.
                var hello = await WebSocketHandshake.ReadHelloAsync(webSocket, _jsonOptions, _logger, ct);
                // ValidateHello yields null on success or a code and message pair; on rejection
                // the error is sent and the socket closed before returning.
                var rejection = WebSocketHandshake.ValidateHello(hello, _logger, remoteEndpoint + " WebSocket");
                if (rejection is not null)
                {
                    var (code, message) = rejection.Value;
                    _logger.LogWarning("Rejecting WebSocket {Remote}: {Code}: {Message}", remoteEndpoint, code, message);
                    await WebSocketHandshake.SendErrorAndCloseAsync(webSocket, _jsonOptions, _logger, code, message, ct);
                    return;
                }

                // The password check uses the management password configured at the moment this
                // session connects.
                var authFailure = WebSocketHandshake.ValidateAuthentication(hello, _configManager.Configuration.Hub.ManagementPassword, true);
                if (authFailure is not null)
                {
                    var (code, message) = authFailure.Value;
                    _logger.LogWarning("Rejecting WebSocket {Remote}: {Code}: {Message}", remoteEndpoint, code, message);
                    await WebSocketHandshake.SendErrorAndCloseAsync(webSocket, _jsonOptions, _logger, code, message, ct);
                    return;
                }

                // A missing NoRegister counts as false, making the session a regular client.
                isServiceObserver = hello.NoRegister ?? false;

                // Name, version and protocol strings from the hello are trimmed before being
                // stored.
                client = new ManagementConnectedClient
                {
                    ClientId = clientId,
                    WebSocket = webSocket,
                    RemoteEndpoint = remoteEndpoint,
                    ConnectedAt = DateTime.UtcNow,
                    AppName = hello.AppName.Trim(),
                    AppVersion = hello.AppVersion.Trim(),
                    ProtocolVersion = hello.ProtocolVersion.Trim(),
                    IsIdentified = true,
                    IsServiceObserver = isServiceObserver
                };

                // Registration, the welcome and (for observers) the initial status go out while
                // holding the send lock, so no broadcast can reach the client before them.
                await client.SendLock.WaitAsync(ct);
                try
                {
                    // Registration happens inside the lock: once in a dictionary the session can
                    // be picked by a broadcast, but that broadcast then waits for the lock and so
                    // arrives after the welcome.
                    if (isServiceObserver)
                        _serviceObservers[clientId] = client;
                    else
                        _clients[clientId] = client;

                    if (isServiceObserver)
                        _logger.LogInformation("WebSocket client connected as management observer: {ClientId} ({Remote}), app {App} {Version}", clientId, remoteEndpoint, client.AppName, client.AppVersion);
                    else
                        _logger.LogInformation("WebSocket client connected: {ClientId} ({Remote}), app {App} {Version}", clientId, remoteEndpoint, client.AppName, client.AppVersion);

                    // The welcome tells the client whether a management password is configured at
                    // all, as decided by AuthenticationRules.
                    var passwordRequired = LORVOLIA.Core.Infrastructure.AuthenticationRules.IsManagementPasswordRequired(_configManager.Configuration.Hub.ManagementPassword);
                    var welcome = new ManagementWelcomeMessage
                    {
                        ClientId = clientId,
                        ServiceVersion = GetServiceVersion(),
                        AuthRequired = passwordRequired,
                        SupportedBridgeProfiles = LORVOLIA.Core.Infrastructure.BridgeProfileCatalog.SupportedProfiles.ToList(),
                        KeepaliveIntervalMs = 15000,
                        InstanceId = ServiceIdentity.InstanceId,
                        ServiceName = ServiceIdentity.ServiceName,
                    };
                    // SendBytesAsync is called directly because this method already holds the send
                    // lock; SendToClientAsync would try to take it a second time.
                    await SendBytesAsync(client, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(welcome, welcome.GetType(), _jsonOptions)), ct);

                    // Observers never send subscribe requests, so they get an initial status here;
                    // regular clients get theirs as the snapshot in the subscribe response.
                    if (isServiceObserver)
                    {
                        var initialStatus = new ServiceStatusMessage
                        {
                            Status = GetServiceStatus(),
                            IsKeepAlive = false,
                            Timestamp = DateTime.UtcNow
                        };
                        await SendBytesAsync(client, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(initialStatus, initialStatus.GetType(), _jsonOptions)), ct);
                    }
                }
                finally
                {
                    // Released in finally so a failed welcome send cannot leave later senders
                    // waiting on the lock.
                    client.SendLock.Release();
                }

                // One 8 KB buffer is reused for every read of this session; ReadTextMessageAsync
                // returns null when the loop should end.
                var buf = new byte[8192];

                while (webSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var json = await WebSocketHandshake.ReadTextMessageAsync(webSocket, buf, ct);
                    if (json is null)
                        break;
                    // Observer messages are read and dropped without any reply.
                    if (isServiceObserver)
                    {
                        _logger.LogDebug("Ignoring message from management service observer {ClientId}", clientId);
                        continue;
                    }
                    // Awaited, so one client's requests are handled strictly one after another in
                    // arrival order; a slow handler delays that client's next request but not
                    // other sessions.
                    await ProcessMessageAsync(client, json, ct);
                }
            }
            catch (WebSocketException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The WebSocket and cancellation exceptions above are the normal ways a session
                // ends and are not logged; anything else is logged as an error before cleanup.
                _logger.LogError(ex, "Error handling WebSocket client {ClientId}", clientId);
            }
        }
        finally
        {
            // Cleanup order: the audio level monitor is stopped and reported closed, the client's
            // support bundle file is deleted, then the session leaves its dictionary and drops out
            // of later status snapshots.
            if (client != null)
            {
                await CloseAudioLevelMonitorAsync(client, "closed");
                SupportBundleBuilder.TryDelete(client.SupportBundle?.Path);
                if (isServiceObserver)
                {
                    _serviceObservers.TryRemove(clientId, out _);
                    _logger.LogInformation("WebSocket management observer disconnected: {ClientId}", clientId);
                }
                else
                {
                    _clients.TryRemove(clientId, out _);
                    _logger.LogInformation("WebSocket client disconnected: {ClientId}", clientId);
                }
            }
        }
    }

    /// <summary>
    /// Serves plain HTTP on the same host: index page, css and js assets, and a version probe;
    /// every other path is answered with 404.
    /// </summary>
    private async Task HandleStaticRequestAsync(HttpContext context, CancellationToken ct)
    {
        // Trailing slashes are stripped first, so both / and an empty path become the empty string
        // and serve the index, and /index.html/ matches /index.html.
        var path = context.Request.Path.Value?.TrimEnd('/') ?? string.Empty;
        try
        {
            if (path == string.Empty || path.Equals("/index.html", StringComparison.OrdinalIgnoreCase))
            {
                var index = GetIndexHtml();
                // A missing or unreadable embedded page yields a 500 with a short text body
                // instead of an empty page.
                if (index is null)
                {
                    context.Response.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.WriteAsync("Server resources unavailable", ct);
                    return;
                }

                context.Response.StatusCode = (int)System.Net.HttpStatusCode.OK;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(index, ct);
                return;
            }

            // Both prefixes go to the same resource lookup, which uses only the file name.
            if (path.StartsWith("/css/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/js/", StringComparison.OrdinalIgnoreCase))
            {
                await ServeStaticResourceAsync(context, path, ct);
                return;
            }

            if (path.Equals("/api/version", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.OK;
                context.Response.ContentType = "application/json; charset=utf-8";
                // The anonymous object is camelCased by the shared options, giving properties
                // version and handshakeEnforced, the latter always true.
                var payload = JsonSerializer.Serialize(new { version = GetServiceVersion(), handshakeEnforced = true }, _jsonOptions);
                await context.Response.WriteAsync(payload, ct);
                return;
            }

            context.Response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("Not found", ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation during shutdown is swallowed above; other errors become a 500 only if
            // headers have not been sent yet, because status and content type can no longer change
            // once the response has started.
            _logger.LogError(ex, "Error serving {Path}", path);
            if (!context.Response.HasStarted && !ct.IsCancellationRequested)
            {
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync("Internal server error", ct);
            }
        }
    }

    /// <summary>
    /// Resolves an asset by file name alone: the folder part of the URL is dropped, and the first
    /// manifest resource whose name ends with a dot plus that file name is served, so for
    /// /js/app.js a resource named Some.Assembly.js.app.js matches.
    /// </summary>
    private async Task ServeStaticResourceAsync(HttpContext context, string path, CancellationToken ct)
    {
        var fileName = Path.GetFileName(path);
        // Guards against paths with no file name part, answered as 404.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("Not found", ct);
            return;
        }

        var asm = typeof(ManagementServer).Assembly;
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
        // The name match ignores case; no match is a 404.
        if (resourceName is null)
        {
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("Not found", ct);
            return;
        }

        await using var stream = asm.GetManifestResourceStream(resourceName);
        // A listed resource name can still yield a null stream; that case is also reported as 404.
        if (stream is null)
        {
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("Not found", ct);
            return;
        }

        context.Response.StatusCode = (int)System.Net.HttpStatusCode.OK;
        // Content type comes from the extension of the requested file name.
        context.Response.ContentType = MapContentType(fileName);
        await stream.CopyToAsync(context.Response.Body, ct);
    }

    /// <summary>
    /// Case-insensitive because the extension is lowercased: App.CSS maps to text/css, and an
    /// unlisted extension such as .png falls back to application/octet-stream.
    /// </summary>
    private static string MapContentType(string fileName)
    {
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Loads the index page once and caches it. The resource is the first name containing
    /// index.html anywhere, ignoring case; a missing resource, a null stream and a read error all
    /// return null and leave the cache empty, so each later request retries the load.
    /// </summary>
    private string? GetIndexHtml()
    {
        if (_indexHtmlCache is not null)
            return _indexHtmlCache;

        try
        {
            var asm = typeof(ManagementServer).Assembly;
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.Contains("index.html", StringComparison.OrdinalIgnoreCase));
            if (resourceName is null)
            {
                _logger.LogWarning("Embedded index.html not found in {Assembly}", asm.GetName().Name);
                return null;
            }

            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream is null)
                return null;

            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            _indexHtmlCache = reader.ReadToEnd();
            _logger.LogInformation("Loaded index.html from embedded resource ({Length} bytes)", _indexHtmlCache.Length);
            return _indexHtmlCache;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading index.html");
            return null;
        }
    }

    /// <summary>
    /// Serializes with the message's runtime type so properties of derived message classes are
    /// written, then sends under the client's send lock. A socket that is not open is skipped
    /// before serialization; SendBytesAsync checks again because the state can change while waiting
    /// for the lock.
    /// </summary>
    private async Task SendToClientAsync(ManagementConnectedClient client, object message, CancellationToken ct)
    {
        if (client.WebSocket.State != WebSocketState.Open)
        {
            return;
        }

        var json = JsonSerializer.Serialize(message, message.GetType(), _jsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);

        await client.SendLock.WaitAsync(ct);
        try
        {
            await SendBytesAsync(client, bytes, ct);
        }
        finally
        {
            client.SendLock.Release();
        }
    }

    /// <summary>
    /// Sends a text frame; the caller must hold the client's send lock.
    /// </summary>
    private static async Task SendBytesAsync(ManagementConnectedClient client, byte[] bytes, CancellationToken ct)
    {
        // Dropping frames for a socket that is no longer open lets callers send without first
        // checking state.
        if (client.WebSocket.State != WebSocketState.Open)
            return;

        // Each message goes out as one complete text frame.
        await client.WebSocket.SendAsync(
            new ArraySegment<byte>(bytes),
            WebSocketMessageType.Text,
            true,
            ct);
    }

    /// <summary>
    /// Turns one received text message into exactly one reply: a ResponseMessage from the
    /// dispatcher, or an error with an empty id when the request cannot be read or handling throws.
    /// </summary>
    private async Task ProcessMessageAsync(ManagementConnectedClient client, string json, CancellationToken ct)
    {
        _logger.LogTrace("Message from {ClientId}: {Json}", client.ClientId, json);

        try
        {
            var request = JsonSerializer.Deserialize<RequestMessage>(json, _jsonOptions);
            // Deserializing the JSON literal null gives a null request, answered as
            // invalid_request.
            if (request is null)
            {
                await SendErrorAsync(client, string.Empty, "invalid_request", "Invalid request format", ct);
                return;
            }

            var response = await ProcessRequestAsync(request, client, ct);
            // The response is serialized a second time only for trace logging, so this check keeps
            // that cost off the normal path.
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.LogTrace("Message to {ClientId}: {Json}", client.ClientId, JsonSerializer.Serialize(response, _jsonOptions));
            }
            await SendToClientAsync(client, response, ct);
        }
        catch (Exception ex)
        {
            // Malformed JSON lands here as a JsonException, as does any exception from a handler;
            // both produce processing_error carrying the exception text, with an empty id because
            // the request id may be unknown.
            _logger.LogError(ex, "Error processing message from {ClientId}", client.ClientId);
            await SendErrorAsync(client, string.Empty, "processing_error", ex.Message, ct);
        }
    }

    /// <summary>
    /// Dispatches on the lowercased action, so any casing from the client matches as long as the
    /// protocol constants are lowercase. Synchronous handlers run inline and asynchronous ones are
    /// awaited inside their arm; an unmatched action yields unknown_action quoting the action as
    /// sent.
    /// </summary>
    private async Task<ResponseMessage> ProcessRequestAsync(RequestMessage request, ManagementConnectedClient client, CancellationToken ct)
    {
        _logger.LogDebug("Management client {ClientId} → {Action}", client.ClientId, request.Action);
        var actionKey = request.Action.ToLowerInvariant();

        return actionKey switch
        {
            ManagementProtocol.Actions.SubscribeEvents => HandleSubscribeEvents(request, client),
            ManagementProtocol.Actions.UnsubscribeEvents => HandleUnsubscribeEvents(request, client),
            ManagementProtocol.Actions.GetStatus => HandleGetStatus(request),
            ManagementProtocol.Actions.GetHandbooks => HandleGetHandbooks(request),
            ManagementProtocol.Actions.GetBridgeProfiles => HandleGetBridgeProfiles(request),
            ManagementProtocol.Actions.GetConfiguration => HandleGetConfiguration(request),
            ManagementProtocol.Actions.StartSupportBundle => HandleStartSupportBundle(request, client),
            ManagementProtocol.Actions.GetSupportBundleChunk => HandleGetSupportBundleChunk(request, client),
            ManagementProtocol.Actions.ClearSupportBundle => HandleClearSupportBundle(request, client),
            ManagementProtocol.Actions.UpdateConfiguration => await HandleUpdateConfigurationAsync(request, client, ct),
            ManagementProtocol.Actions.StartGroup => await HandleStartGroupAsync(request, client.ClientId, ct),
            ManagementProtocol.Actions.GetLogs => HandleGetLogs(request),
            ManagementProtocol.Actions.StopGroup => await HandleStopGroupAsync(request, ct),
            ManagementProtocol.Actions.ForceStopAll => await HandleForceStopAllAsync(request, ct),
            ManagementProtocol.Actions.RemoveGroup => await HandleRemoveGroupAsync(request, ct),
            ManagementProtocol.Actions.StopRadio => await HandleStopRadioAsync(request, ct),
            ManagementProtocol.Actions.RemoveRadio => await HandleRemoveRadioAsync(request, ct),
            ManagementProtocol.Actions.ProbeRadio => await HandleProbeRadioAsync(request, ct),
            ManagementProtocol.Actions.RestartRadio => await HandleRestartRadioAsync(request, ct),
            ManagementProtocol.Actions.PowerOnRadio => await HandlePowerRadioAsync(request, true, ct),
            ManagementProtocol.Actions.PowerOffRadio => await HandlePowerRadioAsync(request, false, ct),
            ManagementProtocol.Actions.GetAvailableSerialPorts => HandleGetAvailableSerialPorts(request),
            ManagementProtocol.Actions.GetAudioDevices => await HandleGetAudioDevicesAsync(request, ct),
            ManagementProtocol.Actions.AudioCaptureStart => await HandleAudioCaptureStartAsync(request, client, ct),
            ManagementProtocol.Actions.AudioCaptureStop => await HandleAudioCaptureStopAsync(request, client),
            ManagementProtocol.Actions.TestRadio => await HandleTestRadioAsync(request, ct),
            _ => new ResponseMessage { Id = request.Id, Success = false, Error = new ErrorInfo { Code = "unknown_action", Message = "Unknown action: " + request.Action } }
        };
    }

    /// <summary>
    /// Subscribes the client to service status notifications. The response
    /// includes a full snapshot to avoid a startup notification race.
    /// </summary>
    private ResponseMessage HandleSubscribeEvents(RequestMessage request, ManagementConnectedClient client)
    {
        // Setting this flag is all a subscription is: the next poll or keepalive includes this
        // client as a recipient. The snapshot below is built separately and does not change the
        // broadcast baseline.
        client.IsSubscribed = true;
        _logger.LogInformation("Management client {ClientId} subscribed to service status notifications", client.ClientId);

        var status = GetServiceStatus();
        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new
            {
                subscribed = true,
                snapshot = status
            }
        };
    }

    /// <summary>
    /// Stops status notifications without closing the current management session.
    /// </summary>
    private ResponseMessage HandleUnsubscribeEvents(RequestMessage request, ManagementConnectedClient client)
    {
        // When the last subscribed client leaves and no observers remain, the timers stop building
        // status at all.
        client.IsSubscribed = false;
        _logger.LogInformation("Management client {ClientId} unsubscribed from service status notifications", client.ClientId);

        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new
            {
                subscribed = false
            }
        };
    }

    /// <summary>
    /// Broadcasts service status to subscribed clients and observers when it has changed.
    /// </summary>
    private void BroadcastStatusIfChanged()
    {
        // Skipping when nobody listens also leaves the baseline untouched, so the first poll after
        // someone subscribes compares against whatever was last pushed.
        if (!HasSubscribedClients())
            return;

        try
        {
            var status = GetServiceStatus();
            if (HasStatusChanged(status))
            {
                // The baseline is updated before the send starts, and the send is not awaited so
                // the timer thread returns at once; BroadcastStatusAsync logs its own failures.
                _lastBroadcastStatus = status;
                _ = BroadcastStatusAsync(status, false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting service status");
        }
    }

    /// <summary>
    /// Sends the current service status as a keepalive, changed or not.
    /// </summary>
    private void BroadcastStatusKeepalive()
    {
        if (!HasSubscribedClients())
            return;

        try
        {
            var status = GetServiceStatus();
            // A keepalive also becomes the baseline, so the next poll compares against what was
            // just sent.
            _lastBroadcastStatus = status;
            _ = BroadcastStatusAsync(status, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting service keepalive");
        }
    }

    /// <summary>
    /// Serializes the status once and sends the same bytes to every subscribed client and observer
    /// in turn, each under its send lock. Waits and sends use CancellationToken.None, so cancelling
    /// the server token does not cut a frame off half way. Sessions found closed or failing are
    /// collected and removed afterwards.
    /// </summary>
    private async Task BroadcastStatusAsync(ServiceStatus status, bool isKeepAlive)
    {
        try
        {
            var json = JsonSerializer.Serialize(new ServiceStatusMessage
            {
                Status = status,
                IsKeepAlive = isKeepAlive,
                Timestamp = DateTime.UtcNow
            }, _jsonOptions);
            var bytes = Encoding.UTF8.GetBytes(json);
            // A snapshot list, so sessions added or removed during the loop do not affect it.
            var recipients = GetSubscribedAndObserverClients();
            var deadClients = new List<(string ClientId, bool IsObserver)>();

            foreach (var client in recipients)
            {
                // A check without the lock skips sockets that are already closed.
                if (client.WebSocket.State != WebSocketState.Open)
                {
                    deadClients.Add((client.ClientId, client.IsServiceObserver));
                    continue;
                }

                try
                {
                    await client.SendLock.WaitAsync(CancellationToken.None);
                    try
                    {
                        // Checked again under the lock because the socket may have closed while
                        // waiting; the continue still passes through the finally that releases the
                        // lock.
                        if (client.WebSocket.State != WebSocketState.Open)
                        {
                            deadClients.Add((client.ClientId, client.IsServiceObserver));
                            continue;
                        }

                        await client.WebSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                        _logger.LogTrace("Service status sent to {ClientId} (keepalive: {IsKeepAlive})", client.ClientId, isKeepAlive);
                    }
                    finally
                    {
                        client.SendLock.Release();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error sending service status to {ClientId}", client.ClientId);
                    // Any send failure marks the session dead as well.
                    deadClients.Add((client.ClientId, client.IsServiceObserver));
                }
            }

            // Removing dead sessions here drops them from status and counts before their own
            // handler's finally runs; that later TryRemove then finds nothing.
            foreach (var (clientId, isObserver) in deadClients)
            {
                if (isObserver)
                    _serviceObservers.TryRemove(clientId, out _);
                else
                    _clients.TryRemove(clientId, out _);
            }

            // Only change broadcasts are logged, with counts taken after the removals.
            if (!isKeepAlive)
            {
                _logger.LogDebug("Service status broadcast to {Subscribers} subscribed clients and {Observers} observers",
                    _clients.Values.Count(c => c.IsSubscribed), _serviceObservers.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting service status (keepalive: {IsKeepAlive})", isKeepAlive);
        }
    }

    private bool HasSubscribedClients()
    {
        // Observers count as listeners unconditionally; regular clients only with IsSubscribed
        // set.
        if (!_serviceObservers.IsEmpty)
            return true;

        return _clients.Values.Any(c => c.IsSubscribed);
    }

    /// <summary>
    /// All clients that should receive subscription-gated traffic: identified clients that opted in and observers.
    /// </summary>
    private List<ManagementConnectedClient> GetSubscribedAndObserverClients()
        => [.. _clients.Values.Where(c => c.IsSubscribed), .. _serviceObservers.Values];

    /// <summary>
    /// Decides whether a poll should push by comparing only selected fields against the last pushed
    /// status. Uptime, version, paths and group names, ports and auto-start flags are not compared,
    /// so uptime advancing on every poll never triggers a push by itself; those values reach
    /// clients with the next change or keepalive.
    /// </summary>
    private bool HasStatusChanged(ServiceStatus current)
    {
        if (_lastBroadcastStatus is null)
            return true;

        if (_lastBroadcastStatus.UpdateAvailable != current.UpdateAvailable)
            return true;
        if (!string.Equals(_lastBroadcastStatus.LatestVersion, current.LatestVersion, StringComparison.Ordinal))
            return true;
        // The address list is compared in order; GetLocalIpv4Addresses sorts it, so the same set
        // of addresses compares equal.
        if (!_lastBroadcastStatus.LocalIpv4Addresses.SequenceEqual(current.LocalIpv4Addresses, StringComparer.Ordinal))
            return true;

        if (_lastBroadcastStatus.ManagementClients != current.ManagementClients)
            return true;

        if (_lastBroadcastStatus.ManagementClientList.Count != current.ManagementClientList.Count)
            return true;

        if (!ClientListsEqual(_lastBroadcastStatus.ManagementClientList, current.ManagementClientList))
            return true;

        if (_lastBroadcastStatus.Groups.Count != current.Groups.Count)
            return true;

        // Each current group is looked up in the previous list by Id, not by position.
        for (int i = 0; i < current.Groups.Count; i++)
        {
            var previous = _lastBroadcastStatus.Groups.FirstOrDefault(g => g.Id == current.Groups[i].Id);
            if (previous is null)
                return true;

            if (previous.IsRunning != current.Groups[i].IsRunning)
                return true;
            if (previous.ConnectedClients != current.Groups[i].ConnectedClients)
                return true;
            if (previous.RadioCount != current.Groups[i].RadioCount)
                return true;
            if (previous.Clients.Count != current.Groups[i].Clients.Count)
                return true;
            if (!ClientListsEqual(previous.Clients, current.Groups[i].Clients))
                return true;
            if (previous.Radios.Count != current.Groups[i].Radios.Count)
                return true;

            // Radios are likewise matched by RadioId; only connection state, frequency, mode and
            // bridge controller are compared, so a change in any other radio field does not push
            // on its own.
            foreach (var currentRadio in current.Groups[i].Radios)
            {
                var previousRadio = previous.Radios.FirstOrDefault(r => r.RadioId == currentRadio.RadioId);
                if (previousRadio is null)
                    return true;
                if (previousRadio.ConnectionState != currentRadio.ConnectionState)
                    return true;
                if (previousRadio.Frequency != currentRadio.Frequency)
                    return true;
                if (previousRadio.Mode != currentRadio.Mode)
                    return true;
                if (!string.Equals(previousRadio.BridgeControlledBy, currentRadio.BridgeControlledBy, StringComparison.Ordinal))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares two client lists element-wise.
    /// </summary>
    private static bool ClientListsEqual(List<ClientInfo> previous, List<ClientInfo> current)
    {
        // Positional comparison: the same clients in a different order count as different. Only
        // ClientId, AppName, IsSubscribed and Role are compared.
        if (previous.Count != current.Count) return false;
        for (int j = 0; j < previous.Count; j++)
        {
            if (previous[j].ClientId != current[j].ClientId)
                return false;
            if (previous[j].AppName != current[j].AppName)
                return false;
            if (previous[j].IsSubscribed != current[j].IsSubscribed)
                return false;
            if (previous[j].Role != current[j].Role)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a fresh snapshot from three sources: process and network facts, the regular client
    /// dictionary, and the configured groups merged with live group status from the group manager.
    /// The group list follows the configuration, so a configured group with no live entry shows as
    /// not running with zero clients and an empty client list.
    /// </summary>
    private ServiceStatus GetServiceStatus()
    {
        // Without a group manager every lookup below misses.
        var groupStatuses = _groupManager?.GetAllGroupStatus() ?? new Dictionary<string, GroupStatus>();
        // For radios, status holds whatever the last TryGetValue left: the group's live entry or
        // null. Configured radios keep configuration order, each taking the live RadioStatus with
        // the same id or a placeholder with only id and name; with r1 and r2 configured and only
        // r1 live, the list is the live r1 entry then a placeholder for r2.
        var config = _configManager.Configuration;

        // ManagementClients and ManagementClientList cover only regular clients, so observers
        // never appear in either; LocalAddress is the machine name, a colon and the bound port.
        return new ServiceStatus
        {
            Version = GetServiceVersion(),
            UpdateAvailable = _updateCheckState?.UpdateAvailable ?? false,
            LatestVersion = _updateCheckState?.LatestVersion,
            Uptime = GetUptime(),
            ManagementPort = Port,
            LocalAddress = $"{Environment.MachineName}:{Port}",
            LocalIpv4Addresses = GetLocalIpv4Addresses(),
            ManagementClients = _clients.Count,
            ManagementClientList = _clients.Values
                .Select(BuildClientInfo)
                .ToList(),
            HandbooksPath = _runtimePaths.HandbooksPath,
            ConfigurationFile = _configManager.ConfigurationFilePath,
            LogPath = _runtimePaths.LogPath,
            SupportedBridgeProfiles = LORVOLIA.Core.Infrastructure.BridgeProfileCatalog.SupportedProfiles.ToList(),
            Groups = config.Groups.Select(g => new GroupInfo
            {
                Id = g.Id,
                Name = g.Name,
                ControlPort = g.ControlPort,
                AutoStart = g.AutoStart,
                IsRunning = groupStatuses.TryGetValue(g.Id, out var status) && status.IsRunning,
                ConnectedClients = groupStatuses.TryGetValue(g.Id, out status) ? status.ConnectedClients : 0,
                RadioCount = g.Radios.Count,
                Clients = groupStatuses.TryGetValue(g.Id, out status) ? status.Clients : [],
                Radios = g.Radios.Select(r => status?.Radios.Find(s => s.RadioId == r.Id)
                    ?? new RadioStatus { RadioId = r.Id, RadioName = r.Name }).ToList()
            }).ToList()
        };
    }

    private static List<string> GetLocalIpv4Addresses()
    {
        try
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(addr => addr.Address)
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip.ToString())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(ip => ip, StringComparer.Ordinal)
                .ToList();

            return addresses;
        }
        catch (NetworkInformationException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Returns the same kind of snapshot a broadcast carries, built on demand.
    /// </summary>
    private ResponseMessage HandleGetStatus(RequestMessage request)
    {
        var status = GetServiceStatus();
        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = status
        };
    }

    private ResponseMessage HandleGetHandbooks(RequestMessage request)
    {
        var handbooks = _handbookRepository.GetAvailableHandbooks();
        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new { handbooks }
        };
    }

    /// <summary>
    /// Returns the live configuration object itself, serialized in full with the shared options.
    /// </summary>
    private ResponseMessage HandleGetConfiguration(RequestMessage request)
    {
        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = _configManager.Configuration
        };
    }

    private ResponseMessage HandleStartSupportBundle(RequestMessage request, ManagementConnectedClient client)
    {
        if (client.IsServiceObserver)
            return BuildErrorResponse(request, "Service observers cannot create support bundles");

        // Each client holds at most one bundle: any earlier file is deleted before a new one is
        // built, and the lease is kept on the client until it is cleared or the session ends, when
        // its file is deleted.
        SupportBundleBuilder.TryDelete(client.SupportBundle?.Path);
        var lease = _supportBundleBuilder.Create();
        client.SupportBundle = lease;
        _logger.LogInformation("Support bundle saved for {ClientId}, {Bytes} bytes", client.ClientId, lease.Length);
        // chunkBytes tells the client a chunk size of 262144 bytes, which is 256 KiB.
        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new
            {
                length = lease.Length,
                sha256 = lease.Sha256,
                chunkBytes = 262144
            }
        };
    }

    private ResponseMessage HandleClearSupportBundle(RequestMessage request, ManagementConnectedClient client)
    {
        if (client.IsServiceObserver)
            return BuildErrorResponse(request, "Service observers cannot clear support bundles");

        // Deletes the file and forgets the lease; clearing when no bundle exists still succeeds.
        SupportBundleBuilder.TryDelete(client.SupportBundle?.Path);
        client.SupportBundle = null;
        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new { cleared = true }
        };
    }

    /// <summary>
    /// Every error built here uses the code unsupported.
    /// </summary>
    private static ResponseMessage BuildErrorResponse(RequestMessage request, string message)
        => new()
        {
            Id = request.Id,
            Success = false,
            Error = new ErrorInfo { Code = "unsupported", Message = message }
        };

    /// <summary>
    /// Logs each group's bridge profile and radios after a configuration change.
    /// </summary>
    private void LogAppliedGroups(LorvoLiaConfiguration configuration)
    {
        // Radios with blank ids are left out of the id list but still counted, so three radios
        // with one blank id log as 3 radios followed by two ids; a null profile logs as default.
        // Failures are downgraded to a warning so logging never fails the configuration change.
        try
        {
            foreach (var group in configuration.Groups)
            {
                var radioIds = group.Radios
                    .Where(r => !string.IsNullOrWhiteSpace(r.Id))
                    .Select(r => r.Id)
                    .ToList();
                _logger.LogInformation("Group {GroupId}: profile {Profile}, {RadioCount} radios ({Radios})",
                    group.Id, group.BridgeProfile ?? "default", group.Radios.Count, string.Join(", ", radioIds));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error logging applied groups");
        }
    }

    /// <summary>
    /// Rejects a management port change when the requested port cannot be bound.
    /// </summary>
    private ErrorInfo? GetPortChangeRejection(LorvoLiaConfiguration candidate)
    {
        // Returns null, meaning no objection, when the server is not bound yet, the port is
        // unchanged, the bind address cannot be resolved, the probe reports the port free, or the
        // check itself throws. Only a failed probe yields port_unavailable: with 8080 bound and
        // 8081 requested but taken, the save is rejected with the probe's reason.
        try
        {
            var requestedPort = candidate.Hub.ManagementPort;
            if (Port <= 0 || requestedPort == Port)
                return null;

            if (!BindAddresses.TryResolve(candidate.Hub.BindAddress, out var address))
                return null;

            if (PortAvailabilityProbe.TryProbe(address, requestedPort, out var reason, _logger))
                return null;

            _logger.LogWarning("Rejecting configuration save: management port {RequestedPort} unavailable (bound port {BoundPort}): {Reason}",
                requestedPort, Port, reason);
            return new ErrorInfo
            {
                Code = "port_unavailable",
                Message = $"Management port {requestedPort} is not available: {reason}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking management port availability");
            return null;
        }
    }

    private ErrorInfo? GetConfigurationRejection(LorvoLiaConfiguration candidate)
    {
        // Without a group manager there is no live state to check against, so every candidate
        // passes; otherwise ConfigurationChangePolicy judges current against candidate using the
        // live group status.
        if (_groupManager is null)
            return null;

        var groupStatuses = _groupManager.GetAllGroupStatus();
        return ConfigurationChangePolicy.Validate(_configManager.Configuration, candidate, groupStatuses);
    }

    /// <summary>
    /// Management password and each group's password both authenticate. Any change
    /// to either breaks every existing connection.
    /// </summary>
    internal static bool ConfigurationChangesPasswords(LorvoLiaConfiguration current, LorvoLiaConfiguration candidate)
    {
        // Checked first: any change to the management password, including from blank to set,
        // counts.
        if (!PasswordsMatch(current.Hub.ManagementPassword, candidate.Hub.ManagementPassword))
            return true;

        // Group ids are matched ignoring case. A group new in the candidate is compared against
        // null, so it only counts as a change if it requires a password: adding group B without a
        // required password leaves both sides without a secret and matches.
        var existing = current.Groups.ToDictionary(g => g.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var group in candidate.Groups)
        {
            existing.TryGetValue(group.Id, out var previous);
            if (!AuthenticationMatches(previous?.Authentication, group.Authentication))
                return true;
        }

        // Last, removing any existing group counts as a change, even one that required no
        // password.
        return current.Groups.Any(g => candidate.Groups.All(c => !string.Equals(c.Id, g.Id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The password only counts as a credential while the group requires one.
    /// </summary>
    private static bool AuthenticationMatches(AuthenticationSettings? left, AuthenticationSettings? right)
    {
        // Both required flags must agree first; a password is compared only on a side that
        // requires one. With neither side requiring a password, stored values x and y still match
        // because both secrets become null.
        var leftRequired = AuthenticationRules.IsGroupPasswordRequired(left);
        var rightRequired = AuthenticationRules.IsGroupPasswordRequired(right);
        if (leftRequired != rightRequired)
            return false;

        var leftSecret = leftRequired ? left?.Password : null;
        var rightSecret = rightRequired ? right?.Password : null;
        return PasswordsMatch(leftSecret, rightSecret);
    }

    /// <summary>
    /// Ordinal comparison after normalization, so passwords differing only in letter case differ,
    /// while null, empty and whitespace-only are all equal.
    /// </summary>
    private static bool PasswordsMatch(string? left, string? right)
        => string.Equals(NormalizePassword(left), NormalizePassword(right), StringComparison.Ordinal);

    private static string? NormalizePassword(string? password)
        => string.IsNullOrWhiteSpace(password) ? null : password;

    /// <summary>
    /// Whether the client's address is a loopback address.
    /// </summary>
    internal static bool IsLocalClient(ManagementConnectedClient client)
        => IPAddress.TryParse(client.RemoteEndpoint, out var ip) && IPAddress.IsLoopback(ip);

    private void ApplyLogLevel(string level)
    {
        // The callback does the real work; its failures are logged as warnings, and the success
        // message is written only after it returns.
        if (_applyLogLevel == null)
            return;

        try
        {
            _applyLogLevel(level);
            _logger.LogInformation("Log level set to {Level}", level);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not apply log level {Level}", level);
        }
    }

    private static string? NormalizeLogLevel(string level)
    {
        // Trims and lowercases, then maps aliases to one short name: " Information " becomes info
        // and Warning becomes warn; any other text returns null.
        return level.Trim().ToLowerInvariant() switch
        {
            "trace" => "trace",
            "debug" => "debug",
            "info" or "information" => "info",
            "warn" or "warning" => "warn",
            "error" => "error",
            "fatal" => "fatal",
            _ => null
        };
    }

    private ResponseMessage HandleGetAvailableSerialPorts(RequestMessage request)
    {
        // Ports are listed in name order using the default string comparison. An exception while
        // listing keeps the ports already added and still answers with success.
        var ports = new List<PortInfo>();
        try
        {
            foreach (var portName in SerialPort.GetPortNames().OrderBy(p => p))
            {
                ports.Add(new PortInfo
                {
                    Name = portName,
                    Description = GetPortDescription(portName),
                    InUse = IsPortInUse(portName)
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting available serial ports");
        }

        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new { ports }
        };
    }

    /// <summary>
    /// The description is just the port name itself.
    /// </summary>
    private string GetPortDescription(string portName) => portName;

    private bool IsPortInUse(string portName)
    {
        // A port is in use when any radio in any configured group has connection type serial and
        // names this port, ignoring case; whether the group is running plays no part.
        foreach (var group in _configManager.Configuration.Groups)
        {
            foreach (var radio in group.Radios)
            {
                if (radio.Connection.Type == "serial"
                    && (radio.Connection.SerialPort?.Equals(portName, StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private async Task<ResponseMessage> HandleGetAudioDevicesAsync(RequestMessage request, CancellationToken ct)
    {
        var devices = new List<AudioDeviceInfo>();
        if (_audioDeviceEnumerator is null)
        {
            // Platforms without a provider get an empty list rather than an error,
            // so the UI degrades gracefully.
            return new ResponseMessage
            {
                Id = request.Id,
                Success = true,
                Result = new { devices }
            };
        }

        try
        {
            // Devices already configured for a radio are flagged as in use.
            var claimedIds = CollectConfiguredDeviceIds();
            // The pair from ResolveSelectedSerialPort feeds the Suggested flag and its reason text
            // in ToWireInfo.
            var (radioContainerId, radioPortName) = ResolveSelectedSerialPort(request);

            // Capture devices are listed before render devices. An enumeration error keeps what
            // was added so far and still reports success.
            foreach (var d in await _audioDeviceEnumerator.EnumerateCaptureDevicesAsync(ct))
                devices.Add(ToWireInfo(d, claimedIds, radioContainerId, radioPortName));

            foreach (var d in await _audioDeviceEnumerator.EnumerateRenderDevicesAsync(ct))
                devices.Add(ToWireInfo(d, claimedIds, radioContainerId, radioPortName));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error enumerating audio devices");
        }

        return new ResponseMessage
        {
            Id = request.Id,
            Success = true,
            Result = new { devices }
        };
    }

    internal static string? ResolveRadioSerialPort(LorvoLiaConfiguration config, string? groupId, string? radioId)
    {
        // Returns the serial port of the named radio, or null when either id is empty, the group
        // or radio is not found, or the connection is not serial. Ids match exactly; the type
        // matches ignoring case.
        if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(radioId))
            return null;

        var group = config.Groups.FirstOrDefault(g => g.Id == groupId);
        var radio = group?.Radios.FirstOrDefault(r => r.Id == radioId);
        return radio?.Connection?.Type?.Equals("serial", StringComparison.OrdinalIgnoreCase) == true
            ? radio.Connection.SerialPort
            : null;
    }

    private async Task CompleteAudioDeviceIdentityAsync(LorvoLiaConfiguration config, CancellationToken ct)
    {
        // Fills missing device identity fields in the given configuration object in place; without
        // an enumerator nothing happens, and enumeration errors are only logged.
        if (_audioDeviceEnumerator is null)
            return;

        try
        {
            var captureDevices = await _audioDeviceEnumerator.EnumerateCaptureDevicesAsync(ct);
            var renderDevices = await _audioDeviceEnumerator.EnumerateRenderDevicesAsync(ct);
            var completed = CompleteAudioDeviceIdentity(config, captureDevices, renderDevices);
            if (completed > 0)
                _logger.LogInformation("Completed audio device identity for {Count} radio endpoints", completed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error completing audio device identity");
        }
    }

    /// <summary>
    /// Fills blank identity fields (name, hardware id, location) of each configured radio's
    /// capture and render endpoint from the enumerated device with the same id, returning how
    /// many endpoints were updated. Values already set are never replaced.
    /// </summary>
    internal static int CompleteAudioDeviceIdentity(
        LorvoLiaConfiguration config,
        IReadOnlyList<LORVOLIA.Core.Audio.AudioDeviceDescriptor> captureDevices,
        IReadOnlyList<LORVOLIA.Core.Audio.AudioDeviceDescriptor> renderDevices)
    {
        // Counts endpoints, not radios: a radio whose capture and render entries both gain a field
        // adds 2. The name is filled whenever blank, taking the device's FriendlyName as is, while
        // hardware id and location are copied only when the device has one.
        int completed = 0;

        foreach (var radio in config.Groups.SelectMany(g => g.Radios))
        {
            // A radio without a device id, or whose id matches no enumerated device, is skipped
            // for that direction.
            var capture = FindDeviceById(captureDevices, radio.AudioCaptureDeviceId);
            if (capture is not null)
            {
                bool changed = false;
                if (string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceName))
                {
                    radio.AudioCaptureDeviceName = capture.FriendlyName;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceHardwareId)
                    && !string.IsNullOrWhiteSpace(capture.HardwareId))
                {
                    radio.AudioCaptureDeviceHardwareId = capture.HardwareId;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceLocation)
                    && !string.IsNullOrWhiteSpace(capture.LocationId))
                {
                    radio.AudioCaptureDeviceLocation = capture.LocationId;
                    changed = true;
                }
                if (changed) completed++;
            }

            var render = FindDeviceById(renderDevices, radio.AudioRenderDeviceId);
            if (render is not null)
            {
                bool changed = false;
                if (string.IsNullOrWhiteSpace(radio.AudioRenderDeviceName))
                {
                    radio.AudioRenderDeviceName = render.FriendlyName;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(radio.AudioRenderDeviceHardwareId)
                    && !string.IsNullOrWhiteSpace(render.HardwareId))
                {
                    radio.AudioRenderDeviceHardwareId = render.HardwareId;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(radio.AudioRenderDeviceLocation)
                    && !string.IsNullOrWhiteSpace(render.LocationId))
                {
                    radio.AudioRenderDeviceLocation = render.LocationId;
                    changed = true;
                }
                if (changed) completed++;
            }
        }

        return completed;
    }

    internal static AudioDeviceInfo ToWireInfo(
        LORVOLIA.Core.Audio.AudioDeviceDescriptor descriptor,
        HashSet<string> claimedIds,
        string? radioContainerId,
        string? radioPortName)
    {
        // A device is suggested only when both container ids are present and equal ignoring case;
        // the reason text then names the selected radio's port.
        bool isSuggested = descriptor.ContainerId is not null
                           && radioContainerId is not null
                           && string.Equals(descriptor.ContainerId, radioContainerId, StringComparison.OrdinalIgnoreCase);
        // Maps the descriptor to wire strings: capture becomes input and anything else output, an
        // unlisted state reads not_present, and a mix format of 48000 Hz with 2 channels becomes
        // 48000 Hz × 2 ch. InUseByLorvoLia is an exact id match against the configured ids.
        return new AudioDeviceInfo
        {
            Id = descriptor.Id,
            Direction = descriptor.Direction == LORVOLIA.Core.Audio.AudioDeviceDirection.Capture ? "input" : "output",
            FriendlyName = descriptor.FriendlyName,
            AdapterName = descriptor.AdapterName,
            State = descriptor.State switch
            {
                LORVOLIA.Core.Audio.AudioDeviceState.Active => "active",
                LORVOLIA.Core.Audio.AudioDeviceState.Disabled => "disabled",
                LORVOLIA.Core.Audio.AudioDeviceState.NotPresent => "not_present",
                LORVOLIA.Core.Audio.AudioDeviceState.Unplugged => "unplugged",
                _ => "not_present",
            },
            IsDefault = descriptor.IsDefault,
            HardwareId = descriptor.HardwareId,
            Location = descriptor.LocationId,
            MixFormat = descriptor.MixFormat is { } f
                ? $"{f.SampleRateHz} Hz × {f.Channels} ch"
                : null,
            Suggested = isSuggested,
            SuggestionReason = isSuggested ? $"on same subcomponent as selected radio ({radioPortName})" : null,
            InUseByLorvoLia = claimedIds.Contains(descriptor.Id),
        };
    }

    private HashSet<string> CollectConfiguredDeviceIds()
    {
        // Ordinal set of every capture and render id named by any radio in the current
        // configuration, skipping empty ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in _configManager.Configuration.Groups)
        {
            foreach (var radio in group.Radios)
            {
                if (!string.IsNullOrEmpty(radio.AudioCaptureDeviceId)) ids.Add(radio.AudioCaptureDeviceId);
                if (!string.IsNullOrEmpty(radio.AudioRenderDeviceId)) ids.Add(radio.AudioRenderDeviceId);
            }
        }

        return ids;
    }

    internal static AudioDeviceDescriptor? FindDeviceById(IReadOnlyList<AudioDeviceDescriptor> devices, string? id)
    {
        // A blank id never matches; otherwise the first device with exactly the same id is
        // returned.
        if (string.IsNullOrWhiteSpace(id)) return null;

        return devices.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));
    }

    private async Task<ResponseMessage> HandleAudioCaptureStopAsync(RequestMessage request, ManagementConnectedClient client)
    {
        // Succeeds whether or not a monitor was running; when one was, the client also receives an
        // inactive level message with reason closed.
        await CloseAudioLevelMonitorAsync(client, "closed");

        return new ResponseMessage
        {
            Id = request.Id,
            Success = true
        };
    }

    private void PublishAudioLevel(ManagementConnectedClient requester, AudioLevelMonitorSession session, AudioBuffer buffer)
    {
        try
        {
            // Buffers arriving after the session is cancelled produce no message.
            if (session.Cts.IsCancellationRequested)
                return;

            var message = new AudioLevelMessage
            {
                DeviceId = session.DeviceId,
                PeakLevel = ComputePeakLevel(buffer),
                Active = true
            };
            // Not awaited, so the caller is not held up by the send. The continuation runs only
            // when the send task faults; a send cancelled through the session token ends as
            // cancelled and is not logged.
            _ = SendToClientAsync(requester, message, session.Cts.Token)
                .ContinueWith(
                    t => _logger.LogDebug(t.Exception, "Error sending audio level to client {ClientId}", requester.ClientId),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending audio level to client {ClientId}", requester.ClientId);
        }
    }

    internal static double ComputePeakLevel(AudioBuffer buffer)
    {
        var span = buffer.Data.Span;
        var peak = 0;

        for (int i = 0; i + 1 < span.Length; i += 2)
        {
            // Samples are read as 16-bit little-endian signed PCM, two bytes each; a trailing odd
            // byte is skipped. Math.Abs on the short widened to int gives 0..32768, because -32768
            // becomes 32768 as an int, so the result never overflows.
            int sample = Math.Abs((int)(short)(span[i] | (span[i + 1] << 8)));
            if (sample > peak)
            {
                peak = sample;
            }
        }

        // Scales to 0..1: a peak of 16384 gives 0.5, a sample of -32768 gives 1.0, and an empty or
        // one-byte buffer gives 0.
        return peak / 32768.0;
    }

    private async Task CloseAudioLevelMonitorAsync(ManagementConnectedClient requester, string reason)
    {
        AudioLevelMonitorSession? session;

        // The session is taken and cleared under the gate, so when a stop request and a disconnect
        // race, only one of them gets it and the other returns at once.
        lock (requester.AudioLevelMonitorGate)
        {
            session = requester.AudioLevelMonitor;
            requester.AudioLevelMonitor = null;
        }

        if (session is null)
            return;

        // Cancelling first stops PublishAudioLevel from sending further levels while the source is
        // being stopped.
        if (!session.Cts.IsCancellationRequested)
            session.Cts.Cancel();

        try
        {
            // A failing stop is only logged, so disposal and the closing message still happen.
            await session.Source.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error stopping capture meter for {DeviceId}", session.DeviceId);
        }

        await session.Source.DisposeAsync();
        session.Cts.Dispose();

        try
        {
            var message = new AudioLevelMessage
            {
                DeviceId = session.DeviceId,
                Active = false,
                Reason = reason
            };
            // The closing message carries Active false and the reason; on a socket that has
            // already closed, SendToClientAsync returns without sending.
            await SendToClientAsync(requester, message, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error sending meter state for {ClientId}", requester.ClientId);
        }
    }

    private async Task SendErrorAsync(ManagementConnectedClient client, string id, string code, string message, CancellationToken ct)
    {
        var errorResponse = new ResponseMessage
        {
            Id = id,
            Success = false,
            Error = new ErrorInfo { Code = code, Message = message }
        };
        await SendToClientAsync(client, errorResponse, ct);
    }

    private static T GetPayloadValue<T>(Dictionary<string, object>? payload, string key, T defaultValue)
    {
        // Reads a typed value from a request payload. A missing payload or key gives the default;
        // a value already of type T is returned as is.
        if (payload is null || !payload.TryGetValue(key, out var value))
            return defaultValue;

        if (value is T typed)
            return typed;

        // Values from System.Text.Json arrive as JsonElement; long, int, bool, string and
        // JsonElement are read from it directly. These reads sit outside the try, so a JSON kind
        // that does not fit, such as a string where an int is asked for, throws to the caller. A
        // JSON null read as string becomes an empty string.
        if (value is JsonElement element)
        {
            if (typeof(T) == typeof(long))
                return (T)(object)element.GetInt64();
            if (typeof(T) == typeof(int))
                return (T)(object)element.GetInt32();
            if (typeof(T) == typeof(bool))
                return (T)(object)element.GetBoolean();
            if (typeof(T) == typeof(string))
                return (T)(object)(element.GetString() ?? string.Empty);
            if (typeof(T) == typeof(JsonElement))
                return (T)(object)element;
        }

        // Every other case goes through Convert.ChangeType, and failures return the default; a
        // JsonElement asked for as double ends here and yields the default, since JsonElement does
        // not implement IConvertible.
        try
        {
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            return defaultValue;
        }
    }

    private static TimeSpan GetUptime()
    {
        // Time since the current process started, both sides in UTC.
        return DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime();
    }

    /// <summary>Assembly informational string (e.g. semver + commit metadata).</summary>
    private static string GetServiceVersion()
    {
        try
        {
            // Prefers the entry assembly's informational version, then its assembly version, then
            // unknown. Being static it has no injected logger, so failures go to an NLog class
            // logger.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
                return info;
            return asm.GetName().Version?.ToString() ?? "unknown";
        }
        catch (Exception ex)
        {
            NLog.LogManager.GetCurrentClassLogger().Warn(ex, "Error calculating version");
            return "unknown";
        }
    }
}
