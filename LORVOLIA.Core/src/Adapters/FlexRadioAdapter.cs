/*
 * Runs a line-based text command protocol to a radio over one TCP socket. ConnectAsync resets the
 * per-connection state, opens the socket, starts the receive loop, waits up to 10 s for the
 * radio's H line, then sends subscriptions and starts a keepalive and a one-shot UDP status check.
 * Every outgoing line carries a "C<seq>|" prefix drawn from the shared _sequence counter, and
 * _sendGate lets only one line be written at a time. The receive loop sorts incoming lines by
 * their first character: R lines complete the waiters that TransactAsync stores in
 * _pendingCommands, and S lines are raised as PushMessageReceived. DisconnectAsync stops both
 * background loops and cancels any waiters still pending.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using LORVOLIA.Core.Infrastructure;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// FlexRadio adapter using Flex/SmartSDR API over TCP port 4992.
/// </summary>
public class FlexRadioAdapter : AdapterBase, IPushMessageSource
{
    /// <summary>
    /// Replaced on every ConnectAsync and set to null by DisconnectAsync; SendAsync checks it is
    /// still Connected before writing.
    /// </summary>
    private TcpClient? _tcpClient;
    /// <summary>
    /// Shared ASCII writer for all outgoing lines; SendAsync refuses to send while it is null.
    /// </summary>
    private StreamWriter? _writer;
    /// <summary>
    /// Stops the receive loop; only DisconnectAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    /// <summary>
    /// One token stops both the keepalive and the UDP status check; the receive loop also cancels
    /// it when the socket fails or the peer closes.
    /// </summary>
    private CancellationTokenSource? _keepAliveCts;
    /// <summary>
    /// Reset to 0 on connect and raised with Interlocked.Increment, so the first numbered command
    /// after a connect is C1.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Keyed by command sequence; HandleResponse completes an entry with the whole raw R line. Only
    /// TransactAsync adds entries.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<string>> _pendingCommands = new();
    /// <summary>
    /// Lets one sender write at a time so that two lines can't interleave on the socket.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    /// <summary>
    /// Set by HandleHandle; cleared on connect and on disconnect.
    /// </summary>
    private bool _isReady;
    private string _protocolVersion = string.Empty;
    private string _clientHandle = string.Empty;
    /// <summary>
    /// Created anew on each connect; completed by the H line or cancelled when the 10 s ready wait
    /// runs out.
    /// </summary>
    private TaskCompletionSource<bool>? _readyTcs;

    // Volatile: flipped from the receive loop, read by the UDP status watchdog.
    private volatile bool _hasReceivedUdpBacklog;

    /// <summary>Default SmartSDR API TCP port.</summary>
    public const int DefaultPort = 4992;

    /// <summary>Transmit slice index.</summary>
    public int TrxIndex { get; set; }

    /// <summary>
    /// Radio sent its version and client handle.
    /// </summary>
    public bool IsReady => _isReady;

    /// <summary>Radio API version as sent by the radio.</summary>
    public string ProtocolVersion => _protocolVersion;

    /// <summary>Radio-assigned client handle (client_id), needed for audio stream creation.</summary>
    public string ClientHandle => _clientHandle;

    public override string AdapterType => "FlexRadio";

    /// <summary>
    /// Raised once for each well-formed S line. It runs on the receive loop, so a slow handler
    /// delays reading.
    /// </summary>
    public event EventHandler<PushMessageEventArgs>? PushMessageReceived;

    public FlexRadioAdapter(ILogger<FlexRadioAdapter> logger, CoreRuntimePaths runtimePaths)
        : base(logger, runtimePaths)
    {
    }

    #region Connection Management

    /// <summary>
    /// Returns false instead of throwing on any failure, after setting State to Error and raising a
    /// fatal error. Missing V/H lines or failed subscriptions still count as success.
    /// </summary>
    public override async Task<bool> ConnectAsync(ConnectionParameters parameters, CancellationToken ct = default)
    {
        // A blank host returns false before State or any connection field changes.
        if (string.IsNullOrWhiteSpace(parameters.Host))
        {
            _logger.LogError("No host specified for FlexRadio connection to {RadioId}", RadioIdentifier);
            return false;
        }

        try
        {
            // Resets every per-connection field first, so a reconnect never reuses the previous
            // session's handle, version or sequence numbers.
            State = ConnectionState.Connecting;
            _isReady = false;
            _sequence = 0;
            _protocolVersion = string.Empty;
            _clientHandle = string.Empty;
            _hasReceivedUdpBacklog = false;
            // With RunContinuationsAsynchronously, the code after the ready wait does not run
            // inline on the receive loop when HandleHandle completes this.
            _readyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            ConfigureWireLogging();

            // The TCP port comes from parameters.UdpPort when it is positive: UdpPort 0 gives
            // 4992, and 5000 gives 5000.
            var tcpPort = parameters.UdpPort > 0 ? parameters.UdpPort : DefaultPort;

            _logger.LogInformation("Connecting to FlexRadio {RadioId} at {Host}:{Port}",
                RadioIdentifier, parameters.Host, tcpPort);

            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps the TCP connect at 10 s, and it also stops if the caller's token is cancelled.
            connectCts.CancelAfter(TimeSpan.FromSeconds(10));

            _tcpClient = new TcpClient();
            await _tcpClient.ConnectAsync(parameters.Host, tcpPort, connectCts.Token);

            var stream = _tcpClient.GetStream();
            // leaveOpen keeps the shared NetworkStream open when the writer is disposed, because
            // the reader uses it too. AutoFlush sends each line at once, and "\n" is the line
            // ending.
            _writer = new StreamWriter(stream, new ASCIIEncoding(), bufferSize: -1, leaveOpen: true)
            {
                AutoFlush = true,
                NewLine = "\n"
            };

            State = ConnectionState.Connected;

            _logger.LogInformation("TCP connected to FlexRadio {RadioId} at {Host}:{Port}",
                RadioIdentifier, parameters.Host, tcpPort);
            WireLog("RX", null, $"[connected] host={parameters.Host}:{tcpPort}");

            _receiveCts = new CancellationTokenSource();
            // Runs in the background without being awaited. It must start before the ready wait,
            // because the V and H lines arrive through it.
            _ = StartReceiveLoopAsync(stream, _receiveCts.Token);

            // Wait briefly for the radio banner/handle before handing control back.
            using var readyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readyCts.CancelAfter(TimeSpan.FromSeconds(10));
            // The 10 s limit or the caller's cancellation cancels the ready task, and the catch
            // below turns that into a warning instead of a failure.
            readyCts.Token.Register(() => _readyTcs.TrySetCanceled());
            try
            {
                await _readyTcs.Task;
                _logger.LogInformation("FlexRadio {RadioId} sent version {Version} and client_id {ClientHandle}",
                    RadioIdentifier, _protocolVersion, _clientHandle);
                WireLog("RX", null, $"[init]  V{_protocolVersion}, H{_clientHandle}");
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Timed out waiting for FlexRadio {RadioId} to ready, proceeding anyway",
                    RadioIdentifier);
                WireLog("TX", null, "[init]  (timed out waiting for V/H)");
            }

            // SubscribeAsync catches and logs its own errors, so a subscription problem never
            // fails the connect.
            await SubscribeAsync(ct);

            _keepAliveCts = new CancellationTokenSource();
            // The keepalive and the UDP status check share one token, so any cancel stops both.
            _ = StartKeepAlive(_keepAliveCts.Token);
            _ = WatchUdpStatusAsync(_keepAliveCts.Token);

            return true;
        }
        catch (Exception ex)
        {
            // Works out the port again because tcpPort is out of scope here; the value is the
            // same.
            var port = parameters.UdpPort > 0 ? parameters.UdpPort : DefaultPort;
            // Only the log level and wire-log text depend on this; both branches end with State
            // Error, a fatal error and false.
            if (IsExpectedConnectivityFailure(ex))
            {
                WireLog("TX", null, $"[could not connect to {parameters.Host}:{port}: {ex.Message}]  skipped");
                CloseWireLogging();
                _logger.LogWarning("FlexRadio {RadioId} could not connect to {Host}:{Port}: {Message}",
                    RadioIdentifier, parameters.Host, port, ex.Message);
            }
            else
            {
                WireLog("RX", null, $"[error] {ex.GetType().Name}: {ex.Message}");
                CloseWireLogging();
                _logger.LogError(ex, "Failed to connect to FlexRadio {RadioId} at {Host}:{Port}",
                    RadioIdentifier, parameters.Host, port);
            }
            State = ConnectionState.Error;
            RaiseError(ex, ex.Message, isFatal: true);
            return false;
        }
    }

    /// <summary>
    /// Completes synchronously. Calling it again, or when never connected, is harmless because
    /// every field is null-checked.
    /// </summary>
    public override async Task DisconnectAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Disconnecting FlexRadio {RadioId}", RadioIdentifier);
        WireLog("RX", null, "[disconnect]");

        // Cancels the background loops before the socket closes, so the receive loop's read error
        // is seen as a requested stop and not reported.
        _keepAliveCts?.Cancel();
        _receiveCts?.Cancel();
        _isReady = false;

        // Fail any in-flight command waiters so callers don't hang past disconnect.
        foreach (var kvp in _pendingCommands)
        {
            // A cancelled waiter makes TransactAsync's await throw OperationCanceledException, so
            // those callers get a Timeout result instead of hanging.
            kvp.Value.TrySetCanceled();
        }
        _pendingCommands.Clear();

        try
        {
            // The writer was created with leaveOpen, so the socket has to be closed separately
            // through the client.
            _writer?.Dispose();
            _writer = null;

            _tcpClient?.Close();
            _tcpClient?.Dispose();
            _tcpClient = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during FlexRadio {RadioId} TCP cleanup", RadioIdentifier);
        }

        State = ConnectionState.Disconnected;
        _logger.LogInformation("FlexRadio {RadioId} disconnected", RadioIdentifier);
        WireLog("RX", null, "[closed]");
        CloseWireLogging();

        await Task.CompletedTask;
    }

    /// <summary>
    /// Writes one line. Returns false when not connected or when the write throws; a failed write
    /// raises a non-fatal error. Cancelling while waiting for the gate throws, and Release is then
    /// correctly skipped.
    /// </summary>
    public override async Task<bool> SendAsync(byte[] data, CancellationToken ct = default)
    {
        if (_writer == null || _tcpClient?.Connected != true)
        {
            _logger.LogWarning("Cannot send: FlexRadio {RadioId} not connected", RadioIdentifier);
            return false;
        }

        await _sendGate.WaitAsync(ct);
        try
        {
            // The trailing newline is removed because WriteLineAsync adds "\n". "ping" becomes
            // "C7|ping" with the next number, while "C12|ping" is sent as it is.
            var command = Encoding.ASCII.GetString(data).TrimEnd('\n', '\r');
            if (!LooksLikeSequencedCommand(command))
            {
                var seq = Interlocked.Increment(ref _sequence);
                command = $"C{seq}|{command}";
            }

            await _writer.WriteLineAsync(command);
            _logger.LogTrace("{RadioId} TX: {Command}", RadioIdentifier, command);
            WireLog("TX", null, command);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending to FlexRadio {RadioId}", RadioIdentifier);
            RaiseError(ex, ex.Message);
            return false;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Works line by line, so only request, timeout and ct affect the result. On success the result
    /// holds the whole raw R line as ASCII bytes.
    /// </summary>
    public override async Task<TransactResult> TransactAsync(byte[] request, TimeSpan timeout, int expectedResponseLength = 0, CancellationToken ct = default, int echoLength = 0, Func<byte[], bool>? isExpectedFrame = null)
    {
        // FlexRadio responses are line-oriented ("R<seq>|<code>|<body>"), not byte-count.
        // Send the command and wait ONLY for its own sequence-tagged response; unrelated
        // S/V/H/M lines are ignored here.
        var seq = Interlocked.Increment(ref _sequence);
        // Trims both ends, so a request that already ends with a newline is not doubled.
        var command = Encoding.ASCII.GetString(request).Trim();
        var sendLine = $"C{seq}|{command}";

        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is stored before sending, so even an immediate response finds it in
        // HandleResponse.
        _pendingCommands[seq] = tcs;
        try
        {
            // SendAsync sees the "C<seq>|" prefix and leaves it as it is, so the radio echoes the
            // same number that keys this waiter.
            if (!await SendAsync(Encoding.ASCII.GetBytes(sendLine), ct))
            {
                return new TransactResult(TransactStatus.Error, null, false, 0, 0, "Send failed");
            }

            using var timeoutCts = new CancellationTokenSource(timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // The timeout, the caller's cancellation and DisconnectAsync all cancel the same
            // waiter, and all three are reported as a Timeout result.
            linked.Token.Register(() => tcs.TrySetCanceled());

            var resp = await tcs.Task;
            var respBytes = Encoding.ASCII.GetBytes(resp);
            return new TransactResult(TransactStatus.Ok, respBytes, false, respBytes.Length, timeout.TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("{RadioId} TransactAsync TIMEOUT seq={Seq} cmd={Command}", RadioIdentifier, seq, command);
            return new TransactResult(TransactStatus.Timeout, null, false, 0, timeout.TotalMilliseconds, "Response timeout");
        }
        finally
        {
            // Always removes the entry, so a late response for a timed-out sequence finds no
            // waiter and is dropped.
            _pendingCommands.TryRemove(seq, out _);
        }
    }

    /// <summary>
    /// Simply waits for the smaller of the two spans while the receive loop keeps consuming. Quiet
    /// 200 ms with max 100 ms waits 100 ms, and a zero span returns at once.
    /// </summary>
    public override async Task QuiesceReceiveAsync(TimeSpan quietPeriod, TimeSpan maxWait, CancellationToken ct = default)
    {
        // Pure time-bounded drain — no idle-peek. FlexRadio's S-lines (meters etc.) arrive
        // continuously, so a raw stream peek would almost never observe "empty".
        // The receive loop keeps consuming.
        var wait = quietPeriod <= maxWait ? quietPeriod : maxWait;
        if (wait > TimeSpan.Zero)
        {
            await Task.Delay(wait, ct);
        }
    }

    /// <summary>
    /// Sends six commands one after another, each with its own sequence number. SendCommandAsync
    /// registers no waiter, so their responses are only logged. A false send result is not checked.
    /// </summary>
    private async Task SubscribeAsync(CancellationToken ct)
    {
        try
        {
            await SendCommandAsync("<subscription-command-1>", ct);
            await SendCommandAsync("<subscription-command-2>", ct);
            await SendCommandAsync("<subscription-command-3>", ct);
            await SendCommandAsync("<subscription-command-4>", ct);
            await SendCommandAsync("<subscription-command-5>", ct);
            await SendCommandAsync("<subscription-command-6>", ct);
            _logger.LogDebug("FlexRadio {RadioId} subscriptions sent", RadioIdentifier);
            WireLog("RX", null, "[subscribed]");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send subscriptions to FlexRadio {RadioId}", RadioIdentifier);
        }
    }

    /// <summary>
    /// Sends "ping" every 5 s; the first one goes 5 s after connect. It stops on cancellation or on
    /// the first error, and is not restarted.
    /// </summary>
    private async Task StartKeepAlive(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                // Checks again after the delay, so a cancel that lands just as the delay ends
                // sends no ping.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                await SendCommandAsync("ping", ct);
                _logger.LogTrace("Sent keepalive ping to FlexRadio {RadioId}", RadioIdentifier);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FlexRadio {RadioId} keepalive error", RadioIdentifier);
        }
    }

    /// <summary>
    /// Checks only once, 3 s after connect. _hasReceivedUdpBacklog is set when a "udp_unlock"
    /// status line arrives, and if it is still false the check just logs a warning.
    /// </summary>
    private async Task WatchUdpStatusAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            if (!ct.IsCancellationRequested && !_hasReceivedUdpBacklog)
            {
                _logger.LogWarning("FlexRadio {RadioId} sent no UDP status after connect", RadioIdentifier);
                WireLog("TX", null, "[no udp status received]");
            }
        }
        catch (OperationCanceledException)
        {
            // Expected
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FlexRadio {RadioId} UDP status check error", RadioIdentifier);
        }
    }

    /// <summary>
    /// Adds a fresh sequence prefix but registers no waiter, so a true result only means the line
    /// was written.
    /// </summary>
    public Task<bool> SendCommandAsync(string command, CancellationToken ct = default)
    {
        var seq = Interlocked.Increment(ref _sequence);
        return SendAsync(Encoding.ASCII.GetBytes($"C{seq}|{command}"), ct);
    }

    #endregion

    #region Receive Loop

    /// <summary>
    /// Runs until cancelled, a read failure or end of stream. Failures it did not request set State
    /// to Disconnected, stop the keepalive and raise a fatal error. It never reconnects.
    /// </summary>
    private async Task StartReceiveLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        // leaveOpen keeps the shared socket stream open when the reader is disposed as the loop
        // exits.
        using var reader = new StreamReader(stream, new ASCIIEncoding(), detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line;
                try
                {
                    // A null result means the peer closed the stream cleanly, which is handled
                    // below.
                    line = await reader.ReadLineAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    // If our own cancellation is under way, the IO error comes from our shutdown
                    // and is ignored.
                    if (!ct.IsCancellationRequested)
                    {
                        // Stop the keepalive; the receive loop itself just exits.
                        _keepAliveCts?.Cancel();
                        _logger.LogWarning("{RadioId} receive loop IO ended: {Message}", RadioIdentifier, ex.Message);
                        WireLog("RX", null, $"[receive io error] {ex.Message}");
                        State = ConnectionState.Disconnected;
                        RaiseError(ex, ex.Message, isFatal: true);
                    }
                    break;
                }

                if (line == null)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        // Remote close — stop the keepalive as above.
                        _keepAliveCts?.Cancel();
                        _logger.LogWarning("Connection closed by {RadioId} (FlexRadio remote close)", RadioIdentifier);
                        WireLog("RX", null, "[closed by peer]");
                        State = ConnectionState.Disconnected;
                        var closed = new IOException("Connection closed by FlexRadio");
                        RaiseError(closed, closed.Message, isFatal: true);
                    }
                    break;
                }

                // Surrounding whitespace such as a stray '\r' is removed before dispatch; blank
                // lines are skipped and never reach HandleLine.
                line = line.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                _logger.LogTrace("{RadioId} RX: {Line}", RadioIdentifier, line);
                WireLog("RX", null, line);
                HandleLine(line);
            }
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error in FlexRadio receive loop for {RadioId}", RadioIdentifier);
                RaiseError(ex, ex.Message, isFatal: true);
                State = ConnectionState.Disconnected;
            }
        }
    }

    /// <summary>
    /// Sorts each line by its first character, then passes the same line to RaiseDataReceived
    /// whatever its type, including unknown and malformed lines.
    /// </summary>
    private void HandleLine(string line)
    {
        if (line.Length < 1)
        {
            return;
        }

        switch (line[0])
        {
            case 'V':
                HandleVersion(line);
                break;
            case 'H':
                HandleHandle(line);
                break;
            case 'M':
                // M lines are only logged; nothing else acts on them.
                _logger.LogDebug("{RadioId} RX: {Line}", RadioIdentifier, line);
                break;
            case 'R':
                HandleResponse(line);
                break;
            case 'S':
                HandleStatus(line);
                break;
            default:
                _logger.LogTrace("{RadioId} RX: unknown ({First}) {Line}", RadioIdentifier, line[0], line);
                break;
        }

        RaiseDataReceived(Encoding.ASCII.GetBytes(line));
    }

    private void HandleVersion(string line)
    {
        // Everything after the V is kept as sent; a bare "V" gives an empty version.
        _protocolVersion = line.Length > 1 ? line.Substring(1) : string.Empty;
        _logger.LogDebug("FlexRadio {RadioId} version: {Version}", RadioIdentifier, _protocolVersion);
        WireLog("RX", null, $"[version] V{_protocolVersion}");
    }

    private void HandleHandle(string line)
    {
        // "H1A2B" gives the handle "1A2B". A later H line overwrites it, but the ready task
        // completes only once.
        _clientHandle = line.Length > 1 ? line.Substring(1) : string.Empty;
        _isReady = true;
        _logger.LogDebug("FlexRadio {RadioId} client handle: {ClientHandle}", RadioIdentifier, _clientHandle);
        WireLog("RX", null, $"[handle] H{_clientHandle}");

        _readyTcs?.TrySetResult(true);
    }

    /// <summary>
    /// "R5|0|a|b" gives payload "5|0|a|b", split into ["5","0","a|b"]: sequence 5, code "0", body
    /// "a|b". A bare "R5" has one part and is rejected as malformed.
    /// </summary>
    private void HandleResponse(string line)
    {
        // "R<n>|<code>|<body...>" — body may contain '|' characters. Split into at most
        // three parts so the body is never truncated.
        var payload = line.Length > 1 ? line.Substring(1) : string.Empty;
        var parts = payload.Split('|', 3);
        if (parts.Length < 2)
        {
            _logger.LogWarning("FlexRadio {RadioId} malformed response: {Line}", RadioIdentifier, line);
            return;
        }

        if (!long.TryParse(parts[0], out var seq))
        {
            _logger.LogWarning("FlexRadio {RadioId} response with non-numeric sequence {Sequence}: {Line}", RadioIdentifier, parts[0], line);
            return;
        }

        var code = parts[1];
        var body = parts.Length > 2 ? parts[2] : string.Empty;

        // A non-zero code is only logged at debug level; the line still goes to the waiter, so
        // callers must check the code themselves.
        if (!code.Equals("0", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("FlexRadio {RadioId} command {Seq} returned code {Code}: {Body}",
                RadioIdentifier, seq, code, body);
        }

        // Responses with no waiter, such as those to SendCommandAsync or to timed-out
        // transactions, are dropped here.
        if (_pendingCommands.TryGetValue(seq, out var tcs))
        {
            tcs.TrySetResult(line);
        }
    }

    /// <summary>
    /// "S1A|slice 0 freq=14.0" gives type "slice" and fields ["0","freq=14.0"]. Everything before
    /// the first '|' is ignored, and the raw line is also passed on.
    /// </summary>
    private void HandleStatus(string line)
    {
        var separatorIndex = line.IndexOf('|');
        if (separatorIndex < 0)
        {
            _logger.LogWarning("FlexRadio {RadioId} malformed status: {Line}", RadioIdentifier, line);
            return;
        }

        var payload = line[(separatorIndex + 1)..].Trim();
        if (payload.Length == 0)
        {
            return;
        }

        var parts = payload.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return;
        }

        // The type is lowercased, so listeners compare it in lowercase; the fields keep their
        // case.
        var messageType = parts[0].ToLowerInvariant();
        var fields = parts.Length > 1 ? parts[1..] : Array.Empty<string>();

        if (messageType == "udp_unlock")
        {
            _hasReceivedUdpBacklog = true;
        }

        PushMessageReceived?.Invoke(this, new PushMessageEventArgs(messageType, fields, line));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// "C12|x" is true. "C|x" has its pipe at index 1 and is false, "Cx|y" has a non-digit and is
    /// false, and "Cat" has no pipe, so IndexOf gives -1 and it is false.
    /// </summary>
    private static bool LooksLikeSequencedCommand(string command)
    {
        if (command.Length < 3 || command[0] != 'C')
        {
            return false;
        }

        var pipe = command.IndexOf('|');
        if (pipe < 2)
        {
            return false;
        }

        for (var i = 1; i < pipe; i++)
        {
            if (!char.IsDigit(command[i]))
            {
                return false;
            }
        }

        return true;
    }

        #endregion

        /// <summary>
        /// Disconnects first, so both loops are cancelled before their token sources and the send
        /// gate are disposed.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await DisconnectAsync();
            _sendGate.Dispose();
            _receiveCts?.Dispose();
            _keepAliveCts?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
