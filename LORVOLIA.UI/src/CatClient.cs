using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LORVOLIA.Contracts.Handbook;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Management;

public sealed partial class CatClient : IDisposable
{
    public volatile bool IsReceiving;
    private readonly ILogger<CatClient>? _logger;

    public CatClient(ILogger<CatClient>? logger = null)
    {
        _logger = logger;
    }
    private ClientWebSocket? _webSocket;
    private CancellationTokenSource? _cts;
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pendingRequests = new();
    private Task? _receiveTask;
    private bool _isReady;

    private string? _serverHost;
    private string? _vbanPort;
    private string? _guestKey;

    private int _heartbeatCount = 0;
    private List<string> _subscribedTopics = new List<string>();
    private IReadOnlyList<string> _activeTopics = Array.Empty<string>();
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<string>? ErrorOccurred;
    public event EventHandler<ServiceStatus>? ServiceStatusReceived;
    public event EventHandler<AudioLevelMessage>? AudioLevelReceived;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
    };
    /// <summary>
    /// Reads one complete text frame during the handshake, before the receive loop runs. Binary
    /// frames are dropped, and a Close frame fails the handshake. The call gives up when the
    /// timeout passes or the client is torn down.
    /// </summary>
    private async Task<string> ReceiveMessageAsync(TimeSpan timeout)
    {
        byte[] buffer = new byte[16384];
        var messageBuilder = new StringBuilder();

        using var callCts = new CancellationTokenSource(timeout);
        // Linking to _cts lets ConnectAsync or Dispose abort a pending handshake read, and the
        // timeout still applies as well.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(callCts.Token, _cts!.Token);
        while (true)
        {
            var result = await _webSocket!.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new InvalidOperationException(ResourceStrings.dtm(1061414231));

            // A text message may come in several frames, so the fragments are collected until
            // EndOfMessage. Each fragment is decoded on its own, so a multi-byte character split
            // across frames can decode wrongly.
            if (result.MessageType == WebSocketMessageType.Text)
            {
                messageBuilder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (result.EndOfMessage)
                {
                    return messageBuilder.ToString();
                }
            }
            else if (result.MessageType == WebSocketMessageType.Binary)
            {
                // Binary payloads are not valid handshake replies. The builder is cleared at the
                // end of each one and reading goes on.
                if (result.EndOfMessage)
                {
                    messageBuilder.Clear();
                }
                continue;
            }
        }
    }
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _webSocket?.Dispose();
        _sendLock.Dispose();
    }

    /// <summary>
    /// Sends one request tagged with a fresh id and waits for the reply carrying that id. The
    /// receive loop completes the matching entry in _pendingRequests. Without a timeout the wait is
    /// 10 seconds, and it also ends when _cts is cancelled.
    /// </summary>
    public async Task<T> SendRequestAsync<T>(
        string command,
        Dictionary<string, object>? payload,
        TimeSpan? timeout = null)
    {
        if (!IsConnected())
        {
            throw new InvalidOperationException(ResourceStrings.dtm(1061413386));
        }

        var requestId = Guid.NewGuid().ToString();

        // The entry is registered before sending, so a reply that arrives very quickly still finds
        // its waiter.
        var responseTcs = new TaskCompletionSource<JsonElement>();
        _pendingRequests[requestId] = responseTcs;

        try
        {

            // ClientWebSocket allows only one send at a time, so every outgoing frame goes through
            // _sendLock. This covers the hello message as well.
            await _sendLock.WaitAsync();
            try
            {
                var request = new RequestMessage
                {
                    Id = requestId,
                    Action = command,
                    Params = payload
                };

                var requestString = JsonSerializer.Serialize(request, JsonOptions);

                _logger?.LogDebug(ResourceStrings.dtm(1061413489), command);

                var requestBytes = Encoding.UTF8.GetBytes(requestString);
                await _webSocket!.SendAsync(
                    new ArraySegment<byte>(requestBytes),
                    WebSocketMessageType.Text,
                    true,
                    _cts!.Token);
            }
            finally
            {
                _sendLock.Release();
            }

            var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(10);

            using var timeoutCts = new CancellationTokenSource(effectiveTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                timeoutCts.Token,
                _cts!.Token);

            var responseTask = responseTcs.Task;
            // This delay never finishes on its own. It ends only when the timeout fires or _cts is
            // cancelled, so on disconnect the caller gets a TimeoutException rather than an
            // OperationCanceledException.
            var timeoutTask = Task.Delay(Timeout.Infinite, linkedCts.Token);

            var completedTask = await Task.WhenAny(responseTask, timeoutTask);

            if (completedTask == timeoutTask)
            {
                throw new TimeoutException(ResourceStrings.dtm(1061413468) + command + ResourceStrings.dtm(1061413539));
            }

            // The response task has already finished here, so this await returns its element or
            // rethrows the error set on it.
            var element = await responseTask;

            // A reply counts as a failure only when the success flag is present and false. A reply
            // without that flag is treated as a success.
            if (element.TryGetProperty(ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Success)), out var successProp) && !successProp.GetBoolean())
            {
                if (element.TryGetProperty(ResourceStrings.dtm(1061413564), out var availableProp) &&
                    availableProp.ValueKind == JsonValueKind.Array)
                {
                    var available = availableProp
                        .EnumerateArray()
                        .Select(x => x.TryGetProperty(ResourceStrings.dtm(1061408153), out var n) ? n.GetString() : null)
                        .Where(n => n != null)
                        .ToList();

                    // When the failure lists available entries, their names are joined into the
                    // message and no code is sent. An empty list falls through to the general
                    // error handling below.
                    if (available.Count > 0)
                    {
                        throw new RemoteException(null, string.Join(ResourceStrings.dtm(1061413505), available)) { Operation = command };
                    }
                }

                string error = ResourceStrings.dtm(1061413514);
                string? code = null;
                if (element.TryGetProperty(ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Error)), out var errorElement))
                {
                    if (errorElement.TryGetProperty(ProtocolNames.Of<ErrorInfo>(nameof(ErrorInfo.Message)), out var messageProp))
                    {
                        error = messageProp.GetString() ?? error;
                    }
                    if (errorElement.TryGetProperty(ProtocolNames.Of<ErrorInfo>(nameof(ErrorInfo.Code)), out var codeProp))
                    {
                        code = codeProp.GetString();
                    }
                }
                throw new RemoteException(code, error) { Operation = command };
            }

            // A success reply with no data property returns default(T), which is null for
            // reference types. Callers must handle that case.
            if (element.TryGetProperty(ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Result)), out var dataProp))
            {
                // GetRawText re-parses the data property with JsonOptions, so property names match
                // regardless of letter case.
                return JsonSerializer.Deserialize<T>(dataProp.GetRawText(), JsonOptions)!;
            }

            return default!;
        }
        finally
        {
            _pendingRequests.TryRemove(requestId, out _);
        }
    }
    public sealed class ServiceOption
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool InUse { get; set; }
        public override string ToString() => Name;
    }
    private sealed class HandbookSummaryHolder
    {
        private HandbookSummary[] _entries = Array.Empty<HandbookSummary>();
    }
    private sealed class AudioDeviceHolder
    {
        private AudioDeviceInfo[] _devices = Array.Empty<AudioDeviceInfo>();
    }
    private sealed class FileManifest
    {
        public long Length { get; set; }
        public string Sha256 { get; set; } = string.Empty;
        public int ChunkSize { get; set; }
    }
    private sealed class TextHolder
    {
        private string _text = string.Empty;
    }
    private sealed class ServiceOptionHolder
    {
        private ServiceOption[] _options = Array.Empty<ServiceOption>();
    }
    private sealed class ServiceStatusHolder
    {
        private bool _success;
        private ServiceStatus? _status;
    }
    private sealed class ByteHolder
    {
        public byte[]? Bytes { get; set; }
    }

    private async Task SendHelloAsync()
    {
        // The version comes from the informational version of the entry assembly, with a fixed
        // fallback when that is unavailable. The server checks the version against the protocol
        // named in the greeting.
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? ResourceStrings.dtm(1061418540);
        _logger?.LogInformation(ResourceStrings.dtm(1061413606), version);

        var hello = new HelloMessage
        {
            ProtocolVersion = ProtocolConstants.Version,
            AppName = ResourceStrings.dtm(1061418619),
            AppVersion = version,
            Auth = string.IsNullOrEmpty(fdm) ? null : HelloAuthProof.Create(fdm, DateTime.UtcNow)
        };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(hello, JsonOptions));

        await _sendLock.WaitAsync();
        try
        {
            await _webSocket!.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts!.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// This replaces any earlier socket and token source. The order of the steps matters: connect,
    /// send the hello, check the reply, and only then start the receive loop. The handshake reply
    /// must be read by ReceiveMessageAsync before the loop begins taking frames.
    /// </summary>
    public async Task ConnectAsync(string host, int port, string? accessToken = null)
    {
        try
        {
            _logger?.LogInformation(ResourceStrings.dtm(1061419139), host, port);

            IsReceiving = false;

            _webSocket?.Dispose();
            _cts?.Cancel();
            _cts?.Dispose();
            _webSocket = new ClientWebSocket();
            _cts = new CancellationTokenSource();
            _isReady = false;

            // A null token keeps the one from an earlier connect, so reconnecting does not clear
            // the stored credential.
            fdm = accessToken ?? fdm;

            var uri = new UriBuilder(Uri.UriSchemeWs, host, port).Uri;
            await _webSocket.ConnectAsync(uri, _cts.Token);
            _logger?.LogInformation(ResourceStrings.dtm(1061407828));

            await SendHelloAsync();
            await ValidateHandshakeAsync();

            // The loop is started but not awaited. It runs until the socket closes or _cts is
            // cancelled.
            _receiveTask = ReceiveLoopAsync(_cts.Token);

            await SubscribeEventsAsync();

            _logger?.LogInformation(ResourceStrings.dtm(1061419256));
            ConnectionStateChanged?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            _webSocket?.Abort();
            _webSocket?.Dispose();
            _webSocket = null;
            _isReady = false;
            _logger?.LogError(ex, ResourceStrings.dtm(1061419304));
            ErrorOccurred?.Invoke(this, ResourceStrings.dtm(1061408032) + ex.Message);
            throw;
        }
    }

    public async Task SendHeartbeatAsync()
    {
        try
        {
            await SubscribeEventsAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, ResourceStrings.dtm(1061413772));
        }
    }

    public async Task DisconnectAsync()
    {
        _logger?.LogInformation(ResourceStrings.dtm(1061419283));
        IsReceiving = true;

        try
        {
            // The call to UnsubscribeEventsAsync is made only while the session is ready and open. Its failure is
            // ignored so that the close step still runs.
            if (_isReady && _webSocket?.State == WebSocketState.Open)
            {
                try
                {
                    await UnsubscribeEventsAsync();
                }
                catch { }
            }

            _isReady = false;

            if (_webSocket?.State == WebSocketState.Open)
            {
                // The close handshake is limited to 2 seconds, so a peer that does not answer
                // cannot stall the disconnect.
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, ResourceStrings.dtm(1061408096), closeCts.Token);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, ResourceStrings.dtm(1061408123));
        }
        finally
        {
            // Cancellation is placed in finally so the receive loop and any waiting requests
            // always stop. ConnectionStateChanged(false) is then raised even if closing failed.
            _cts?.Cancel();

            ConnectionStateChanged?.Invoke(this, false);
        }
    }

    /// <summary>
    /// Reads whole text messages and passes each one to HandleFrame. Frame type is not checked here, so
    /// binary frames are decoded as UTF-8 text.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        StringBuilder messageBuilder = new StringBuilder();
        byte[] buffer = new byte[16384];

        try
        {
            while (!cancellationToken.IsCancellationRequested &&
                   _webSocket?.State == WebSocketState.Open)
            {
                // The builder is reused across messages and cleared at the start of each one.
                messageBuilder.Clear();
                WebSocketReceiveResult result;
                do
                {
                    var segment = new ArraySegment<byte>(buffer);
                    result = await _webSocket!.ReceiveAsync(segment, cancellationToken);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger?.LogInformation(ResourceStrings.dtm(1061414381));
                        // A Close frame from the peer ends the loop quietly. The finally block
                        // still runs.
                        return;
                    }

                    messageBuilder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                var jsonMessage = messageBuilder.ToString();
                HandleFrame(jsonMessage);
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug(ResourceStrings.dtm(1061414348));
        }
        catch (WebSocketException ex)
        {
            _logger?.LogWarning(ex, ResourceStrings.dtm(1061406810));
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, ResourceStrings.dtm(1061406848));
            ErrorOccurred?.Invoke(this, ResourceStrings.dtm(1061413409) + ex.Message);
        }
        finally
        {
            OnReceiveLoopEnded(cancellationToken);
        }
    }

    /// <summary>
    /// Reads the single reply to the hello within 5 seconds. An error reply, a wrong message type,
    /// a wrong protocol name or an incompatible version each throw, and ConnectAsync then aborts
    /// the socket.
    /// </summary>
    private async Task ValidateHandshakeAsync()
    {
        var json = await ReceiveMessageAsync(TimeSpan.FromSeconds(5));
        var root = JsonSerializer.Deserialize<JsonElement>(json, JsonOptions);

        var type = ReadString(root, ProtocolNames.Of<Message>(nameof(Message.Type)));
        if (type == ProtocolMessageTypes.Error)
        {
            var code = root.TryGetProperty(ProtocolNames.Of<ErrorMessage>(nameof(ErrorMessage.Code)), out var codeProp) ? codeProp.GetString() : null;
            var message = root.TryGetProperty(ProtocolNames.Of<ErrorMessage>(nameof(ErrorMessage.Message)), out var messageProp) ? messageProp.GetString() : null;
            throw new InvalidOperationException(ResourceStrings.dtm(1061408239) + code + ResourceStrings.dtm(1061408214) + message);
        }

        if (type != new ManagementWelcomeMessage().Type)
        {
            throw new InvalidOperationException(ResourceStrings.dtm(1061413892) + type + ResourceStrings.dtm(1061407296));
        }

        var protocol = ReadString(root, ProtocolNames.Of<ManagementWelcomeMessage>(nameof(ManagementWelcomeMessage.Endpoint)));
        var version = ReadString(root, ProtocolNames.Of<ManagementWelcomeMessage>(nameof(ManagementWelcomeMessage.ProtocolVersion)));
        if (protocol != ProtocolConstants.ManagementEndpoint)
        {
            throw new InvalidOperationException(
                $"{ResourceStrings.dtm(1061407364)}{protocol}{ResourceStrings.dtm(1061407467)}{ProtocolConstants.ManagementEndpoint}{ResourceStrings.dtm(1061407296)}");
        }

        if (!ProtocolConstants.IsCompatible(version, out string? reason, out bool isOutdated))
        {
            throw new InvalidOperationException(ResourceStrings.dtm(1061414077) + version + ResourceStrings.dtm(1061407535) + reason);
        }

        // An outdated version that is still compatible is allowed, with a warning in the log.
        if (isOutdated)
        {
            _logger?.LogWarning(ResourceStrings.dtm(1061414125), version, ResourceStrings.dtm(1061411466));
        }

        AcceptWelcome(root);
    }
}
