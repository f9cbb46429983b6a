/*
 * Keeps one WebSocket session with a radio control server. It connects, sends a hello carrying the
 * app version, control and signal flags and an optional auth proof, checks the welcome reply, then
 * hands later frames to a background receive loop. Text commands are matched to their replies
 * through GUID request ids held in _pending. Every outgoing frame in this class (hello, command or
 * PCM audio) passes through the single _sendLock. ConnectAsync must finish before commands or
 * audio are sent. The shared token _cts is used by sends, receives and command waits, so
 * cancelling it stops all of them.
 */
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Radio;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

public sealed partial class RadioSessionClient : IDisposable
{
    private readonly ILogger<RadioSessionClient>? _logger;
    private System.Net.WebSockets.ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;

    private string? _serverHost;
    private string? _serverPort;
    private string? _remoteHost;
    private string? _remotePort;
    private string? _deviceId;
    private int _remoteSlot;
    private long _remoteDeviceId;
    private string? _remoteLabel;

    // Request/response correlation
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Maps each in-flight request id to the completion source its caller awaits. An entry is added
    /// before the request is sent and is removed in SendCommandAsync's finally block on success,
    /// failure or timeout.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Writes camelCase names and reads properties case-insensitively. The
    /// DefaultJsonTypeInfoResolver supplies reflection-based metadata for the hello, request and
    /// radio-list types handled here.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    private List<string> _driveNames = new();

    // Cached radio list from the server's welcome message
    private readonly List<RadioState> _radios = new();

    // Event raised when connection state changes
    public event EventHandler<bool>? ConnectionChanged;
    public event EventHandler<SessionStateEventArgs>? SessionStateChanged;
    public event EventHandler<RadioListEventArgs>? RadioListReceived;
    /// <summary>
    /// Raised in this class when ConnectAsync fails, with a prefixed message, just before the
    /// exception is rethrown.
    /// </summary>
    public event EventHandler<string>? ErrorOccurred;
    public event EventHandler<SpotEventArgs>? SpotReceived;
    public event EventHandler<TextListEventArgs>? TextListReceived;
    public event EventHandler<ChangeEventArgs>? ChangeReceived;
    public event EventHandler<ResultEventArgs>? ResultReceived;

    /// <summary>
    /// While true, the hello leaves NoRegister unset. When false, the hello sends NoRegister =
    /// true.
    /// </summary>
    private bool _allowControl = true;

    public RadioSessionClient(ILogger<RadioSessionClient>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Cancels the shared token before disposing it, the socket and the send lock. No close frame
    /// is sent here, unlike DisconnectAsync.
    /// </summary>
    public void Dispose() { _cts?.Cancel(); _cts?.Dispose(); _ws?.Dispose(); _sendLock.Dispose(); }

    /// <summary>
    /// Any previous socket and token are disposed and replaced, so calling this again reconnects. A
    /// null authSecret keeps the secret already stored instead of clearing it.
    /// </summary>
    public async Task ConnectAsync(string host, int port, string? authSecret = null, bool receiveSignal = false)
    {
        try
        {
            _receiveSignal = receiveSignal;
            _logger?.LogInformation(ResourceStrings.Get(1061407766), host, port);
            _ws?.Dispose();
            _cts?.Cancel();
            _cts?.Dispose();
            _ws = new System.Net.WebSockets.ClientWebSocket();
            _cts = new CancellationTokenSource();
            _fleetPasswordPlaintext = authSecret ?? _fleetPasswordPlaintext;
            var uri = new UriBuilder(Uri.UriSchemeWs, host, port).Uri;
            await _ws.ConnectAsync(uri, _cts.Token);
            _logger?.LogInformation(ResourceStrings.Get(1061407828));
            // The order matters: the hello goes first, then the welcome is read inline. Only after
            // that does the receive loop start, because ReceiveWelcomeAsync and the loop read from
            // the same socket and must not overlap.
            await SendHelloAsync();
            await ReceiveWelcomeAsync();
            // Any failure above skips this line, so a rejected or malformed welcome leaves no loop
            // running. The exception then reaches the catch block, raises ErrorOccurred and is
            // rethrown.
            _receiveTask = Task.Run(() => ReceiveLoopAsync(_cts!.Token));
            _logger?.LogInformation(ResourceStrings.Get(1061407928), ServerUrl, _connId);
            ConnectionChanged?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, ResourceStrings.Get(1061407992));
            ErrorOccurred?.Invoke(this, ResourceStrings.Get(1061408032) + ex.Message);
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        // Does nothing unless the socket is open. The token is cancelled first so the receive loop
        // stops reading. CloseAsync then uses CancellationToken.None, because _cts is already
        // cancelled.
        if (_ws?.State == System.Net.WebSockets.WebSocketState.Open)
        {
            _logger?.LogInformation(ResourceStrings.Get(1061408058));
            _cts?.Cancel();
            try { await _ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, ResourceStrings.Get(1061408096), CancellationToken.None); }
            catch (Exception ex) { _logger?.LogWarning(ex, ResourceStrings.Get(1061408123)); }
            ClearConnection();
            ConnectionChanged?.Invoke(this, false);
        }
    }

    private async Task SendHelloAsync()
    {
        // Falls back to a fixed resource string when there is no entry assembly or it has no
        // informational version attribute.
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? ResourceStrings.Get(1061418540);
        _logger?.LogInformation(ResourceStrings.Get(1061418544), version);
        // The nullable flags are sent only when they differ from the default: ReceiveSignal is
        // either true or null, and NoRegister is either true or null. Auth is a proof built from
        // the stored secret and the current UTC time, and it is left out when no secret is stored.
        var hello = new HelloMessage
        {
            ProtocolVersion = ProtocolConstants.Version,
            AppName = ResourceStrings.Get(1061418619),
            AppVersion = version,
            NoRegister = _allowControl ? null : true,
            ReceiveSignal = _receiveSignal ? true : null,
            Auth = string.IsNullOrEmpty(_fleetPasswordPlaintext) ? null : HelloAuthProof.Create(_fleetPasswordPlaintext, DateTime.UtcNow)
        };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(hello, _jsonOpts));
        // ClientWebSocket allows only one SendAsync at a time, so every send in this class holds
        // the semaphore for the duration of the call.
        await _sendLock.WaitAsync();
        try
        {
            await _ws!.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, _cts!.Token);
        }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveWelcomeAsync()
    {
        // Reads exactly one message, appending fragments until EndOfMessage. For example, a
        // 20,000-byte welcome arrives as at least two reads of up to 16384 bytes each.
        var buffer = new byte[16384];
        var sb = new StringBuilder();
        System.Net.WebSockets.WebSocketReceiveResult result;
        do
        {
            result = await _ws!.ReceiveAsync(new ArraySegment<byte>(buffer), _cts!.Token);
            sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
        while (!result.EndOfMessage);
        var json = sb.ToString();
        _logger?.LogDebug(ResourceStrings.Get(1061408089), json);
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(json, _jsonOpts);
            var type = GetStr(root, ProtocolNames.Of<Message>(nameof(Message.Type)));
            // A server error reply is turned into an exception carrying the server's message and
            // code, which ends ConnectAsync.
            if (type == ProtocolMessageTypes.Error)
            {
                var message = root.TryGetProperty(ProtocolNames.Of<ErrorMessage>(nameof(ErrorMessage.Message)), out var m) ? m.GetString() : null;
                var code = root.TryGetProperty(ProtocolNames.Of<ErrorMessage>(nameof(ErrorMessage.Code)), out var c) ? c.GetString() : null;
                throw new InvalidOperationException(ResourceStrings.Get(1061408239) + message + ResourceStrings.Get(1061408214) + code);
            }
            // The welcome is accepted only if three checks pass in turn: the type is the master
            // welcome, the endpoint equals ControlEndpoint, and IsCompatible accepts the protocol
            // version. A minor-version mismatch still connects but logs a warning.
            if (type != ProtocolConstants.TypeMasterWelcome)
                throw new InvalidOperationException(ResourceStrings.Get(1061407277) + type + ResourceStrings.Get(1061407296));
            var protocol = GetStr(root, ProtocolNames.Of<WelcomeMessage>(nameof(WelcomeMessage.Endpoint)));
            var version = GetStr(root, ProtocolNames.Of<WelcomeMessage>(nameof(WelcomeMessage.ProtocolVersion)));
            if (protocol != ProtocolConstants.ControlEndpoint)
                throw new InvalidOperationException(ResourceStrings.Get(1061407364) + protocol + ResourceStrings.Get(1061407467) + ProtocolConstants.ControlEndpoint + ResourceStrings.Get(1061407296));
            if (!ProtocolConstants.IsCompatible(version, out var reason, out var minorMismatch))
                throw new InvalidOperationException(ResourceStrings.Get(1061407482) + version + ResourceStrings.Get(1061407535) + reason);
            if (minorMismatch)
                _logger?.LogWarning(ResourceStrings.Get(1061407537), version, ResourceStrings.Get(1061411466));
            _serverKey = GetStr(root, ResourceStrings.Get(1061407640));
            _connId = GetStr(root, ProtocolNames.Of<WelcomeMessage>(nameof(WelcomeMessage.ClientId)));
            // _clientId takes the connection id only when the server reports the role as the
            // lower-case name of SyncRole.Master. Otherwise it keeps its current value.
            if (GetStr(root, ProtocolNames.Of<WelcomeMessage>(nameof(WelcomeMessage.Role))) == nameof(SyncRole.Master).ToLowerInvariant())
                _clientId = _connId;
            ParseWelcome(root);
            // The cached radio list is replaced only when the welcome has a radios property that
            // deserialises to a non-null list. If the property is absent, the previous cache
            // stays.
            if (root.TryGetProperty(ProtocolNames.Of<WelcomeMessage>(nameof(WelcomeMessage.Radios)), out var radiosElement))
            {
                var radios = JsonSerializer.Deserialize<List<RadioState>>(radiosElement.GetRawText(), _jsonOpts);
                if (radios != null)
                {
                    _radios.Clear();
                    _radios.AddRange(radios);
                    _logger?.LogInformation(ResourceStrings.Get(1061407706), radios.Count);
                }
            }
        }
        catch (JsonException ex)
        {
            // JSON parse errors are wrapped in InvalidOperationException. This way, malformed and
            // rejected welcomes both reach ConnectAsync callers as the same exception type.
            throw new InvalidOperationException(ResourceStrings.Get(1061406740), ex);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancelToken)
    {
        var buffer = new byte[16384];
        var sb = new StringBuilder();
        // Binary fragments build up in this stream until EndOfMessage, and the whole message is
        // then passed on. Text fragments build up separately in sb.
        var ms = new MemoryStream();
        while (!cancelToken.IsCancellationRequested && _ws?.State == System.Net.WebSockets.WebSocketState.Open)
        {
            try
            {
                var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancelToken);
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                {
                    _logger?.LogInformation(ResourceStrings.Get(1061406843));
                    break;
                }
                if (result.MessageType != System.Net.WebSockets.WebSocketMessageType.Text)
                {
                    ms.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // GetBuffer returns the backing array, which can be longer than the data,
                        // so the real length is passed with it. SetLength(0) then lets the next
                        // binary message reuse the same array.
                        HandleBinaryMessage(ms.GetBuffer(), (int)ms.Length);
                        ms.SetLength(0);
                    }
                    continue;
                }
                sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                // Text is handled only once the final fragment arrives. The builder is cleared
                // before handling, so a failing handler does not leave partial text for the next
                // message.
                if (result.EndOfMessage)
                {
                    var msg = sb.ToString();
                    sb.Clear();
                    HandleTextMessage(msg);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (System.Net.WebSockets.WebSocketException ex)
            {
                // Socket errors and cancellation end the loop. Any other exception, such as one
                // thrown by a message handler, is logged and the loop keeps reading.
                _logger?.LogWarning(ex, ResourceStrings.Get(1061406810));
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, ResourceStrings.Get(1061406848));
            }
        }
        _logger?.LogInformation(ResourceStrings.Get(1061406948));
        // Runs on every exit path (close frame, cancellation, socket error or a socket that is no
        // longer open), so listeners always get a false ConnectionChanged from here.
        ClearConnection();
        ConnectionChanged?.Invoke(this, false);
    }

    private async Task<RadioCommandResult> SendCommandAsync(string method, string target, Dictionary<string, object>? args = null)
    {
        if (!IsConnected) throw new InvalidOperationException(ResourceStrings.Get(1061406973));
        var reqId = Guid.NewGuid().ToString();
        // RunContinuationsAsynchronously stops the code that completes this source from running
        // the rest of this method inline on its own thread.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the send, so a reply that arrives very quickly still finds its entry.
        _pending[reqId] = tcs;
        try
        {
            await _sendLock.WaitAsync();
            try
            {
                var msg = JsonSerializer.Serialize(new RequestMessage
                {
                    Id = reqId, Action = method, RadioId = target, Params = args
                }, _jsonOpts);
                _logger?.LogDebug(ResourceStrings.Get(1061407023), msg);
                var bytes = Encoding.UTF8.GetBytes(msg);
                await _ws!.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, _cts!.Token);
            }
            finally { _sendLock.Release(); }
            // The wait ends after ten seconds, or earlier if the connection token is cancelled.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var ct = CancellationTokenSource.CreateLinkedTokenSource(_cts!.Token, timeout.Token);
            try
            {
                // Task.Delay(Infinite) finishes only when the linked token is cancelled. WhenAny
                // therefore returns the reply task if something completes the _pending entry
                // first, and otherwise returns the cancelled delay task.
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, ct.Token));
                if (completed == tcs.Task)
                {
                    var result = await tcs.Task;
                    // A reply counts as success only if it has the success property and that
                    // property is true. A missing property is treated as failure.
                    var success = result.TryGetProperty(ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Success)), out var s) && s.GetBoolean();
                    string? error = null, code = null, message = null;
                    // Error details are read only for failed replies. Each of code, message and
                    // the nested error text stays null when its property is absent, and the error
                    // text is read only when details is a JSON object.
                    if (!success && result.TryGetProperty(ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Error)), out var errEl))
                    {
                        if (errEl.TryGetProperty(ProtocolNames.Of<ErrorInfo>(nameof(ErrorInfo.Code)), out var c)) code = c.GetString();
                        if (errEl.TryGetProperty(ProtocolNames.Of<ErrorInfo>(nameof(ErrorInfo.Message)), out var m)) message = m.GetString();
                        if (errEl.TryGetProperty(ProtocolNames.Of<ErrorInfo>(nameof(ErrorInfo.Details)), out var d) && d.ValueKind == JsonValueKind.Object)
                        {
                            if (d.TryGetProperty(ResourceStrings.Get(1061407077), out var e)) error = e.GetString();
                        }
                    }
                    // Clone copies the result so it stays valid after the parsed reply document is
                    // gone. A reply with no result property gives null data.
                    JsonElement? data = result.TryGetProperty(ProtocolNames.Of<ResponseMessage>(nameof(ResponseMessage.Result)), out var dataEl) ? dataEl.Clone() : null;
                    _logger?.LogDebug(ResourceStrings.Get(1061407101), method, success);
                    return new RadioCommandResult(success, code, message, error, data);
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                _logger?.LogWarning(ResourceStrings.Get(1061407145), method);
                return new RadioCommandResult(false, ResourceStrings.Get(1061407128), null, null, null);
            }
            // Reached when the delay task wins the race, that is, on the ten-second timeout or
            // when _cts is cancelled.
            return new RadioCommandResult(false, ResourceStrings.Get(1061407227), null, null, null);
        }
        finally { _pending.TryRemove(reqId, out _); }
    }

    public async Task SendAudioAsync(int channels, byte[] samples, uint timestamp, int sequenceNumber, uint flags)
    {
        if (!IsConnected || _ws == null || _cts == null) throw new InvalidOperationException(ResourceStrings.Get(1061406973));
        // Only mono and stereo 16-bit PCM are accepted.
        if (channels is not (1 or 2))
            throw new ArgumentOutOfRangeException(ResourceStrings.Get(1061418571), ResourceStrings.Get(1061418586));
        // Each frame holds two bytes per channel. For example, stereo with 1002 sample bytes gives
        // 4 bytes per frame and frameCount 250, so 1000 bytes are sent and the trailing 2 are
        // dropped. Input shorter than one frame sends nothing.
        var bytesPerFrame = checked(channels * 2);
        var frameCount = samples.Length / bytesPerFrame;
        if (frameCount <= 0) return;
        // The header records the stream as TxAudio with the Pcm16 codec, the channel count, the
        // caller's timestamp, sequence number and flags, the frame count, and a capture timestamp
        // taken at send time.
        var header = new AudioFrameHeader(AudioStreamKind.TxAudio, AudioCodec.Pcm16, (byte)channels, timestamp, (uint)sequenceNumber, (uint)frameCount, flags, GetCaptureTimestamp());
        var frame = header.ToFrame(samples.AsSpan(0, frameCount * bytesPerFrame));
        await _sendLock.WaitAsync(_cts.Token);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(frame), System.Net.WebSockets.WebSocketMessageType.Binary, true, _cts.Token);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Returns null when the command fails, when it returns no data, or when the data lacks the
    /// expected properties or types. It never throws for a bad reply, but SendCommandAsync still
    /// throws when the client is not connected.
    /// </summary>
    public async Task<ProfileRecord?> GetProfileAsync(string radioId, string kind, int bank, int slot)
    {
        var result = await SendCommandAsync(ResourceStrings.Get(1061418637), radioId, new Dictionary<string, object>
        {
            [ResourceStrings.Get(1061418724)] = kind,
            [ResourceStrings.Get(1061418740)] = bank,
            [ResourceStrings.Get(1061418571)] = slot
        });
        if (!result.Success || result.Data is not JsonElement data)
        {
            _logger?.LogWarning(ResourceStrings.Get(1061418695), radioId, result.Error);
            return null;
        }
        try
        {
            return new ProfileRecord(
                data.GetProperty(ResourceStrings.Get(1061418813)).GetUInt32(),
                radioId,
                kind,
                data.GetProperty(ResourceStrings.Get(1061418740)).GetInt32(),
                data.GetProperty(ResourceStrings.Get(1061418571)).GetInt32());
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, ResourceStrings.Get(1061418764));
            return null;
        }
    }
}
