/*
 * Serves one WebSocket client speaking the TCI text protocol against a single radio reached
 * through the exclusive-control host. RunSessionLoop checks the radio, takes exclusive control,
 * pushes projected state and starts PumpRxQueue, then reads frames; text is split into statements
 * and queued with a timestamp, and the pump runs queued items one at a time. Statements go to a
 * full-state push, the audio negotiator or the command map, whose writes become host requests; a
 * failed write re-pushes projected state. Writes from the pump, the RX forwarding task and the TX
 * pacing task all pass through the one-permit send gate. Teardown drains the pump, stops audio and
 * releases exclusive control.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Radio;
using LORVOLIA.Emulation.Tci;
using Microsoft.Extensions.Logging;

/// <summary>
/// One client's whole TCI connection: tidy parse on receive, bundle → typed
/// command → scoped occupancy lifecycle → CAT issue → translate back. Sends
/// serialise on a gate; the read loop never blocks on a PTT timeout.
/// </summary>
internal sealed partial class TciClientSession : IAsyncDisposable
{
    /// <summary>
    /// "N" formats the GUID as 32 hex digits without hyphens, so the id looks like "tci-3f2a9c1b".
    /// The same id is the client id in host requests, the owner passed when exclusive control is
    /// released and the key for audio hub calls.
    /// </summary>
    private readonly string _sessionId = $"tci-{Guid.NewGuid().ToString("N")[..8]}";
    private readonly WebSocket _socket;
    private readonly IExclusiveControlHost _host;
    private readonly string _radioId;
    private readonly string _profileName;
    private readonly string _machineId;
    /// <summary>
    /// One permit, so only one SendAsync or CloseOutputAsync is in flight at a time. A WebSocket
    /// allows only one outstanding send, and three tasks write here. Every holder releases the
    /// permit in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly TciStatementReader _reader = new();
    private readonly HashSet<string> _awaitedAsciiCommands =
        new(StringComparer.Ordinal);
    private readonly ILogger _logger;
    private TciProjection? _projection;
    /// <summary>
    /// AnnounceCapabilities fills this with at most the first two profile VFOs. While it is empty,
    /// EnsureVfoSelected adds no "vfo" parameter and lets the request go through unchanged.
    /// </summary>
    private IReadOnlyList<string> _serveableVfos = Array.Empty<string>();
    private bool
        _receiveOnlyLatch, _translating, _attached, _onTx;
    /// <summary>
    /// SendCloseFrame sets this and DisposeAsync reads it, possibly from another task. It becomes
    /// the release reason, with "session ended" used when it is null.
    /// </summary>
    private volatile string? _closeReason;
    private bool _audioDisabled, _audioAttached;
    private IRadioHandler? _radio;
    private bool _exclusiveHeld, _announced;
    /// <summary>
    /// Current audio settings. StartCapture, AcquireTransmitLease, PaceTxAudio, the RX frame
    /// builder and HandleTxAudio all read it. ProcessStatement replaces it only when the negotiator
    /// answers Applied.
    /// </summary>
    private TciAudioNegotiation _negotiation = TciAudioNegotiation.Default;
    private AudioCaptureSubscription? _captureSub;
    /// <summary>
    /// Used twice: as the longest wait for the send gate in WaitForSlot, and as the longest wait in
    /// WatchdogWait for the pump to drain.
    /// </summary>
    private static readonly TimeSpan HardWriteTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// One threshold for two warnings in TimedCommandSend: time spent in the queue and time spent
    /// running a command.
    /// </summary>
    private static readonly TimeSpan SlowCommandThreshold = TimeSpan.FromMilliseconds(200);
    private DateTime _captureNoDataLogged;
    private long _capturePaceTicks;
    private static readonly TimeSpan ZombieDrainTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// StartCapture resets both with Interlocked. The second holds a DateTime tick value for when
    /// the next capture statistics are due.
    /// </summary>
    private Task? _captureTask; private long _captureBytesOut, _captureNextBytesTicks;
    private CancellationTokenSource? _captureCancel;
    private bool _audioIsTx, _transmitPttKnown;
    private int _transmitBacklogAbandoned;
    /// <summary>
    /// This lock guards _pendingAudio and _pendingAudioClosed together, so the pump sees a
    /// consistent pair when it takes an item or checks whether the queue has closed.
    /// </summary>
    private readonly object _pendingAudioGate = new();
    /// <summary>
    /// Starts at zero. PumpRxQueue waits for a permit before looking at the head of _pendingAudio,
    /// so it sleeps while nothing is signalled.
    /// </summary>
    private readonly SemaphoreSlim _pendingAudioPermits = new(0);
    private readonly LinkedList<QueuedStatement> _pendingAudio = new();
    private bool _pendingAudioClosed;
    /// <summary>
    /// DateTime.MinValue means no resync time has been set yet.
    /// </summary>
    private DateTime _pendingAudioResyncAfter = DateTime.MinValue;
    private Task? _pumpTask;
    private CancellationTokenSource? _loopCancel;
    private AudioTransmitLease? _transmitLease;
    private CancellationTokenSource? _transmitStartCancel;
    private Task? _transmitStartTask;
    private bool _txAudioRequested, _pttActive;
    /// <summary>
    /// StartCapture sets the next statistics deadline one interval ahead. For example, a start at
    /// 12:00:00 UTC gives a deadline of 12:01:00.
    /// </summary>
    private static readonly TimeSpan CaptureStatsInterval = TimeSpan.FromMinutes(1);
    private readonly MemoryStream _binaryBuffer = new();

    /// <summary>
    /// Matched case-insensitively, so "AUDIO_START" also counts. DispatchStatement sends these
    /// commands to TciAudioNegotiator instead of TciCommandMap.
    /// </summary>
    private static readonly HashSet<string> AudioCommands =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "audio_start", "audio_stop", "audio_samplerate", "audio_sample_format", "audio_channels",
            "audio_samples_per_packet", "audio_tx_audio_buffering"
        };

    /// <summary>
    /// A queue entry holds a parsed statement or a raw binary frame. EnqueuedTicks is in
    /// Environment.TickCount64 milliseconds, which TimedCommandSend compares to its own start time.
    /// </summary>
    private readonly record struct QueuedStatement(
        TciStatement? Statement, byte[]? Frame, long EnqueuedTicks)
    {
        /// <summary>
        /// The kind depends only on Frame. TimedCommandSend assumes Statement has a value whenever
        /// Frame is null.
        /// </summary>
        public bool IsBinary => Frame is not null;
    }

    public TciClientSession(WebSocket socket, IExclusiveControlHost host,
        string radioId, string profileName, string machineId, ILogger logger)
    {
        _socket = socket; _host = host; _radioId = radioId;
        _profileName = profileName; _machineId = machineId; _logger = logger;
    }

    /// <summary>
    /// Capture and transmit stop first because their tasks write through _sendGate, which is
    /// disposed further down. The StateChanged handler is removed before exclusive control is
    /// released. A failed release is logged rather than thrown, so the remaining disposals still
    /// run. RunSessionLoop calls this from its finally block after the pump has drained.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopCapture();
        await StopTransmit();
        if (_radio != null)
        {
            _radio.StateChanged -= OnRadioStateChanged;
            _radio = null;
        }
        if (_exclusiveHeld)
        {
            _exclusiveHeld = false;
            try
            {
                await _host.ReleaseExclusiveAsync(_radioId, _sessionId, _closeReason ?? "session ended");
                _logger.LogInformation("TCI {RadioId}/{SessionId}: exclusive control released", _radioId, _sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TCI {RadioId}/{SessionId}: releasing exclusive control failed", _radioId, _sessionId);
            }
        }
        _sendGate.Dispose();
        _pendingAudioPermits.Dispose();
        _binaryBuffer.Dispose();
        // After the queue is marked closed and cleared, the pump finds no work and returns the
        // next time it wakes.
        lock (_pendingAudioGate)
        {
            _pendingAudioClosed = true;
            _pendingAudio.Clear();
        }
    }

    /// <summary>
    /// Takes the pump task and clears the field, so a second call returns at once. Closing the
    /// queue lets the pump return after its last item. If the pump has not finished within
    /// HardWriteTimeout, the session is aborted instead of waiting longer. Errors from the pump are
    /// only logged at debug level.
    /// </summary>
    private async Task WatchdogWait()
    {
        var pump = _pumpTask;
        _pumpTask = null;
        if (pump == null) return;
        ClosePendingQueue();
        try
        {
            if (await Task.WhenAny(pump, Task.Delay(HardWriteTimeout)) != pump)
            {
                _logger.LogWarning("TCI {RadioId}/{SessionId}: command pump did not drain within {Seconds} s",
                    _radioId, _sessionId, HardWriteTimeout.TotalSeconds);
                AbortSession("command pump did not drain");
                return;
            }
            await pump;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: command pump ended with an error", _radioId, _sessionId);
        }
    }

    /// <summary>
    /// Example of the queue wait: enqueued at 10000 ms and started at 10350 ms gives 350 ms, which
    /// is above the 200 ms threshold and logs a warning. Cancellation is rethrown so the pump
    /// stops. Any other failure is logged, so one bad command does not end the pump. Run time is
    /// measured for failed commands too.
    /// </summary>
    private async Task TimedCommandSend(QueuedStatement queuedStatement, CancellationToken token)
    {
        var started = Environment.TickCount64;
        var queued = TimeSpan.FromMilliseconds(started - queuedStatement.EnqueuedTicks);
        var command = queuedStatement.IsBinary ? "<binary>" : queuedStatement.Statement!.Value.Command;
        if (queued > SlowCommandThreshold)
            _logger.LogWarning("TCI {RadioId}/{SessionId}: {Command} waited {Milliseconds} ms in the queue",
                _radioId, _sessionId, command, queued.TotalMilliseconds);
        try
        {
            if (queuedStatement.IsBinary)
                await HandleTxAudio(queuedStatement.Frame!, token);
            else
                await DispatchStatement(queuedStatement.Statement!.Value, token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TCI {RadioId}/{SessionId}: {Command} failed", _radioId, _sessionId, command);
        }
        var elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - started);
        if (elapsed > SlowCommandThreshold)
            _logger.LogWarning("TCI {RadioId}/{SessionId}: {Command} took {Milliseconds} ms",
                _radioId, _sessionId, command, elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Pushes the full projection with no cancellation and no requested key. A failure is logged at
    /// debug level and never reaches the caller.
    /// </summary>
    private async Task FlushQuietly()
    {
        try
        {
            await PushProjection(CancellationToken.None, null);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: state push failed", _radioId, _sessionId);
        }
    }

    /// <summary>
    /// The reason is stored before any early return, so DisposeAsync uses it for the release even
    /// when no close frame goes out. The gate wait is capped at one second. CloseOutputAsync sends
    /// the close frame without waiting for the client's reply.
    /// </summary>
    private async Task SendCloseFrame(string reason)
    {
        _closeReason = reason;
        try
        {
            if (_socket.State != WebSocketState.Open) return;
            if (!await _sendGate.WaitAsync(TimeSpan.FromSeconds(1)))
            {
                _logger.LogDebug("TCI {RadioId}/{SessionId}: send gate busy, close frame skipped", _radioId, _sessionId);
                return;
            }
            try
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
            }
            finally
            {
                _sendGate.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: sending the close frame failed", _radioId, _sessionId);
        }
    }

    /// <summary>
    /// Asks the hub for a transmit lease at the negotiated sample rate. A null lease, or a lease
    /// that comes back with FormatMismatch, means no TX audio; the mismatched lease is disposed at
    /// once. On success the pacing task gets its own CancellationTokenSource, not linked to the
    /// caller's token, so only StopTransmit ends it.
    /// </summary>
    private async Task AcquireTransmitLease(CancellationToken token)
    {
        var hub = ResolveAudioHub();
        if (hub == null)
        {
            _logger.LogWarning("TCI {RadioId}: no audio hub, TX audio unavailable", _radioId);
            return;
        }
        var result = await hub.AcquireTransmitAsync(_sessionId, _negotiation.SampleRateHz, token);
        if (result.Lease == null)
        {
            _logger.LogWarning("TCI {RadioId}/{SessionId}: TX audio not granted: {Detail}", _radioId, _sessionId, result.Detail);
            return;
        }
        if (result.Status == AudioStreamStatus.FormatMismatch)
        {
            _logger.LogWarning("TCI {RadioId}/{SessionId}: TX audio lease refused: {Detail}", _radioId, _sessionId, result.Detail);
            await result.Lease.DisposeAsync();
            return;
        }
        _transmitLease = result.Lease;
        _audioIsTx = false;
        var cancel = new CancellationTokenSource();
        _transmitStartCancel = cancel;
        _transmitStartTask = PaceTxAudio(_negotiation, cancel.Token);
        _logger.LogInformation("TCI {RadioId}/{SessionId}: TX audio started ({SampleRate} Hz, {Channels} ch)",
            _radioId, _sessionId, result.Lease.Format.SampleRateHz, result.Lease.Format.Channels);
    }

    /// <summary>
    /// The order matters. The radio check and exclusive control come before any state is sent.
    /// Events are attached before the first push, and the pump starts before receiving so queued
    /// statements run while reads continue. Cancellation, socket loss and other failures are logged
    /// in different ways. The finally block always drains the pump before disposing the session.
    /// </summary>
    public async Task RunSessionLoop(CancellationToken token)
    {
        using var loopCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        _loopCancel = loopCancel;
        var loopToken = loopCancel.Token;
        try
        {
            try
            {
                if (!CanServeRadio())
                {
                    await CloseSocketAsync("radio unavailable", loopToken);
                    return;
                }
                if (!await TryAcquireExclusiveAsync(loopToken)) return;
                AttachRadioEvents();
                await PushProjection(loopToken, null);
                _pumpTask = PumpRxQueue(loopToken);
                await ReceiveMessagesAsync(loopToken);
            }
            catch (OperationCanceledException)
            {
                NoteDisconnect("cancelled");
            }
            catch (WebSocketException ex)
            {
                _logger.LogInformation("TCI {RadioId}/{SessionId}: connection lost: {Message}", _radioId, _sessionId, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TCI {RadioId}/{SessionId}: session failed", _radioId, _sessionId);
            }
        }
        finally
        {
            await WatchdogWait();
            _loopCancel = null;
            await DisposeAsync();
        }
    }

    /// <summary>
    /// Runs the full close handshake with PolicyViolation, and only while the socket is still Open.
    /// A failure is logged at debug level.
    /// </summary>
    private async Task CloseSocketAsync(string reason, CancellationToken token)
    {
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: closing the socket failed", _radioId, _sessionId);
        }
    }

    /// <summary>
    /// Reacts only to a change of the radio's PTT. _pttActive is updated before the streaming
    /// check, so a rising edge while not streaming is used up: no lease is taken until PTT goes off
    /// and on again. A rising edge without a prior TX audio request logs a warning but still takes
    /// the lease. A falling edge clears the request flag and stops transmit.
    /// </summary>
    private async Task UpdateStreamingState(bool newValue, CancellationToken token)
    {
        var previous = _pttActive;
        if (newValue == previous) return;
        _pttActive = newValue;
        if (newValue && !previous)
        {
            if (!_negotiation.Streaming)
            {
                _logger.LogInformation("TCI {RadioId}/{SessionId}: PTT on without audio streaming", _radioId, _sessionId);
                return;
            }
            if (!_txAudioRequested)
                _logger.LogWarning("TCI {RadioId}/{SessionId}: PTT on without a TX audio request", _radioId, _sessionId);
            await AcquireTransmitLease(token);
        }
        else if (!newValue && previous)
        {
            _txAudioRequested = false;
            await StopTransmit();
        }
    }

    /// <summary>
    /// Mirrors AcquireTransmitLease for receive: a null subscription or FormatMismatch leaves
    /// capture off, and a mismatched subscription is disposed. The capture token is linked to the
    /// caller's token, which is the loop token passed down through the pump, so ending the session
    /// also stops forwarding.
    /// </summary>
    private async Task StartCapture(CancellationToken token)
    {
        var hub = ResolveAudioHub();
        if (hub == null)
        {
            _logger.LogWarning("TCI {RadioId}: no audio hub, RX audio unavailable", _radioId);
            return;
        }
        var result = await hub.SubscribeCaptureAsync(_sessionId, _negotiation.SampleRateHz, token);
        if (result.Subscription == null)
        {
            _logger.LogWarning("TCI {RadioId}/{SessionId}: RX audio not granted: {Detail}", _radioId, _sessionId, result.Detail);
            return;
        }
        if (result.Status == AudioStreamStatus.FormatMismatch)
        {
            _logger.LogWarning("TCI {RadioId}/{SessionId}: RX audio subscription refused: {Detail}", _radioId, _sessionId, result.Detail);
            await result.Subscription.DisposeAsync();
            return;
        }
        _captureSub = result.Subscription;
        _captureNoDataLogged = DateTime.UtcNow;
        Interlocked.Exchange(ref _captureBytesOut, 0L);
        Interlocked.Exchange(ref _captureNextBytesTicks, _captureNoDataLogged.Add(CaptureStatsInterval).Ticks);
        _captureCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        _captureTask = ForwardAudio(result.Subscription.Buffers, _captureCancel.Token);
        _logger.LogInformation("TCI {RadioId}/{SessionId}: RX audio started ({SampleRate} Hz, {Channels} ch)",
            _radioId, _sessionId, result.Subscription.Format.SampleRateHz, result.Subscription.Format.Channels);
    }

    /// <summary>
    /// Uses a 20480-byte buffer. Each text chunk is decoded and passed to _reader on its own, and
    /// every statement it returns is queued with the current tick. Binary chunks go to
    /// AppendBinaryFragment together with their end-of-message flag. The warning reports the
    /// 8192-byte statement limit whenever the reader says it discarded an overlong statement.
    /// </summary>
    private async Task ReceiveMessagesAsync(CancellationToken token)
    {
        var buffer = new byte[20480];
        while (!token.IsCancellationRequested && _socket.State == WebSocketState.Open)
        {
            var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                NoteDisconnect("client closed");
                try
                {
                    // The close is answered with NormalClosure only in CloseReceived state, so a
                    // socket that is already closing is not closed a second time.
                    if (_socket.State == WebSocketState.CloseReceived)
                        await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: answering the close failed", _radioId, _sessionId);
                }
                return;
            }
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                AppendBinaryFragment(buffer, result.Count, result.EndOfMessage);
            }
            else
            {
                var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                foreach (var statement in _reader.Read(text))
                    Enqueue(new QueuedStatement(statement, null, Environment.TickCount64));
                if (_reader.OverflowDiscarded)
                    _logger.LogWarning("TCI {RadioId}/{SessionId}: statement longer than {Limit} bytes discarded",
                        _radioId, _sessionId, 8192);
            }
        }
    }

    /// <summary>
    /// Parameters are copied into a new dictionary so EnsureVfoSelected can add "vfo" without
    /// changing the resolution. If VFO selection fails, the projection for the key is re-pushed so
    /// the client sees the value the radio kept. On success the local PTT and TX-request flags are
    /// updated; on failure the detail is built and the projection re-pushed.
    /// </summary>
    private async Task DispatchCommand(TciStatement statement, TciCommandResolution resolution, CancellationToken token)
    {
        var request = new RequestMessage { ClientId = _sessionId, RadioId = _radioId, Action = resolution.Action };
        request.Params = resolution.Parameters == null ? null : new Dictionary<string, object>(resolution.Parameters);
        if (resolution.Action == "set_frequency" && !await EnsureVfoSelected(request, token))
        {
            await PushProjection(token, resolution.ProjectionKey);
            return;
        }
        // Only a trx that turns PTT on while streaming tells the hub to expect TX audio. This
        // happens before the host request, so the hub is ready before PTT can change.
        if (statement.Command == "trx" && resolution.Action == "set_ptt" && resolution.Parameters != null
            && resolution.Parameters.TryGetValue("on", out var requested) && requested is true && _negotiation.Streaming)
            ResolveAudioHub()?.ExpectTransmitAudio();
        var response = await _host.ProcessAsOwnerAsync(_radioId, _sessionId, request, token);
        if (response.Success)
        {
            if (resolution.Action == "set_ptt" && resolution.Parameters != null
                && resolution.Parameters.TryGetValue("on", out var ptt))
                _onTx = ptt is true;
            if (statement.Command == "trx" && resolution.Action == "set_ptt")
                _txAudioRequested = resolution.TxAudioRequested;
            _logger.LogDebug("TCI {RadioId}: {Command} → {Action} done", _radioId, statement.Command, resolution.Action);
            return;
        }
        var error = response.Error;
        // Example: an error with Code 5 and Message "busy" gives "error 5: busy". With no error
        // object the status is used, or "unknown" when that is null too.
        var detail = error == null
            ? response.Status ?? "unknown"
            : "error " + error.Code + ": " + error.Message;
        _logger.LogWarning("TCI {RadioId}: {Command} → {Action} failed: {Detail}",
            _radioId, statement.Command, resolution.Action, detail);
        await PushProjection(token, resolution.ProjectionKey);
    }

    /// <summary>
    /// Puts the first serveable VFO into the request. Returns true (go ahead) when there are no
    /// VFOs, no state, set_frequency is not scoped to the "active" VFO, or the active VFO already
    /// matches. Example: VFOs ["A","B"], scope "active", ActiveVfo "B": vfo=A is set and set_vfo A
    /// is sent first, and the result follows its success. Cancellation propagates; other errors
    /// return false.
    /// </summary>
    private async Task<bool> EnsureVfoSelected(RequestMessage request, CancellationToken token)
    {
        try
        {
            if (_serveableVfos.Count == 0) return true;
            var vfo = _serveableVfos[0];
            request.Params ??= new Dictionary<string, object>();
            request.Params["vfo"] = vfo;
            var state = _host.GetProjectedState(_radioId);
            if (state == null) return true;
            if (!(state.CommandVfoScopes.TryGetValue("set_frequency", out var scope)
                  && string.Equals(scope, "active", StringComparison.OrdinalIgnoreCase))
                || string.Equals(state.ActiveVfo, vfo, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!state.AvailableCommands.Contains("set_vfo", StringComparer.OrdinalIgnoreCase))
            {
                _logger.LogWarning("TCI {RadioId}: active VFO {ActiveVfo} differs from {Vfo} and cannot be switched",
                    _radioId, state.ActiveVfo, vfo);
                return false;
            }
            _logger.LogInformation("TCI {RadioId}: selecting VFO {Vfo} (was {ActiveVfo})", _radioId, vfo, state.ActiveVfo);
            var response = await _host.ProcessAsOwnerAsync(_radioId, _sessionId, new RequestMessage
            {
                ClientId = _sessionId,
                RadioId = _radioId,
                Action = "set_vfo",
                Params = new Dictionary<string, object> { ["vfo"] = vfo }
            }, token);
            if (!response.Success)
            {
                var error = response.Error;
                var detail = error == null
                    ? response.Status ?? "unknown"
                    : "error " + error.Code + ": " + error.Message;
                _logger.LogWarning("TCI {RadioId}: selecting VFO {Vfo} failed: {Detail}", _radioId, vfo, detail);
                return false;
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TCI {RadioId}: VFO selection failed", _radioId);
            return false;
        }
    }

    /// <summary>
    /// The field is cleared first, so a second call returns at once. The subscription is disposed
    /// before waiting at most two seconds for the forwarding task. On timeout the forwarding token
    /// is cancelled rather than waiting longer, and the field and token source are cleared either
    /// way.
    /// </summary>
    private async Task StopCapture()
    {
        var subscription = _captureSub;
        _captureSub = null;
        if (subscription == null) return;
        try
        {
            await subscription.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: disposing the RX subscription failed", _radioId, _sessionId);
        }
        var task = _captureTask;
        if (task != null)
        {
            try
            {
                await task.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("TCI {RadioId}/{SessionId}: RX forwarding did not stop in time", _radioId, _sessionId);
                _captureCancel?.Cancel();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: RX forwarding ended with an error", _radioId, _sessionId);
            }
        }
        _captureTask = null;
        _captureCancel?.Dispose();
        _captureCancel = null;
        _logger.LogInformation("TCI {RadioId}/{SessionId}: RX audio stopped", _radioId, _sessionId);
    }

    /// <summary>
    /// Sends header-only TxChrono frames on an absolute schedule, so the delays do not add up.
    /// ticksPerPacket = SamplesPerPacket × Stopwatch.Frequency / SampleRateHz. For 2048 samples at
    /// 48000 Hz that is about 42.67 ms, so packet 3 is due at start + 128 ms. The length field is
    /// SamplesPerPacket × Channels.
    /// </summary>
    private async Task PaceTxAudio(TciAudioNegotiation negotiation, CancellationToken token)
    {
        var ticksPerPacket = (double)negotiation.SamplesPerPacket * Stopwatch.Frequency / negotiation.SampleRateHz;
        var start = Stopwatch.GetTimestamp();
        long packets = 0;
        while (!token.IsCancellationRequested)
        {
            packets++;
            var waitMs = (start + (long)(packets * ticksPerPacket) - Stopwatch.GetTimestamp()) * 1000d / Stopwatch.Frequency;
            if (waitMs > 0d)
                await Task.Delay(TimeSpan.FromMilliseconds(waitMs), token);
            else if (-waitMs > 200d)
                start += (long)(-waitMs / 1000d * Stopwatch.Frequency);
            var header = new TciAudioStreamHeader(0u, (uint)negotiation.SampleRateHz, negotiation.SampleFormat, 0u, 0u,
                (uint)(negotiation.SamplesPerPacket * negotiation.Channels), TciStreamKind.TxChrono, (uint)negotiation.Channels);
            await SendBinaryFrame(header.ToFrame(default), token);
        }
    }

    /// <summary>
    /// The fields are taken and cleared first, so an overlapping call finds nothing to stop. Pacing
    /// is cancelled and awaited before the lease is disposed, so no frame is sent after the lease
    /// is gone. "TX audio stopped" is logged only when a lease existed.
    /// </summary>
    private async Task StopTransmit()
    {
        var cancel = _transmitStartCancel;
        var task = _transmitStartTask;
        _transmitStartCancel = null;
        _transmitStartTask = null;
        if (cancel != null)
        {
            try { cancel.Cancel(); } catch (ObjectDisposedException) { }
        }
        if (task != null)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: TX pacing ended with an error", _radioId, _sessionId);
            }
        }
        cancel?.Dispose();
        var lease = _transmitLease;
        _transmitLease = null;
        if (lease == null) return;
        try
        {
            await lease.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: disposing the TX lease failed", _radioId, _sessionId);
        }
        _logger.LogInformation("TCI {RadioId}/{SessionId}: TX audio stopped", _radioId, _sessionId);
    }

    /// <summary>
    /// An Applied result replaces the negotiation, sends the echo line and then starts or stops
    /// capture only on a change of Streaming. A second audio_start therefore does not subscribe
    /// twice.
    /// </summary>
    private async Task ProcessStatement(TciStatement statement, CancellationToken token)
    {
        var resolution = TciAudioNegotiator.Resolve(statement, _negotiation);
        switch (resolution.Outcome)
        {
            case TciAudioCommandOutcome.Applied:
                var wasStreaming = _negotiation.Streaming;
                _negotiation = resolution.Negotiation;
                if (resolution.EchoLine != null)
                    await SendText(resolution.EchoLine, token);
                if (_negotiation.Streaming && !wasStreaming)
                    await StartCapture(token);
                else if (!_negotiation.Streaming && wasStreaming)
                    await StopCapture();
                break;
            case TciAudioCommandOutcome.Read:
                if (resolution.ReadLine != null)
                    await SendText(resolution.ReadLine, token);
                break;
            case TciAudioCommandOutcome.Rejected:
                _logger.LogWarning("TCI {RadioId}: {Command} rejected: {Reason}", _radioId, statement.Command, resolution.Reason);
                break;
        }
    }

    /// <summary>
    /// Builds an RX frame from the buffer, the current negotiation and the machine id. It sends
    /// without a cancellation token, but the gate wait is still limited by HardWriteTimeout.
    /// Failures are logged at debug level, so one bad frame does not end ForwardAudio.
    /// </summary>
    private async Task WriteRxFrame(AudioBuffer buffer)
    {
        try
        {
            var frame = TciAudioRxFrameBuilder.BuildFrame(buffer, _negotiation, _machineId, 0u);
            TrackCapturedSamples(buffer.SampleCount);
            await SendBinaryFrame(frame, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: sending an RX frame failed", _radioId, _sessionId);
        }
    }

    /// <summary>
    /// The single consumer, so statements and TX frames run strictly in arrival order. A permit
    /// with an empty list means the queue closed (return) or there is nothing to do (wait again).
    /// Cancellation and ObjectDisposedException, which the permit semaphore throws once
    /// DisposeAsync disposes it, end the pump quietly. Any other exception aborts the session.
    /// </summary>
    private async Task PumpRxQueue(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await _pendingAudioPermits.WaitAsync(token);
                QueuedStatement next;
                lock (_pendingAudioGate)
                {
                    if (_pendingAudio.First == null)
                    {
                        if (_pendingAudioClosed) return;
                        continue;
                    }
                    next = _pendingAudio.First.Value;
                    _pendingAudio.RemoveFirst();
                }
                await TimedCommandSend(next, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TCI {RadioId}/{SessionId}: command pump failed", _radioId, _sessionId);
            AbortSession("command pump failed");
        }
    }

    /// <summary>
    /// With no state the socket is closed and false is returned. Otherwise the first two profile
    /// VFOs become serveable. The mapped count is supported modes minus unmapped ones: 12 supported
    /// and 2 unmapped logs 10. _announced is set only after every line is sent, so PushProjection
    /// stays silent until then.
    /// </summary>
    private async Task<bool> AnnounceCapabilities(CancellationToken token)
    {
        var state = _host.GetProjectedState(_radioId);
        if (state == null)
        {
            _logger.LogWarning("TCI {RadioId}: no radio state to announce", _radioId);
            await CloseSocketAsync("radio state unavailable", token);
            return false;
        }
        var profile = TciDeviceProfileFactory.FromState(state, _profileName);
        var announcement = TciCapabilityAnnouncer.Build(profile);
        _serveableVfos = profile.AvailableVfos.Take(2).ToList();
        if (announcement.UnmappableModes.Count > 0)
            _logger.LogWarning("TCI {RadioId}: {Mapped} modes announced, {Unmapped} without TCI name: {Modes}",
                _radioId, (state.SupportedModes?.Count ?? 0) - announcement.UnmappableModes.Count,
                announcement.UnmappableModes.Count, string.Join(", ", announcement.UnmappableModes));
        foreach (var line in announcement.Lines)
            await SendText(line, token);
        _announced = true;
        _logger.LogInformation("TCI {RadioId}/{SessionId}: announced {Lines} lines as {Device}",
            _radioId, _sessionId, announcement.Lines.Count, profile.DeviceName);
        return true;
    }

    /// <summary>
    /// True means the caller now holds the gate and must release it. Cancellation returns false
    /// without aborting. A timeout aborts the session with a reason such as "send gate busy for a
    /// binary frame after 5 s, closing session".
    /// </summary>
    private async Task<bool> WaitForSlot(string text, CancellationToken token)
    {
        try
        {
            if (await _sendGate.WaitAsync(HardWriteTimeout, token)) return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        AbortSession($"send gate busy for a {text} frame after {HardWriteTimeout.TotalSeconds:F0} s"
            + ", closing session");
        return false;
    }

    /// <summary>
    /// Frames are dropped if they cannot be parsed, are not TxAudio, or arrive with no lease. The
    /// channel count comes from the negotiation, not the header. A rate that differs from the lease
    /// is dropped, for example 44100 Hz against 48000 Hz. Otherwise the buffer is adapted to the
    /// lease's channel count and written.
    /// </summary>
    private async Task HandleTxAudio(byte[] payload, CancellationToken token)
    {
        if (!TciAudioStreamHeader.TryParse(payload, out var header, out var samples))
        {
            _logger.LogWarning("TCI {RadioId}/{SessionId}: unreadable audio frame of {Length} bytes",
                _radioId, _sessionId, payload.Length);
            return;
        }
        if (header.StreamKind != TciStreamKind.TxAudio)
        {
            _logger.LogWarning("TCI {RadioId}/{SessionId}: unexpected stream kind {Kind}",
                _radioId, _sessionId, header.StreamKind);
            return;
        }
        var lease = _transmitLease;
        if (lease == null)
        {
            _logger.LogDebug("TCI {RadioId}/{SessionId}: TX audio without a lease dropped", _radioId, _sessionId);
            return;
        }
        try
        {
            var pcm = TciAudioSampleFormatConverter.ConvertToInt16(SlicePayload(header, samples), header.SampleFormat);
            var buffer = new AudioBuffer(new AudioFormat((int)header.SampleRate, _negotiation.Channels), pcm);
            if (buffer.Format.SampleRateHz != lease.Format.SampleRateHz)
            {
                _logger.LogWarning("TCI {RadioId}/{SessionId}: TX audio at {ClientRate} Hz, device expects {DeviceRate} Hz",
                    _radioId, _sessionId, buffer.Format.SampleRateHz, lease.Format.SampleRateHz);
                return;
            }
            var adapted = AudioChannelAdapter.AdaptToDeviceChannels(buffer, lease.Format.Channels);
            await lease.WriteAsync(adapted, token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCI {RadioId}/{SessionId}: writing TX audio failed", _radioId, _sessionId);
        }
    }

    /// <summary>
    /// Each line gets a ";" terminator, so "trx:0,true" is sent as "trx:0,true;". Nothing is sent
    /// when the socket is not Open or no slot is free.
    /// </summary>
    private async Task SendText(string text, CancellationToken token)
    {
        if (_socket.State != WebSocketState.Open) return;
        if (!await WaitForSlot("text", token)) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text + ";");
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Forwards buffers until the channel completes or the token is cancelled. Cancellation ends
    /// quietly, and other errors are logged as warnings.
    /// </summary>
    private async Task ForwardAudio(ChannelReader<AudioBuffer> reader, CancellationToken token)
    {
        try
        {
            await foreach (var buffer in reader.ReadAllAsync(token))
                await WriteRxFrame(buffer);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TCI {RadioId}/{SessionId}: RX forwarding failed", _radioId, _sessionId);
        }
    }

    /// <summary>
    /// Answers a read from the last cached projection, not from fresh state. Before the first push
    /// _projection is null, so the read gets no reply and is only logged.
    /// </summary>
    private async Task SendProjectedLine(string? line, CancellationToken token)
    {
        if (line == null) return;
        var message = _projection?.Messages.FirstOrDefault(m => m.Key == line);
        if (message is not { } found || string.IsNullOrEmpty(found.Line))
        {
            _logger.LogDebug("TCI {RadioId}: no projected line for {Key}", _radioId, line);
            return;
        }
        await SendText(found.Line, token);
    }

    /// <summary>
    /// Routing order: a full-state request first, then audio commands, then the command map. TX
    /// audio counts as available only when the hub has render configured and streaming is
    /// negotiated. A Write updates local tracking before the host request is sent.
    /// </summary>
    private async Task DispatchStatement(TciStatement statement, CancellationToken token)
    {
        _logger.LogDebug("TCI {RadioId}/{SessionId}: {Command} {Arguments}",
            _radioId, _sessionId, statement.Command, string.Join(",", statement.Arguments));
        if (RequestsFullState(statement))
        {
            await PushProjection(token, null);
            return;
        }
        if (AudioCommands.Contains(statement.Command))
        {
            await ProcessStatement(statement, token);
            return;
        }
        var txAudioAvailable = (ResolveAudioHub()?.RenderConfigured ?? false) && _negotiation.Streaming;
        var resolution = TciCommandMap.Resolve(statement, _serveableVfos, txAudioAvailable);
        switch (resolution.Outcome)
        {
            case TciCommandOutcome.Write:
                TrackLocalState(statement, resolution);
                await DispatchCommand(statement, resolution, token);
                break;
            case TciCommandOutcome.Read:
                await SendProjectedLine(resolution.ProjectionKey, token);
                break;
            case TciCommandOutcome.Rejected:
                _logger.LogWarning("TCI {RadioId}: {Command} rejected: {Reason}", _radioId, statement.Command, resolution.Reason);
                break;
            default:
                _logger.LogWarning("TCI {RadioId}: {Command} not supported: {Reason}", _radioId, statement.Command, resolution.Reason);
                break;
        }
    }

    /// <summary>
    /// Sends the bytes as one complete binary message, holding the send gate in the same way as
    /// SendText.
    /// </summary>
    private async Task SendBinaryFrame(byte[] bytes, CancellationToken token)
    {
        if (_socket.State != WebSocketState.Open) return;
        if (!await WaitForSlot("binary", token)) return;
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, token);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Does nothing until the capabilities are announced and while the socket is not Open. The PTT
    /// edge is handled before projecting, so TX audio follows the radio. Transmit is allowed only
    /// when the radio is connected and the profile is not receive-only. Only the changes since the
    /// stored projection are sent, and the new projection replaces the stored one.
    /// </summary>
    private async Task PushProjection(CancellationToken token, string? text)
    {
        if (!_announced || _socket.State != WebSocketState.Open) return;
        var state = _host.GetProjectedState(_radioId);
        if (state == null) return;
        await UpdateStreamingState(state.Ptt, token);
        var projection = TciStateProjector.Project(new TciProjectionInput(state,
            state.ConnectionStatus == RadioConnectionStatus.Connected
                && !TciDeviceProfileFactory.FromState(state, _profileName).ReceiveOnly,
            _onTx, _audioDisabled, _audioAttached));
        ObserveProjection(projection);
        IReadOnlyList<TciProjectedMessage> delta = TciStateProjector.Delta(_projection, projection);
        _projection = projection;
        // When a requested key did not change, its current line is still added, so the client gets
        // an answer. For example, after a failed set the value is unchanged and the delta is
        // empty, yet that key's line is still sent.
        if (text != null && !delta.Any(m => m.Key == text))
        {
            var requested = projection.Messages.FirstOrDefault(m => m.Key == text);
            if (!string.IsNullOrEmpty(requested.Line))
                delta = delta.Append(requested).ToList();
        }
        foreach (var message in delta)
            await SendText(message.Line, token);
    }
}
