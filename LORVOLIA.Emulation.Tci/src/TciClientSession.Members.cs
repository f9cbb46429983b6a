using System.Net.WebSockets;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Radio;
using LORVOLIA.Emulation.Tci;
using Microsoft.Extensions.Logging;

/// <summary>
/// Members of <see cref="TciClientSession"/> that its other part calls: admission, radio events,
/// the receive queue, teardown and small helpers of the audio and state paths.
/// </summary>
internal sealed partial class TciClientSession
{
    /// <summary>Asks the client to close (it was displaced); the receive loop ends when it answers.</summary>
    public Task CloseAsync(string reason) => SendCloseFrame(reason);

    /// <summary>The session can serve only a radio that its group holds.</summary>
    private bool CanServeRadio() => _host.FindRadio(_radioId) is not null;

    /// <summary>
    /// Claims the radio for this session and announces the capabilities; false (the socket closed)
    /// when another session holds the radio or there is no state to announce.
    /// </summary>
    private async Task<bool> TryAcquireExclusiveAsync(CancellationToken token)
    {
        if (!_host.Claims.TryClaim(_radioId, _sessionId))
        {
            _logger.LogWarning("TCI {RadioId}/{SessionId}: radio held by {Owner}", _radioId, _sessionId, _host.Claims.GetOwner(_radioId));
            await CloseSocketAsync("radio held by another session", token);
            return false;
        }
        _exclusiveHeld = true;
        _host.NotifyStateChanged(_radioId);
        _logger.LogInformation("TCI {RadioId}/{SessionId}: exclusive control acquired", _radioId, _sessionId);
        return await AnnounceCapabilities(token);
    }

    private void AttachRadioEvents()
    {
        _radio = _host.FindRadio(_radioId);
        if (_radio != null)
            _radio.StateChanged += OnRadioStateChanged;
    }

    /// <summary>Every change of the radio's state goes to the client as the lines that changed.</summary>
    private void OnRadioStateChanged(object? sender, RadioStateChangedEventArgs e) => _ = FlushQuietly();

    private void NoteDisconnect(string reason)
    {
        _closeReason ??= reason;
        _logger.LogInformation("TCI {RadioId}/{SessionId}: disconnected ({Reason})", _radioId, _sessionId, reason);
    }

    /// <summary>Collects the fragments of one binary message; the whole message is queued as a TX audio frame.</summary>
    private void AppendBinaryFragment(byte[] buffer, int count, bool endOfMessage)
    {
        _binaryBuffer.Write(buffer, 0, count);
        if (!endOfMessage) return;
        var frame = _binaryBuffer.ToArray();
        _binaryBuffer.SetLength(0);
        Enqueue(new QueuedStatement(null, frame, Environment.TickCount64));
    }

    private void Enqueue(QueuedStatement item)
    {
        lock (_pendingAudioGate)
        {
            if (_pendingAudioClosed) return;
            _pendingAudio.AddLast(item);
        }
        _pendingAudioPermits.Release();
    }

    /// <summary>No more items are taken; the extra permit lets the pump see the closed, drained queue.</summary>
    private void ClosePendingQueue()
    {
        lock (_pendingAudioGate)
            _pendingAudioClosed = true;
        _pendingAudioPermits.Release();
    }

    /// <summary>Ends the session at once: the socket is aborted and the loop cancelled.</summary>
    private void AbortSession(string reason)
    {
        _closeReason ??= reason;
        _logger.LogWarning("TCI {RadioId}/{SessionId}: aborting: {Reason}", _radioId, _sessionId, reason);
        _socket.Abort();
        try { _loopCancel?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private RadioAudioHub? ResolveAudioHub() => _host.FindRadio(_radioId)?.Audio;

    /// <summary>Counts the RX samples sent and logs the total once every <see cref="CaptureStatsInterval"/>.</summary>
    private void TrackCapturedSamples(int sampleCount)
    {
        var total = Interlocked.Add(ref _captureBytesOut, sampleCount);
        var due = Interlocked.Read(ref _captureNextBytesTicks);
        var now = DateTime.UtcNow.Ticks;
        if (now >= due && Interlocked.CompareExchange(ref _captureNextBytesTicks, now + CaptureStatsInterval.Ticks, due) == due)
            _logger.LogInformation("TCI {RadioId}/{SessionId}: {Samples} RX samples sent", _radioId, _sessionId, total);
    }

    /// <summary>The part of a TX payload that holds whole samples as the header declares them.</summary>
    private static ReadOnlySpan<byte> SlicePayload(TciAudioStreamHeader header, ReadOnlySpan<byte> samples) =>
        samples[..TciAudioPayloadExtentResolver.Resolve(header.Length, header.SampleFormat, samples.Length).ValidBytes];

    /// <summary>A write's line is awaited: the next state push sends it even when it did not change.</summary>
    private void TrackLocalState(TciStatement statement, TciCommandResolution resolution)
    {
        if (resolution.ProjectionKey != null)
            _awaitedAsciiCommands.Add(resolution.ProjectionKey);
    }

    /// <summary>
    /// A bare read of a line the state carries (fewer arguments than the line, e.g. "vfo:0,0;" or
    /// "trx:0;") is answered with the whole state.
    /// </summary>
    private bool RequestsFullState(TciStatement statement)
    {
        var line = _projection?.Messages.FirstOrDefault(m => m.Line.StartsWith(statement.Command + ":", StringComparison.Ordinal)).Line;
        if (line == null || statement.Arguments.Count >= line.Split(',').Length) return false;
        _projection = null;
        return true;
    }

    /// <summary>Logs what the projection could not carry, and drops awaited lines from the last one so they go out again.</summary>
    private void ObserveProjection(TciProjection projection)
    {
        foreach (var degradation in projection.Degradations.Except(_projection?.Degradations ?? []))
            _logger.LogDebug("TCI {RadioId}: {Degradation}", _radioId, degradation);
        if (_awaitedAsciiCommands.Count == 0 || _projection == null) return;
        _projection = _projection with { Messages = _projection.Messages.Where(m => !_awaitedAsciiCommands.Contains(m.Key)).ToList() };
        _awaitedAsciiCommands.Clear();
    }
}
