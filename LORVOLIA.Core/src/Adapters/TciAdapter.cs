/*
 * Runs a WebSocket client against a TCI server: it connects, waits for the device-info burst that
 * ends in READY, sends ';'-terminated text commands, and routes every received text and binary
 * frame. Received text messages complete TransactAsync waiters keyed by command name, raise push
 * events, and for a few transmit commands are mirrored to other adapters registered under the same
 * server origin in a static registry. Binary frames carry receive audio to a session source, and
 * carry CHRONO requests that a background pump answers with transmit audio read from a session
 * sink. RX and TX share one reference count, so one AUDIO_START is paired with one AUDIO_STOP. TRX
 * state messages and a 500 ms timer decide when transmit audio is released or reported as stalled.
 */
using System;
using System.IO;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Infrastructure;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Transceive Control Interface (TCI) adapter.
/// Inherits from AdapterBase to reuse callback plumbing and connection state management.
/// </summary>
public class TciAdapter : AdapterBase, IPushMessageSource, IAudioSessionSourceProvider, IAudioSessionSinkProvider
{
    /// <summary>
    /// Time since the last CHRONO packet for this receiver, during a session transmit, after which
    /// the watchdog reports a stall.
    /// </summary>
    internal const int TxStarvationLimitMs = 2000;
    /// <summary>
    /// Accumulated milliseconds of silent transmit chunks, counted by TrackTransmitSilence, that
    /// trigger a stall report.
    /// </summary>
    internal const int ChronoSilenceLimitMs = 2000;
    /// <summary>
    /// Delay after keying after which WatchPendingTxActivity gives back the stream reference if the
    /// server never confirmed transmit with TRX true.
    /// </summary>
    internal const int KeyConfirmationTimeoutMs = 3000;
    /// <summary>
    /// The single rate used for RX and TX: it is sent in TX_STREAM_SAMPLE_RATE, written into
    /// outgoing frame headers and required of incoming RX packets.
    /// </summary>
    private const int SessionAudioSampleRateHz = 48000;

    /// <summary>
    /// Serializes text and binary sends on the one ClientWebSocket, which allows only one
    /// outstanding send at a time. SemaphoreSlim is not reentrant, so nothing may send while
    /// holding it.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Holds at most one pending transact per upper-case command name. ProcessIncomingMessage
    /// completes the waiter with the raw received message, ';' included.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _waiters = new();
    private ClientWebSocket? _client;
    private CancellationTokenSource? _receiveCts;
    /// <summary>
    /// Written by the receive loop and read by callers on other threads.
    /// </summary>
    private volatile bool _isReady;
    /// <summary>
    /// Replaced on each connect. READY completes it, and the 10 s connect timeout cancels it.
    /// </summary>
    private TaskCompletionSource<bool>? _readyTcs;

    // Device properties discovered during handshake
    private string _protocolVersion = string.Empty;
    private string _deviceName = string.Empty;
    private int _trxCount = 1;
    private int _channelCount = 2;
    private long _vfoMinHz;
    /// <summary>
    /// These defaults stay in effect until the matching init message arrives, and also when it
    /// never does.
    /// </summary>
    private long _vfoMaxHz = 60000000;
    private bool _receiveOnly;
    private List<string> _modulations = new();

    // Adapters connected to the same TCI server, keyed by server origin.
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<TciAdapter, byte>> s_sessions =
        new(StringComparer.OrdinalIgnoreCase);

    private string? _wsOrigin;
    /// <summary>
    /// Explicit delegate fields back the custom event accessors so the adapter can invoke them
    /// directly.
    /// </summary>
    private EventHandler<PushMessageEventArgs>? _pushMessageReceived;
    private EventHandler<TciInitializedEventArgs>? _initialized;
    private Action<string>? _transmitAudioStalled;

    // Session audio state
    private TciSessionAudioSource? _sessionRxSource;
    private TciSessionAudioSink? _sessionTxSink;
    /// <summary>
    /// RX packets delivered and rejected since the last StartRxAudioAsync. The 3 s startup check
    /// reads both.
    /// </summary>
    private long _rxAudioPackets;
    private long _rxRejectedPackets;
    /// <summary>
    /// Distinct unsupported stream kinds already warned about, capped at 8 by ProcessBinaryFrame.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> _unknownStreamKinds = new();
    private long _unknownStreamPackets;
    /// <summary>
    /// Incremented on each keying so a pending-transmit watcher can tell whether it still belongs
    /// to the latest keying.
    /// </summary>
    private long _pendingTxGeneration;
    /// <summary>
    /// Guards the check-and-clear of _awaitingPendingTx so exactly one caller wins the release of
    /// the keying reference.
    /// </summary>
    private readonly object _pendingTxSessionGate = new();
    /// <summary>
    /// Serializes changes to _sessionStreamRefCount together with the commands that start and stop
    /// the stream.
    /// </summary>
    private readonly SemaphoreSlim _sessionStreamLock = new(1, 1);
    /// <summary>
    /// Number of users holding the audio stream: the RX source, the TX sink and a pending keying
    /// each hold one reference.
    /// </summary>
    private int _sessionStreamRefCount;
    /// <summary>
    /// True while keying holds a stream reference that must be released when TRX goes false, the
    /// watcher times out or the streams fault.
    /// </summary>
    private volatile bool _awaitingPendingTx;
    /// <summary>
    /// Set only through EnableTransmitOverSession. It gates the rewrite of the transmit command in
    /// PrepareOutgoingCommandAsync.
    /// </summary>
    private volatile bool _sessionTransmitEnabled;
    /// <summary>
    /// Last transmit state the server reported for this TrxIndex. Only changes of it are acted on.
    /// </summary>
    private volatile bool _transmitSessionReady;
    /// <summary>
    /// True from a rewritten keying command until unkeying, the confirmation timeout or a fault.
    /// </summary>
    private volatile bool _usingTransmitSession;

    // Transmit health counters
    private long _lastChronoActivityMs;
    private long _silentTransmitMs;
    private long _transmitBeginMs;
    private long _firstDeliveryMs;
    private long _lastTransmitHealthLogMs;
    private long _decodedSessionPackets;
    private long _decodedSessionSamples;
    private long _fullReads;
    private long _silentUnderruns;
    private long _partialUnderruns;
    private long _firstChronoMs;
    private long _lastChronoMs;
    private long _maxChronoGapMs;
    /// <summary>
    /// 0 or 1. An exchange to 1 makes ReportTransmitStall fire once per transmit, and keying or TRX
    /// true sets it back to 0.
    /// </summary>
    private int _stallReported;

    // Transmit pump
    private Channel<int>? _chronoChannel;
    /// <summary>
    /// Guards the creation and teardown of the pump's channel, token and timer as one unit.
    /// </summary>
    private readonly object _watchdogGate = new();
    private CancellationTokenSource? _watchdogCts;
    private Timer? _watchdogTimer;

    public TciAdapter(ILogger<TciAdapter> logger, CoreRuntimePaths runtimePaths)
        : base(logger, runtimePaths)
    {
    }

    /// <summary>
    /// TCI receiver index this adapter controls. Default 0; SO2R-consumers set 1.
    /// </summary>
    public int TrxIndex { get; set; } = 0;
    public override string AdapterType => "tci";

    /// <summary>Protocol version reported by server (set after init burst).</summary>
    public string ProtocolVersion => _protocolVersion;

    /// <summary>Device/model name reported by server.</summary>
    public string DeviceName => _deviceName;

    /// <summary>Number of transceivers advertised by server.</summary>
    public int TrxCount => _trxCount;

    /// <summary>Number of channels supported (typically 2: VFO A & B).</summary>
    public int ChannelCount => _channelCount;

    /// <summary>True when the server is a receive-only receiver, so TX controls must not be sent.</summary>
    public bool ReceiveOnly => _receiveOnly;

    /// <summary>Whether connection handshake completed successfully.</summary>
    public bool IsReady => _isReady;

    /// <summary>Event raised when a push message is received from the TCI server.</summary>
    public event EventHandler<PushMessageEventArgs>? PushMessageReceived
    {
        add => _pushMessageReceived = (EventHandler<PushMessageEventArgs>?)Delegate.Combine(_pushMessageReceived, value);
        remove => _pushMessageReceived = (EventHandler<PushMessageEventArgs>?)Delegate.Remove(_pushMessageReceived, value);
    }

    /// <summary>Event raised when the TCI server has finished sending its device-info burst.</summary>
    public event EventHandler<TciInitializedEventArgs>? Initialized
    {
        add => _initialized = (EventHandler<TciInitializedEventArgs>?)Delegate.Combine(_initialized, value);
        remove => _initialized = (EventHandler<TciInitializedEventArgs>?)Delegate.Remove(_initialized, value);
    }

    /// <summary>Event raised once per transmit when session transmit audio stalls.</summary>
    public event Action<string>? TransmitAudioStalled
    {
        add => _transmitAudioStalled = (Action<string>?)Delegate.Combine(_transmitAudioStalled, value);
        remove => _transmitAudioStalled = (Action<string>?)Delegate.Remove(_transmitAudioStalled, value);
    }

    /// <summary>
    /// Connect to TCI server and complete handshake using ConnectionParameters project.
    /// </summary>
    /// <param name="parameters">Connection parameters including host, port, and logging flags.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if connection succeeded.</returns>
    public override async Task<bool> ConnectAsync(ConnectionParameters parameters, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(parameters.Host))
        {
            _logger.LogError("Cannot connect to TCI device {DeviceId}: host is empty", RadioIdentifier ?? AdapterType);
            return false;
        }

        try
        {
            // State is reset before any await, so a READY left over from an earlier connection
            // cannot complete the new wait.
            State = ConnectionState.Connecting;
            _isReady = false;
            _readyTcs = new TaskCompletionSource<bool>();

            // Configure logging from ConnectionParameters
            ConfigureWireLogging();

            _client = new ClientWebSocket();
            var port = parameters.UdpPort > 0 ? parameters.UdpPort : 50001;
            var uri = new Uri($"ws://{parameters.Host}:{port}");

            _logger.LogInformation("Connecting TCI device {DeviceId} to {Uri}", RadioIdentifier ?? AdapterType, uri);

            // This 10 s limit covers only the WebSocket handshake. Waiting for READY has its own
            // separate 10 s limit below.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

            await _client.ConnectAsync(uri, timeoutCts.Token);
            State = ConnectionState.Connected;
            // GetLeftPart(Authority) keeps scheme, host and port, so adapters pointed at the same
            // server share a key. The registry comparer ignores case.
            _wsOrigin = uri.GetLeftPart(UriPartial.Authority);
            s_sessions.GetOrAdd(_wsOrigin, _ => new ConcurrentDictionary<TciAdapter, byte>()).TryAdd(this, 0);

            _logger.LogInformation("TCI device {DeviceId} connected to {Host}:{Port}", RadioIdentifier ?? AdapterType, parameters.Host, port);
            WireLog("INFO", null, $"Connect to {parameters.Host}:{port}");

            // Stops any receive loop left from an earlier connect before a new one starts on the
            // new socket.
            _receiveCts?.Cancel();
            _receiveCts?.Dispose();
            _receiveCts = new CancellationTokenSource();

            // Begin background receiving before waiting so the init burst is never missed
            _ = ReceiveLoopAsync(_receiveCts.Token);

            // Wait for the init burst to complete before considering the adapter ready.
            using var readyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // When the caller's token fires or 10 s pass, CancelReadyWait cancels _readyTcs, and
            // the await below throws OperationCanceledException.
            readyCts.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                using var readyRegistration = readyCts.Token.Register(CancelReadyWait);
                await _readyTcs.Task;

                _logger.LogInformation("TCI negotiated for device {DeviceId}: {Name} (Protocol {Protocol}, {Trx} TRX)", RadioIdentifier ?? AdapterType, _deviceName, _protocolVersion, _trxCount);
                WireLog("INFO", null, $"TCI negotiated: Name={_deviceName}, Protocol={_protocolVersion}, Trx={_trxCount}");

                return true;
            }
            catch (OperationCanceledException)
            {
                // Connect still reports success. IsReady stays false and the device properties
                // keep their defaults or whatever arrived before the timeout.
                _logger.LogWarning("TCI device {DeviceId} did not report READY in time; continuing", RadioIdentifier ?? AdapterType);
                WireLog("ERR", null, "READY not received in time");
                return true;
            }
        }
        catch (Exception ex)
        {
            // Registration may already have happened if the failure came after the socket opened,
            // so it is undone here.
            RemoveSession();

            var port = parameters.UdpPort > 0 ? parameters.UdpPort : 50001;
            // Unreachable hosts are logged as warnings, and any other failure as an error with its
            // stack trace.
            if (AdapterBase.IsExpectedConnectivityFailure(ex))
            {
                WireLog("ERR", null, $"No route/connection to {parameters.Host}:{port} ({ex.Message})");
                CloseWireLogging();
                _logger.LogWarning("Cannot reach TCI for device {DeviceId} at {Host}:{Port}: {Message}", RadioIdentifier ?? AdapterType, parameters.Host, port, ex.Message);
            }
            else
            {
                WireLog("ERR", null, $"Connect failed: {ex.GetType().Name} - {ex.Message}");
                CloseWireLogging();
                _logger.LogError(ex, "Failed to connect TCI device {DeviceId} to {Host}:{Port}", RadioIdentifier ?? AdapterType, parameters.Host, port);
            }

            State = ConnectionState.Error;
            RaiseError(ex, ex.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Disconnect from TCI server gracefully.
    /// </summary>
    public override async Task DisconnectAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Disconnecting TCI for device {DeviceId}", RadioIdentifier ?? AdapterType);
        WireLog("INFO", null, "User requested disconnection");

        // The receive loop is cancelled and the streams are faulted before the socket closes, so
        // no packet is delivered to a source that is being torn down.
        _receiveCts?.Cancel();
        _isReady = false;
        FaultStreams("TCI disconnected");
        RemoveSession();

        if (_client != null)
        {
            try
            {
                // The close handshake is only attempted on an open socket. A socket in any other
                // state is just disposed.
                if (_client.State == WebSocketState.Open)
                {
                    await _client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disconnect", ct);
                }
                _client.Dispose();
                _client = null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error closing TCI WebSocket for device {DeviceId}", RadioIdentifier ?? AdapterType);
            }
        }

        State = ConnectionState.Disconnected;
        _logger.LogInformation("TCI disconnected for device {DeviceId}", RadioIdentifier ?? AdapterType);
        WireLog("INFO", null, "User requested disconnect");

        CloseWireLogging();
    }

    /// <summary>
    /// Send a TCI command, appending the ';' terminator when missing.
    /// </summary>
    public async Task<bool> SendTciCommandAsync(string command, CancellationToken ct = default)
    {
        // Only a missing terminator is added. For example, "AUDIO_START:0" becomes
        // "AUDIO_START:0;", and a string that already ends in ';' is sent as is.
        if (!command.EndsWith(';'))
            command += ';';

        var data = Encoding.UTF8.GetBytes(command);
        _logger.LogTrace("TCI device {DeviceId} → {Cmd}", RadioIdentifier ?? AdapterType, command);
        WireLog("OUT", null, command);
        return await SendAsync(data, ct);
    }

    /// <summary>
    /// Send a TCI command built from a command name and typed arguments.
    /// Produces: COMMANDNAME:arg1,arg2,argN;
    /// </summary>
    public Task<bool> SendTciCommandAsync(string commandName, CancellationToken ct = default, params object[] args)
    {
        var command = BuildTciCommand(commandName, args);
        return SendTciCommandAsync(command, ct);
    }

    /// <summary>
    /// Build a TCI command string from a command name and typed arguments without sending.
    /// Produces: COMMANDNAME:arg1,arg2,argN;
    /// </summary>
    public static string BuildTciCommand(string commandName, params object[] args)
    {
        // With no arguments the result is just the upper-cased name and a terminator, e.g. "ready"
        // gives "READY;".
        if (args.Length == 0)
            return commandName.ToUpperInvariant() + ";";

        // Booleans become lower-case "true" or "false", and floating values use the invariant
        // culture so the decimal mark is always '.'. For example, ("trx", 0, true) gives
        // "TRX:0,true;".
        var argParts = args.Select(arg => arg switch
        {
            bool b   => b ? "true" : "false",
            float f  => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            _        => arg.ToString()!
        });
        return commandName.ToUpperInvariant() + ":" + string.Join(",", argParts) + ";";
    }

    /// <summary>
    /// Encode command arguments per TCI specification:
    /// ':' → '^', ',' → '~', ';' → '*'.
    /// </summary>
    private static string EncodeCommandArg(string s) =>
        s.Replace(':', '^').Replace(',', '~').Replace(';', '*');

    /// <summary>
    /// Decode command arguments: '^'→':', '~'→',', '*'→';'.
    /// </summary>
    private static string DecodeCommandArg(string s) =>
        s.Replace('^', ':').Replace('~', ',').Replace('*', ';');

    /// <summary>
    /// Send raw bytes as a text frame.
    /// </summary>
    public override async Task<bool> SendAsync(byte[] data, CancellationToken ct = default)
    {
        // Nothing is sent unless the socket is open, and the caller only sees false.
        if (_client == null || _client.State != WebSocketState.Open)
        {
            _logger.LogWarning("Cannot send bytes: TCI WebSocket not open for device {DeviceId}", RadioIdentifier ?? AdapterType);
            return false;
        }

        // This runs before taking _sendLock because it may itself send commands through SendAsync
        // while acquiring the audio stream. The lock is not reentrant, so calling it inside the
        // lock would block forever.
        data = await PrepareOutgoingCommandAsync(data, ct);
        await _sendLock.WaitAsync(ct);
        try
        {
            await _client.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct);
            var text = Encoding.UTF8.GetString(data);
            _logger.LogTrace("TCI device {DeviceId} → (raw) {Text}", RadioIdentifier ?? AdapterType, text);
            WireLog("OUT", null, text);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send raw data for device {DeviceId}", RadioIdentifier ?? AdapterType);
            RaiseError(ex, ex.Message, false);
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// The waiter is keyed by command name and registered before the request is sent, so a reply
    /// that arrives at once is not missed. The reply is the first received message whose name
    /// matches that key.
    /// </summary>
    public override async Task<TransactResult> TransactAsync(
        byte[] request,
        TimeSpan timeout,
        int expectedResponseLength = 0,
        CancellationToken ct = default,
        int echoLength = 0,
        Func<byte[], bool>? isExpectedFrame = null)
    {
        var command = Encoding.UTF8.GetString(request);
        var matchKey = GetResponseMatchKey(command);
        // RunContinuationsAsynchronously keeps the caller's continuation off the receive loop
        // thread that calls TrySetResult.
        var waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second transact for the same name fails at once rather than replacing the first
        // caller's waiter.
        if (!_waiters.TryAdd(matchKey, waiter))
        {
            _logger.LogWarning("TCI transact already pending on device {DeviceId} for {Command}", RadioIdentifier ?? AdapterType, matchKey);
            return new TransactResult(TransactStatus.Error, null, false, 0, 0, "TCI transact already pending for " + matchKey + ";");
        }

        try
        {
            if (!await SendAsync(request, ct))
                return new TransactResult(TransactStatus.Error, null, false, 0, 0, "TCI command send failed");

            using var timeoutCts = new CancellationTokenSource(timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // Either the caller's token or the timeout cancels the waiter, and the await then
            // throws OperationCanceledException.
            using var _ = linked.Token.Register(() => waiter.TrySetCanceled());

            var response = await waiter.Task;
            var bytes = Encoding.UTF8.GetBytes(response);
            return new TransactResult(TransactStatus.Ok, bytes, false, bytes.Length, timeout.TotalMilliseconds, null);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("TCI transact timed out on device {DeviceId} for {Command}", RadioIdentifier ?? AdapterType, matchKey);
            return new TransactResult(TransactStatus.Timeout, null, false, 0, timeout.TotalMilliseconds, "No TCI response");
        }
        finally
        {
            // The KeyValuePair overload removes the entry only while it still holds this waiter,
            // so a waiter registered later under the same name is left alone.
            _waiters.TryRemove(new KeyValuePair<string, TaskCompletionSource<string>>(matchKey, waiter));
        }
    }

    /// <summary>
    /// Derives the same name ProcessIncomingMessage uses for replies. For example, "TRX:0,true;"
    /// gives "TRX" and "READY;" gives "READY".
    /// </summary>
    private static string GetResponseMatchKey(string command)
    {
        var colonIndex = command.IndexOf(':');
        var semicolonIndex = command.IndexOf(';');
        if (colonIndex > 0)
            return command.Substring(0, colonIndex).ToUpperInvariant();
        if (semicolonIndex > 0)
            return command.Substring(0, semicolonIndex).ToUpperInvariant();

        return command.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// No receive buffer exists to drain, so this only waits the shorter of the two spans. For
    /// example, quiet 200 ms with max 100 ms waits 100 ms.
    /// </summary>
    public override async Task QuiesceReceiveAsync(TimeSpan quietPeriod, TimeSpan maxWait, CancellationToken ct = default)
    {
        var delay = quietPeriod <= maxWait ? quietPeriod : maxWait;
        if (delay > TimeSpan.Zero)
            await Task.Delay(delay, ct);
    }

    /// <summary>
    /// Dispose resources properly.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        // Disconnecting first stops the receive loop and pump before the send lock they use is
        // disposed.
        await DisconnectAsync();
        _sendLock.Dispose();
        _receiveCts?.Dispose();
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Main receive loop: reads text commands and binary stream frames from the TCI server.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // WebSocket messages longer than 16 KiB arrive over several reads. Binary ones are
        // reassembled in the stream below, text ones in sb.
        var buffer = new byte[16384];
        var sb = new StringBuilder();
        // Binary messages larger than this are discarded.
        const int MaxBinaryFrameBytes = 1048576;
        var binary = new MemoryStream();
        // Once set, the rest of the oversize message is skipped fragment by fragment until
        // EndOfMessage clears the flag.
        var overflow = false;
        while (!ct.IsCancellationRequested && _client?.State == WebSocketState.Open)
        {
            try
            {
                var res = await _client.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (res.MessageType == WebSocketMessageType.Close)
                {
                    _logger.LogInformation("TCI server initiated close for device {DeviceId}", RadioIdentifier ?? AdapterType);
                    _isReady = false;
                    FaultStreams("TCI connection closed");
                    State = ConnectionState.Disconnected;
                    break;
                }
                if (res.MessageType == WebSocketMessageType.Binary)
                {
                    if (!overflow)
                    {
                        // For example, with 1,040,000 bytes buffered, another 16,384-byte fragment
                        // would pass 1,048,576, so the whole message is dropped.
                        if (binary.Length + res.Count > MaxBinaryFrameBytes)
                        {
                            overflow = true;
                            binary.SetLength(0);
                            _logger.LogWarning("TCI binary frame for device {DeviceId} exceeded {Max} bytes; discarding", RadioIdentifier ?? AdapterType, MaxBinaryFrameBytes);
                        }
                        else
                        {
                            binary.Write(buffer, 0, res.Count);
                        }
                    }

                    // Only a complete message is parsed. The buffer and flag are reset either way,
                    // ready for the next message.
                    if (res.EndOfMessage)
                    {
                        if (!overflow)
                            ProcessBinaryFrame(binary.ToArray());
                        binary.SetLength(0);
                        overflow = false;
                    }
                    continue;
                }

                var text = Encoding.UTF8.GetString(buffer, 0, res.Count);
                sb.Append(text);

                // TCI commands are ';' terminated and may arrive fragmented across frames.
                var content = sb.ToString();
                // For example, content "A:1;B:2" splits into ["A:1", "B:2"]. Because it does not
                // end in ';', only "A:1" is processed and "B:2" waits in sb for the rest of its
                // text.
                var parts = content.Split(';', StringSplitOptions.RemoveEmptyEntries);
                var endsOnCompleteCommand = content.EndsWith(";");
                var completeParts = endsOnCompleteCommand ? parts.Length : parts.Length - 1;
                for (int i = 0; i < completeParts; i++)
                {
                    var p = parts[i].Trim();
                    if (!string.IsNullOrEmpty(p))
                    {
                        _logger.LogTrace("TCI device {DeviceId} received {Text}", RadioIdentifier ?? AdapterType, p + ";");
                        // Split removed the terminator, so it is put back to keep the message in
                        // its wire form.
                        ProcessIncomingMessage(p + ";");
                    }
                }

                if (!endsOnCompleteCommand && parts.Length > 0)
                {
                    sb.Clear();
                    sb.Append(parts[^1]);
                }
                else
                {
                    sb.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when disconnecting.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in TCI receive loop for device {DeviceId}", RadioIdentifier ?? AdapterType);
                RaiseError(ex, ex.Message, false);
                // Errors while the socket stays open are reported and the loop keeps reading. Only
                // a socket that is no longer open ends the loop.
                if (_client?.State != WebSocketState.Open)
                {
                    _isReady = false;
                    FaultStreams("TCI connection lost");
                    State = ConnectionState.Disconnected;
                    break;
                }
            }
        }
    }

    private void ProcessIncomingMessage(string cmd)
    {
        _logger.LogTrace("TCI device {DeviceId} ← {Text}", RadioIdentifier ?? AdapterType, cmd);
        WireLog("IN", null, cmd);

        var colonIndex = cmd.IndexOf(':');
        var semicolonIndex = cmd.IndexOf(';');

        string name;
        string[] args;

        // The colon must come before the terminator. For example, "VFO:0,0,14074000;" gives name
        // "VFO" and args ["0","0","14074000"], each decoded from the ^ ~ * escapes.
        if (colonIndex > 0 && colonIndex < semicolonIndex)
        {
            name = cmd.Substring(0, colonIndex).ToUpperInvariant();
            args = cmd.Substring(colonIndex + 1, semicolonIndex - colonIndex - 1)
                      .Split(',')
                      .Select(DecodeCommandArg)
                      .ToArray();
        }
        else if (semicolonIndex > 0)
        {
            name = cmd.Substring(0, semicolonIndex).ToUpperInvariant();
            args = System.Array.Empty<string>();
        }
        else
        {
            name = cmd.Trim().ToUpperInvariant();
            args = System.Array.Empty<string>();
        }

        // TRX (receiver, transmitting) carries the radio's transmit state for each receiver.
        if (name == "TRX")
        {
            // Transmit state is updated before waiters and subscribers see the message, so they
            // observe the new state.
            HandleTransmitState(args);
        }

        // Every message passes through the init handler, and names it does not know fall through
        // untouched.
        HandleInitMessage(name, args);

        // A pending TransactAsync for this name receives the raw message, ';' included.
        if (_waiters.TryGetValue(name, out var waiter))
        {
            waiter.TrySetResult(cmd);
        }

        var bytes = Encoding.UTF8.GetBytes(cmd);
        RaiseDataReceived(bytes);

        _pushMessageReceived?.Invoke(this, new PushMessageEventArgs(name, args, cmd));

        // Only the six names in ShouldMirrorCommand are forwarded to other adapters on the same
        // server origin. The forwarded copy raises only their push events.
        if (ShouldMirrorCommand(name) &&
            _wsOrigin != null &&
            s_sessions.TryGetValue(_wsOrigin, out var sessions))
        {
            // Keys on a ConcurrentDictionary returns a snapshot, so adapters joining or leaving
            // during the loop do not disturb it.
            foreach (var other in sessions.Keys)
            {
                if (!ReferenceEquals(other, this))
                    other.MirrorIncomingCommand(name, args, cmd);
            }
        }
    }

    /// <summary>
    /// Raises only this adapter's push event. It skips the wire log, init parsing, TRX handling and
    /// transact waiters, which belong to the adapter that received the message.
    /// </summary>
    private void MirrorIncomingCommand(string name, string[] args, string raw)
    {
        _logger.LogTrace("TCI cross-consumer for device {DeviceId} ← {Text}", RadioIdentifier ?? AdapterType, raw);
        _pushMessageReceived?.Invoke(this, new PushMessageEventArgs(name, args, raw));
    }

    private static bool ShouldMirrorCommand(string name)
    {
        return name is "TX_CHRONO" or "TX_ONLY" or "RX_ONLY" or "PTT" or "TX_SDR_TUNE" or "TX_SDR_TUNE_POWER";
    }

    /// <summary>
    /// _wsOrigin is cleared first, so repeated calls from disconnect and failed connect do nothing.
    /// The origin entry is dropped when its last adapter leaves.
    /// </summary>
    private void RemoveSession()
    {
        var origin = _wsOrigin;
        _wsOrigin = null;
        if (origin == null || !s_sessions.TryGetValue(origin, out var sessions))
            return;

        sessions.TryRemove(this, out _);
        if (sessions.IsEmpty)
            s_sessions.TryRemove(origin, out _);
    }

    /// <summary>
    /// Each case ignores missing or unparsable arguments and keeps the previous value.
    /// </summary>
    private void HandleInitMessage(string name, string[] args)
    {
        switch (name)
        {
            case "PROTOCOL":
                if (args.Length < 1)
                    return;
                // All arguments are joined back with ',', e.g. args ["name","1.9"] give
                // "name,1.9".
                _protocolVersion = string.Join(",", args);
                _logger.LogDebug("TCI device {DeviceId} protocol {Protocol}", RadioIdentifier ?? AdapterType, _protocolVersion);
                return;

            case "DEVICE":
                if (args.Length < 1)
                    return;
                _deviceName = args[0];
                _logger.LogDebug("TCI device {DeviceId} name {Name}", RadioIdentifier ?? AdapterType, _deviceName);
                return;

            case "RECEIVE_ONLY":
                if (args.Length < 1)
                    return;
                _receiveOnly = args[0].Equals("true", StringComparison.OrdinalIgnoreCase);
                _logger.LogDebug("TCI device {DeviceId} receive only {ReceiveOnly}", RadioIdentifier ?? AdapterType, _receiveOnly);
                return;

            case "TRX_COUNT":
                if (args.Length < 1 || !int.TryParse(args[0], out var trxCount))
                    return;
                _trxCount = trxCount;
                _logger.LogDebug("TCI device {DeviceId} TRX count {TrxCount}", RadioIdentifier ?? AdapterType, _trxCount);
                return;

            case "CHANNEL_COUNT":
                if (args.Length < 1 || !int.TryParse(args[0], out var channelCount))
                    return;
                _channelCount = channelCount;
                _logger.LogDebug("TCI device {DeviceId} channel count {ChannelCount}", RadioIdentifier ?? AdapterType, _channelCount);
                return;

            case "VFO_LIMITS":
                if (args.Length < 2)
                    return;
                // Each bound is parsed on its own, so one unparsable bound keeps its old value
                // while the other updates.
                if (long.TryParse(args[0], out var minHz))
                    _vfoMinHz = minHz;
                if (long.TryParse(args[1], out var maxHz))
                    _vfoMaxHz = maxHz;
                _logger.LogDebug("TCI device {DeviceId} VFO limits {MinHz}-{MaxHz} Hz", RadioIdentifier ?? AdapterType, _vfoMinHz, _vfoMaxHz);
                return;

            case "MODULATIONS_LIST":
                // The list is replaced wholesale, so "MODULATIONS_LIST;" with no arguments leaves
                // it empty.
                _modulations = args.Select(m => m.Trim()).ToList();
                _logger.LogDebug("TCI device {DeviceId} modulations {Modulations}", RadioIdentifier ?? AdapterType, string.Join(", ", _modulations));
                return;

            case "READY":
                // Initialized is raised with the values gathered so far, before the connect wait
                // is released.
                _isReady = true;
                _logger.LogInformation("TCI device {DeviceId} ready", RadioIdentifier ?? AdapterType);
                _initialized?.Invoke(this, new TciInitializedEventArgs(_deviceName, _protocolVersion, _trxCount, _channelCount, _vfoMinHz, _vfoMaxHz, _receiveOnly, _modulations));
                _readyTcs?.TrySetResult(true);
                return;
        }
    }

    private void CancelReadyWait()
    {
        _readyTcs?.TrySetCanceled();
    }

    /// <summary>
    /// Expects "TRX:index,state". Messages for other receiver indexes are ignored.
    /// </summary>
    private void HandleTransmitState(string[] args)
    {
        try
        {
            if (args.Length < 2)
                return;

            if (!int.TryParse(args[0], out var trxIndex) || trxIndex != TrxIndex)
                return;

            var transmitReady = string.Equals(args[1], "true", StringComparison.OrdinalIgnoreCase);
            // TRX arrives repeatedly with unchanged state. Only a change of state resets
            // counters or releases audio.
            if (transmitReady == _transmitSessionReady)
                return;

            _transmitSessionReady = transmitReady;
            // On transmit confirmation the starvation timer, silence total and stall flag restart,
            // so gaps from before keying are not reported.
            if (transmitReady)
            {
                Interlocked.Exchange(ref _lastChronoActivityMs, Environment.TickCount64);
                Interlocked.Exchange(ref _silentTransmitMs, 0);
                Interlocked.Exchange(ref _stallReported, 0);
                return;
            }

            // Health statistics are logged once per session transmit, on the change to not
            // transmitting.
            if (_usingTransmitSession)
                LogSessionTransmitHealth();

            _usingTransmitSession = false;
            // Queued transmit audio is dropped so the next transmit does not start with leftovers.
            _sessionTxSink?.Clear();

            // Gives back the stream reference taken at keying. The release runs in the background
            // because this runs on the receive loop.
            if (ReleasePendingTxSession())
                _ = ReleaseSessionStreamAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to process TRX state for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    /// <summary>
    /// Check-and-clear under the lock means only one of the TRX false path, the watcher and
    /// FaultStreams reports true and releases the reference.
    /// </summary>
    private bool ReleasePendingTxSession()
    {
        lock (_pendingTxSessionGate)
        {
            if (!_awaitingPendingTx)
                return false;

            _awaitingPendingTx = false;
            return true;
        }
    }

    /// <summary>
    /// The generation ties the watcher to one keying. If the adapter is keyed again before the
    /// delay ends, the old watcher exits.
    /// </summary>
    private void WatchPendingTxActivity(long generation)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(KeyConfirmationTimeoutMs);

                // The watcher does nothing when a newer keying exists, the server confirmed
                // transmit, or the session transmit already ended.
                if (Interlocked.Read(ref _pendingTxGeneration) != generation ||
                    _transmitSessionReady ||
                    !_usingTransmitSession)
                {
                    return;
                }

                _logger.LogWarning("TCI device {DeviceId} reported no transmit within {Seconds} s; releasing session audio",
                    RadioIdentifier ?? AdapterType, 3d);
                _usingTransmitSession = false;
                if (ReleasePendingTxSession())
                    await ReleaseSessionStreamAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "TCI pending transmit watcher failed for device {DeviceId}", RadioIdentifier ?? AdapterType);
            }
        });
    }

    /// <summary>
    /// Exchanging the fields to null takes ownership, so each source and sink is faulted only once
    /// even if several paths call this.
    /// </summary>
    private void FaultStreams(string reason)
    {
        var source = Interlocked.Exchange(ref _sessionRxSource, null);
        var sink = Interlocked.Exchange(ref _sessionTxSink, null);
        StopLossWatchdog();
        _transmitSessionReady = false;
        _usingTransmitSession = false;
        ReleasePendingTxSession();
        // The count is forced to zero without sending AUDIO_STOP. The next acquire then restarts
        // the stream from scratch.
        Volatile.Write(ref _sessionStreamRefCount, 0);
        if (source != null || sink != null)
        {
            _logger.LogWarning("TCI session audio for device {DeviceId} faulted: {Reason}", RadioIdentifier ?? AdapterType, reason);
        }
        source?.Fault(reason);
        sink?.Fault(reason);
    }

    /// <summary>
    /// _transmitBeginMs is the baseline for the latency figures logged when the transmit ends.
    /// </summary>
    private void ResetSessionHealthCounters()
    {
        Interlocked.Exchange(ref _decodedSessionPackets, 0);
        Interlocked.Exchange(ref _decodedSessionSamples, 0);
        Interlocked.Exchange(ref _fullReads, 0);
        Interlocked.Exchange(ref _silentUnderruns, 0);
        Interlocked.Exchange(ref _partialUnderruns, 0);
        Interlocked.Exchange(ref _firstChronoMs, 0);
        Interlocked.Exchange(ref _lastChronoMs, 0);
        Interlocked.Exchange(ref _maxChronoGapMs, 0);
        Interlocked.Exchange(ref _firstDeliveryMs, 0);
        Interlocked.Exchange(ref _transmitBeginMs, Environment.TickCount64);
    }

    /// <summary>
    /// Latencies are measured from keying. Any stage that never happened is logged as -1.
    /// </summary>
    private void LogSessionTransmitHealth()
    {
        try
        {
            var packets = Interlocked.Read(ref _decodedSessionPackets);
            if (packets == 0)
            {
                _logger.LogInformation("TCI device {DeviceId} session transmit ended with no CHRONO packets", RadioIdentifier ?? AdapterType);
                return;
            }

            var transmitBeginMs = Interlocked.Read(ref _transmitBeginMs);
            var firstChronoMs = Interlocked.Read(ref _firstChronoMs);
            var firstDeliveryMs = Interlocked.Read(ref _firstDeliveryMs);
            _logger.LogInformation(
                "TCI device {DeviceId} transmit latency first_chrono_ms={FirstChronoMs} first_delivery_ms={FirstDeliveryMs} first_write_ms={FirstWriteMs}",
                RadioIdentifier ?? AdapterType,
                firstChronoMs == 0 ? -1 : firstChronoMs - transmitBeginMs,
                firstDeliveryMs == 0 ? -1 : firstDeliveryMs - transmitBeginMs,
                _sessionTxSink == null || _sessionTxSink.FirstWriteMs == 0 ? -1 : _sessionTxSink.FirstWriteMs - transmitBeginMs);

            var decodedSamples = Interlocked.Read(ref _decodedSessionSamples);
            // The span is at least 1 ms so a single packet cannot divide by zero. For example,
            // 96,000 samples over 2,000 ms gives audio_s 2.00 and rate 48000/s.
            var elapsedMs = Math.Max(1, Interlocked.Read(ref _lastChronoMs) - Interlocked.Read(ref _firstChronoMs));
            _logger.LogInformation(
                "TCI device {DeviceId} session transmit packets={Packets} samples={Samples} audio_s={AudioS:F2} chrono_span_s={SpanS:F2} rate={SamplesPerSecond:F0}/s max_chrono_gap_ms={MaxChronoGapMs} full_reads={FullReads} partial_underruns={Partial} silent_underruns={Silent} sink={Describe}",
                RadioIdentifier ?? AdapterType,
                packets,
                decodedSamples,
                decodedSamples / 48000d,
                elapsedMs / 1000d,
                decodedSamples * 1000d / elapsedMs,
                Interlocked.Read(ref _maxChronoGapMs),
                Interlocked.Read(ref _fullReads),
                Interlocked.Read(ref _partialUnderruns),
                Interlocked.Read(ref _silentUnderruns),
                _sessionTxSink?.Describe() ?? "unavailable");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to log TCI transmit statistics for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    /// <summary>
    /// A silent chunk adds its duration, samples × 1000 / 48000 ms. For example, 480 samples add 10
    /// ms, so 200 silent chunks in a row reach the 2,000 ms limit. Any non-silent chunk resets the
    /// total.
    /// </summary>
    private void TrackTransmitSilence(bool silent, int samples)
    {
        if (!silent)
        {
            Interlocked.Exchange(ref _silentTransmitMs, 0);
            return;
        }

        var silentMs = Interlocked.Add(ref _silentTransmitMs, samples * 1000L / 48000L);
        // Silence is only reported while the server confirms transmit and audio is going over the
        // session.
        if (_transmitSessionReady && _usingTransmitSession && silentMs >= ChronoSilenceLimitMs)
        {
            ReportTransmitStall($"No transmit audio for {silentMs / 1000d:F1} s while transmitting over TCI");
        }
    }

    /// <summary>
    /// Runs on the 500 ms timer. It checks nothing unless a confirmed session transmit is in
    /// progress.
    /// </summary>
    private void WatchTransmitAudioHealth()
    {
        try
        {
            if (!_transmitSessionReady || !_usingTransmitSession)
            {
                return;
            }

            var now = Environment.TickCount64;
            // Logs at most every 5 s. Mono 16-bit audio at 48 kHz is 96 bytes per millisecond, so
            // 9,600 queued bytes log as 100 ms.
            if (now - Interlocked.Read(ref _lastTransmitHealthLogMs) >= 5000 && _sessionTxSink != null)
            {
                Interlocked.Exchange(ref _lastTransmitHealthLogMs, now);
                _logger.LogTrace(
                    "TCI device {DeviceId} session sink queued_ms={QueuedMs}",
                    RadioIdentifier ?? AdapterType,
                    _sessionTxSink.QueuedBytes / 96);
            }

            // Measured from the last CHRONO packet or from keying, whichever came last.
            var chronoAgeMs = Environment.TickCount64 - Interlocked.Read(ref _lastChronoActivityMs);
            if (chronoAgeMs >= TxStarvationLimitMs)
            {
                ReportTransmitStall($"No TCI CHRONO for {chronoAgeMs / 1000d:F1} s during transmit");
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI TX health watchdog failed for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    internal bool TransmitsOverSessionNow => _usingTransmitSession && _transmitSessionReady;

    /// <summary>
    /// Only the first stall of a transmit is logged and raised. A handler exception is logged so it
    /// cannot escape into the timer or the pump.
    /// </summary>
    private void ReportTransmitStall(string reason)
    {
        if (Interlocked.Exchange(ref _stallReported, 1) == 1)
            return;

        _logger.LogWarning("TCI transmit audio stalled for device {DeviceId}: {Reason}", RadioIdentifier ?? AdapterType, reason);
        try
        {
            _transmitAudioStalled?.Invoke(reason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TCI transmit stall handler failed for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    /// <summary>Session-based source/sink pair on this instance's own TRX.</summary>
    public int SessionCaptureSampleRateHz => SessionAudioSampleRateHz;
    public int SessionTransmitSampleRateHz => SessionAudioSampleRateHz;

    /// <summary>
    /// Each call creates a new mono 48 kHz source bound to this adapter.
    /// </summary>
    public IAudioSource OpenSessionCaptureSource() =>
        new TciSessionAudioSource(this, new AudioFormat(SessionAudioSampleRateHz, 1));

    public IAudioSink OpenSessionTransmitSink() =>
        new TciSessionAudioSink(this, new AudioFormat(SessionAudioSampleRateHz, 1), _logger, RadioIdentifier ?? AdapterType);

    /// <summary>
    /// Enables or disables transmitting session audio over TCI.
    /// </summary>
    public void EnableTransmitOverSession(bool enabled)
    {
        // Takes effect on the next keying command that passes through PrepareOutgoingCommandAsync.
        // It does not touch a transmit in progress.
        _sessionTransmitEnabled = enabled;
    }

    /// <summary>
    /// Only the first holder configures and starts the stream, and later holders just add a
    /// reference. For example: RX opens (1), keying (2), TRX false (1), RX closes (0, AUDIO_STOP).
    /// </summary>
    private async Task<bool> AcquireSessionStreamAsync(CancellationToken ct)
    {
        await _sessionStreamLock.WaitAsync(ct);
        try
        {
            if (_sessionStreamRefCount > 0)
            {
                _sessionStreamRefCount++;
                return true;
            }

            // Each setup command is sent only if the one before succeeded. On failure the count
            // stays 0, so the next acquire retries the whole sequence.
            var ok = await SendTciCommandAsync($"TX_STREAM_SAMPLE_RATE:{SessionAudioSampleRateHz}", ct);
            if (ok)
                ok = await SendTciCommandAsync("AUDIO_STREAM_SAMPLE_TYPE:int16;", ct);
            if (ok)
                ok = await SendTciCommandAsync("AUDIO_STREAM_CHANNELS:1;", ct);
            if (ok)
                ok = await SendTciCommandAsync($"AUDIO_START:{TrxIndex}", ct);
            if (!ok)
                return false;

            _sessionStreamRefCount = 1;
            _logger.LogInformation("TCI audio stream started for device {DeviceId} TRX {Trx} at {Hz} Hz", RadioIdentifier ?? AdapterType, TrxIndex, SessionAudioSampleRateHz);
            return true;
        }
        finally
        {
            _sessionStreamLock.Release();
        }
    }

    /// <summary>
    /// The wait takes no cancellation so a release is never skipped. A count already at 0, for
    /// example after FaultStreams, means there is nothing to give back.
    /// </summary>
    private async Task ReleaseSessionStreamAsync()
    {
        try
        {
            await _sessionStreamLock.WaitAsync();
            try
            {
                if (_sessionStreamRefCount == 0)
                    return;
                if (--_sessionStreamRefCount > 0)
                    return;

                // AUDIO_STOP is skipped on a closed socket, but the count still drops to zero.
                if (_client?.State == WebSocketState.Open)
                    await SendTciCommandAsync($"AUDIO_STOP:{TrxIndex}", CancellationToken.None);

                _logger.LogInformation("TCI audio stream stopped for device {DeviceId} TRX {Trx} after {Packets} RX packets",
                    RadioIdentifier ?? AdapterType, TrxIndex, Interlocked.Read(ref _rxAudioPackets));
            }
            finally
            {
                _sessionStreamLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop TCI audio stream for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    internal async Task StartRxAudioAsync(TciSessionAudioSource source, CancellationToken ct)
    {
        var deviceId = RadioIdentifier ?? AdapterType;
        if (_client?.State != WebSocketState.Open)
            throw new AudioDeviceOpenException(deviceId, AudioDeviceOpenFailure.Unspecified, "TCI is not connected", null);

        // The counters are reset before the stream starts, so the 3 s check below measures only
        // this start.
        Interlocked.Exchange(ref _rxAudioPackets, 0);
        Interlocked.Exchange(ref _rxRejectedPackets, 0);
        // The source is set before acquiring so packets that arrive right after AUDIO_START are
        // delivered, and it is cleared again if acquiring fails.
        _sessionRxSource = source;
        if (!await AcquireSessionStreamAsync(ct))
        {
            _sessionRxSource = null;
            throw new AudioDeviceOpenException(deviceId, AudioDeviceOpenFailure.Unspecified, "TCI audio is not ready", null);
        }

        // A one-shot check 3 s after start. The ReferenceEquals test keeps a source that was since
        // replaced or stopped from being reported.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                if (ReferenceEquals(_sessionRxSource, source) &&
                    Interlocked.Read(ref _rxAudioPackets) == 0)
                {
                    _logger.LogWarning(
                        "TCI device {DeviceId} TRX {Trx} delivered no RX audio 3 s after start (rejected {Rejected})",
                        deviceId, TrxIndex, Interlocked.Read(ref _rxRejectedPackets));
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "TCI RX startup audio watchdog failed for device {DeviceId}", deviceId);
            }
        });
    }

    internal async Task StopRxAudioAsync(TciSessionAudioSource source)
    {
        // Clears the field only while it still holds this source, so a stale source's stop cannot
        // release a reference held by its replacement.
        if (Interlocked.CompareExchange(ref _sessionRxSource, null, source) == source)
        {
            await ReleaseSessionStreamAsync();
        }
    }

    internal async Task StartTxAudioAsync(TciSessionAudioSink sink, CancellationToken ct)
    {
        var deviceId = RadioIdentifier ?? AdapterType;
        if (_client?.State != WebSocketState.Open)
            throw new AudioDeviceOpenException(deviceId, AudioDeviceOpenFailure.Unspecified, "TCI is not connected for transmit", null);

        // Stale audio is cleared and the pump is started before the stream, so CHRONO requests
        // that follow AUDIO_START at once are answered.
        sink.Clear();
        _sessionTxSink = sink;
        StartLossWatchdog();
        if (!await AcquireSessionStreamAsync(ct))
        {
            _sessionTxSink = null;
            throw new AudioDeviceOpenException(deviceId, AudioDeviceOpenFailure.Unspecified, "TCI audio is not ready", null);
        }
    }

    internal async Task StopTxAudioAsync(TciSessionAudioSink sink)
    {
        // As for RX, only the current sink's stop releases its stream reference.
        if (Interlocked.CompareExchange(ref _sessionTxSink, null, sink) == sink)
        {
            await ReleaseSessionStreamAsync();
        }
    }

    /// <summary>
    /// Does nothing while a pump already runs. The channel keeps 32 requests and drops the oldest
    /// when the pump falls behind, and the timer first fires after 500 ms and then every 500 ms.
    /// </summary>
    private void StartLossWatchdog()
    {
        try
        {
            lock (_watchdogGate)
            {
                if (_watchdogCts != null) return;
                var cts = new CancellationTokenSource();
                var channel = Channel.CreateBounded<int>(new BoundedChannelOptions(32)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                    SingleWriter = true
                });
                _watchdogCts = cts;
                _chronoChannel = channel;
                _ = Task.Run(() => TransmitPumpLoopAsync(channel.Reader, cts.Token));
                _watchdogTimer = new Timer(OnWatchdogTick, null, 500, 500);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TCI transmit pump startup failed for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    /// <summary>
    /// Completing the channel ends the pump's wait and cancelling the token stops a chunk in
    /// flight. Fields are nulled so a later start builds everything anew.
    /// </summary>
    private void StopLossWatchdog()
    {
        try
        {
            lock (_watchdogGate)
            {
                _watchdogTimer?.Dispose();
                _watchdogTimer = null;
                _chronoChannel?.Writer.TryComplete();
                _chronoChannel = null;
                var cts = _watchdogCts;
                _watchdogCts = null;
                cts?.Cancel();
                cts?.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TCI transmit pump shutdown failed for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    private void OnWatchdogTick(object? state)
    {
        WatchTransmitAudioHealth();
    }

    /// <summary>Answers each CHRONO request with a block of transmit audio.</summary>
    private async Task TransmitPumpLoopAsync(ChannelReader<int> reader, CancellationToken ct)
    {
        // Each wake-up drains every queued request. A failed chunk is logged and the loop goes on,
        // while cancellation ends the pump.
        try
        {
            while (await reader.WaitToReadAsync(ct))
            {
                while (reader.TryRead(out var samples))
                {
                    try
                    {
                        await SendTransmitChunkAsync(samples, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "TCI transmit chunk failed for device {DeviceId} ({Samples} samples)", RadioIdentifier ?? AdapterType, samples);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TCI transmit pump failed for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }

    /// <summary>
    /// One frame is built per request, with a 64-byte header and 2 bytes per sample. For example,
    /// 480 samples make a 1,024-byte frame, and the 8,192-sample cap makes 16,448 bytes.
    /// </summary>
    private async Task SendTransmitChunkAsync(int samples, CancellationToken ct)
    {
        if (samples <= 0)
            return;

        if (samples > 8192)
        {
            _logger.LogWarning("TCI device {DeviceId} CHRONO requested {Samples} samples; capping at {Max}", RadioIdentifier ?? AdapterType, samples, 8192);
            samples = 8192;
        }

        var frame = new byte[64 + samples * 2];
        // Header words written: receiver at 0, rate at 4, format 0 at 8, sample count at 20, kind
        // 2 at 24, one channel at 28. All other header bytes stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0), (uint)TrxIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)SessionAudioSampleRateHz);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8), 0u);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(20), (uint)samples);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(24), 2u);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(28), 1u);

        // Without a sink nothing is read and the payload stays zero. Read returns bytes, which are
        // compared against samples × 2.
        var read = _sessionTxSink?.Read(frame.AsSpan(64)) ?? 0;
        // For example, 480 samples need 960 bytes: reading 0 counts as silent, 500 as partial and
        // 960 as full.
        if (read == 0)
            Interlocked.Increment(ref _silentUnderruns);
        else if (read < samples * 2)
            Interlocked.Increment(ref _partialUnderruns);
        else
            Interlocked.Increment(ref _fullReads);

        // CompareExchange against 0 keeps only the first delivery time of the transmit.
        if (read > 0)
            Interlocked.CompareExchange(ref _firstDeliveryMs, Environment.TickCount64, 0);

        // A chunk counts as silent only when nothing was read and the sink holds nothing queued.
        TrackTransmitSilence(read == 0 && (_sessionTxSink == null || _sessionTxSink.QueuedBytes == 0), samples);
        // The frame is sent even when it is all zeros, so each request gets a frame of the
        // requested length.
        await SendBinaryAsync(frame, ct);
    }

    private async Task SendBinaryAsync(byte[] data, CancellationToken ct)
    {
        // A local copy of the client keeps this send on one instance even if _client is replaced
        // or nulled meanwhile.
        var client = _client;
        if (client == null || client.State != WebSocketState.Open)
            return;

        await _sendLock.WaitAsync(ct);
        try
        {
            await client.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Only the exact keying command for this receiver is rewritten, compared after trimming and
    /// ignoring case. With TrxIndex 0, "TRX:0,true;" is sent as "TRX:0,true,tci;", while
    /// "TRX:0,false;" and every other command pass unchanged.
    /// </summary>
    private async Task<byte[]> PrepareOutgoingCommandAsync(byte[] data, CancellationToken ct)
    {
        try
        {
            if (!_sessionTransmitEnabled)
                return data;

            var command = Encoding.UTF8.GetString(data).Trim();
            if (!string.Equals(command, $"TRX:{TrxIndex},true;", StringComparison.OrdinalIgnoreCase))
                return data;

            // Keying again before unkeying does not take a second stream reference.
            if (!_awaitingPendingTx)
            {
                if (await AcquireSessionStreamAsync(ct))
                {
                    lock (_pendingTxSessionGate)
                    {
                        _awaitingPendingTx = true;
                    }
                }
                else
                {
                    _logger.LogWarning("TCI audio stream unavailable for device {DeviceId}; transmit audio may be missing", RadioIdentifier ?? AdapterType);
                }
            }

            // The pump and counters are armed even when the stream could not be acquired, and the
            // keying command is still sent.
            StartLossWatchdog();
            Interlocked.Exchange(ref _lastChronoActivityMs, Environment.TickCount64);
            Interlocked.Exchange(ref _silentTransmitMs, 0);
            Interlocked.Exchange(ref _stallReported, 0);
            ResetSessionHealthCounters();
            _usingTransmitSession = true;
            // A new generation arms a watcher that releases the audio if the server does not
            // confirm transmit within 3 s.
            WatchPendingTxActivity(Interlocked.Increment(ref _pendingTxGeneration));
            return Encoding.UTF8.GetBytes($"TRX:{TrxIndex},true,tci;");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to prepare TCI transmit for device {DeviceId}", RadioIdentifier ?? AdapterType);
            // Any failure sends the original command unchanged.
            return data;
        }
    }

    private void ProcessBinaryFrame(byte[] frame)
    {
        try
        {
            if (!TciBinaryHeader.TryParse(frame, out var header))
            {
                _logger.LogWarning("Invalid TCI binary header for device {DeviceId} ({Length} bytes)", RadioIdentifier ?? AdapterType, frame.Length);
                return;
            }

            // Kind 3 is handled as a CHRONO request for transmit audio. Only requests for this
            // receiver are timed and queued, and those for other receivers are dropped.
            if (header.StreamKind == 3u)
            {
                if ((int)header.Receiver == TrxIndex)
                {
                    var now = Environment.TickCount64;
                    var previous = Interlocked.Exchange(ref _lastChronoActivityMs, now);
                    if (_usingTransmitSession)
                    {
                        Interlocked.Increment(ref _decodedSessionPackets);
                        Interlocked.Add(ref _decodedSessionSamples, (long)header.Length);
                        if (Interlocked.Read(ref _firstChronoMs) == 0)
                            Interlocked.Exchange(ref _firstChronoMs, now);
                        else if (now - previous > Interlocked.Read(ref _maxChronoGapMs))
                            Interlocked.Exchange(ref _maxChronoGapMs, now - previous);
                        Interlocked.Exchange(ref _lastChronoMs, now);
                    }
                    // The requested count is clamped into int range, and the write does nothing
                    // when no pump is running.
                    _chronoChannel?.Writer.TryWrite((int)Math.Min(header.Length, (uint)int.MaxValue));
                }
                return;
            }

            // Kinds other than 1 and 3 are counted. Each of up to 8 distinct kinds is warned about
            // once, and after that a warning follows every 10,000th such packet.
            if (header.StreamKind != 1u)
            {
                var unknownCount = Interlocked.Increment(ref _unknownStreamPackets);
                if (_unknownStreamKinds.Count < 8 && _unknownStreamKinds.TryAdd(header.StreamKind, 0))
                {
                    _logger.LogWarning("TCI device {DeviceId} sent unsupported stream kind {Kind}", RadioIdentifier ?? AdapterType, header.StreamKind);
                }
                else if (unknownCount % 10000 == 0)
                {
                    _logger.LogWarning("TCI device {DeviceId} unsupported stream packets: {Count}", RadioIdentifier ?? AdapterType, unknownCount);
                }
                return;
            }

            // RX audio is dropped unless a source is open for this adapter's receiver.
            var source = _sessionRxSource;
            if (source == null || (int)header.Receiver != TrxIndex)
                return;

            var payloadLength = frame.Length - 64;
            // The expected payload is sample count × channels × 2 bytes. For example, 2,048 mono
            // samples need 4,096 bytes, a 4,160-byte frame.
            var expectedLength = (long)header.Length * (long)header.Channels * 2L;
            if (header.SampleRate != 48000u || header.SampleFormat != 0u || header.Channels != 1u || payloadLength != expectedLength)
            {
                var rejected = Interlocked.Increment(ref _rxRejectedPackets);
                // Logs the first rejection and then every 2,000th, so a steady mismatch does not
                // flood the log.
                if (rejected == 1 || rejected % 2000 == 0)
                {
                    _logger.LogWarning(
                        "TCI device {DeviceId} rejected RX audio packet #{Count}: rate={SampleRate} format={SampleFormat} channels={Channels} length={Length} payload_bytes={PayloadBytes} expected_rate={ExpectedRate}",
                        RadioIdentifier ?? AdapterType, rejected, header.SampleRate, header.SampleFormat, header.Channels, header.Length, payloadLength, SessionAudioSampleRateHz);
                }
                return;
            }

            if (Interlocked.Increment(ref _rxAudioPackets) == 1)
            {
                _logger.LogInformation("TCI device {DeviceId} first RX audio packet: {Length} samples at {SampleRate} Hz",
                    RadioIdentifier ?? AdapterType, header.Length, header.SampleRate);
            }

            // The payload is handed over as a slice without copying. The frame is a fresh array
            // from ToArray, so nothing else writes to it.
            source.Deliver(new ReadOnlyMemory<byte>(frame, 64, payloadLength));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process TCI binary frame for device {DeviceId}", RadioIdentifier ?? AdapterType);
        }
    }
}
