using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Per-session TX render sink: outbound PCM ring buffer with drop-oldest overflow,
/// a start-up priming policy, and first-write stamping for the chrono clock-starter.
/// A buffer in another format than the sink's is dropped with a warning rather than
/// resampled on the render thread. The outbound chain is Int16 mono 48 kHz.
/// </summary>
internal sealed class TciSessionAudioSink : IAudioSink, IAsyncDisposable, IAudioDrainable
{
    /// <summary>
    /// 96000 bytes of Int16 mono at 48 kHz is one second of audio (48000 samples x 2 bytes).
    /// </summary>
    private const int PcmCapacityBytes = 96000;
    /// <summary>
    /// Priming needs 14400 bytes before playback starts, which is 150 ms at 96 bytes per
    /// millisecond.
    /// </summary>
    private const int PrimeBytes = 14400;
    private const long PrimeTimeoutMs = 400;

    private readonly object _gate = new();
    private readonly TciAdapter _adapter;
    private readonly byte[] _pcm = new byte[PcmCapacityBytes];
    private readonly ILogger _log;
    private readonly string _radio;
    private int _readIndex; private int _queuedBytes;
    private long _discardedBytes;
    private long _writtenBytes;
    private int _peakQueuedBytes;
    private long _firstWriteMs;
    private bool _startupPolicySatisfied;
    private long _primeStartMs;
    private long _discardLogMs;
    private int _started;
    private int _faultedFlag;
    private int _disposed;

    internal TciSessionAudioSink(
        TciAdapter adapter, AudioFormat format, ILogger logger, string radio)
    {
        _adapter = adapter; Format = format; _log = logger; _radio = radio;
    }

    public AudioFormat Format { get; }
    public event Action<Exception>? Faulted;

    public async Task StartAsync(CancellationToken ct)
    {
        // The exchange makes concurrent or repeated starts register with the adapter only once.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        await _adapter.StartTxAudioAsync(this, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unregisters the sink from the adapter. Idempotent — stopping an unstarted or
    /// already-stopped sink no-ops.
    /// </summary>
    public async Task StopAsync()
    {
        // Only the call that moves the flag from 1 to 0 unregisters, so a stop that has no
        // matching start does nothing.
        if (Interlocked.Exchange(ref _started, 0) == 0) return;
        await _adapter.StopTxAudioAsync(this).ConfigureAwait(false);
    }

    /// <summary>Stops the sink once; later calls no-op.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try { await StopAsync().ConfigureAwait(false); } catch (Exception) { }
    }

    /// <summary>
    /// Producer: a buffer larger than the whole capacity keeps its newest tail;
    /// on overflow the oldest queued bytes are dropped. A format mismatch drops
    /// the buffer with a log line.
    /// </summary>
    public Task RenderAsync(AudioBuffer buffer, CancellationToken ct)
    {
        try
        {
            // After a fault or disposal, new audio is silently ignored rather than queued.
            if (Volatile.Read(ref _faultedFlag) == 1 || Volatile.Read(ref _disposed) == 1)
                return Task.CompletedTask;
            if (buffer.Format != Format)
            {
                _log.LogWarning(
                    "TCI TX format mismatch on '{Radio}': got {Rate} Hz x{Channels}ch, want {WantRate} Hz x{WantChannels}ch.",
                    _radio, buffer.Format.SampleRateHz, buffer.Format.Channels,
                    Format.SampleRateHz, Format.Channels);
                return Task.CompletedTask;
            }
            ReadOnlySpan<byte> data = buffer.Data.Span;
            // The frame size is never below 2 bytes, even with zero channels. A trailing partial
            // frame is cut so the queue stays frame-aligned.
            int frameBytes = Math.Max(1, Format.Channels) * sizeof(short);
            if (data.Length % frameBytes != 0)
                data = data[..(data.Length - data.Length % frameBytes)];
            lock (_gate)
            {
                // When a buffer is at least as large as the capacity, everything queued plus the
                // excess head of the buffer is counted as discarded, and only its newest 96000
                // bytes are kept.
                if (data.Length >= PcmCapacityBytes)
                {
                    DiscardOldestLocked(_queuedBytes + (data.Length - PcmCapacityBytes));
                    data = data[^PcmCapacityBytes..];
                }
                // A positive overflow drops exactly enough old bytes so the queue never exceeds
                // capacity. For example, 90000 queued plus 9600 new gives 3600 dropped.
                int overflow = _queuedBytes + data.Length - PcmCapacityBytes;
                if (overflow > 0) DiscardOldestLocked(overflow);
                // The write position is the end of the queued region, which can wrap past the
                // array end.
                int writeAt = (_readIndex + _queuedBytes) % PcmCapacityBytes;
                int first = Math.Min(data.Length, PcmCapacityBytes - writeAt);
                data[..first].CopyTo(_pcm.AsSpan(writeAt));
                // If the write did not wrap, this copies an empty tail, so one path handles both
                // cases.
                data[first..].CopyTo(_pcm.AsSpan(0));
                _queuedBytes += data.Length;
                _writtenBytes += data.Length;
                // A tick of 0 means "not yet written". Clear resets it so the next session stamps
                // again.
                if (_firstWriteMs == 0) _firstWriteMs = Environment.TickCount64;
                if (_queuedBytes > _peakQueuedBytes) _peakQueuedBytes = _queuedBytes;
            }
        }
        catch (Exception ex)
        {
            // An unhandled render exception never propagates into the producer loop.
            _log.LogWarning(ex, "TCI TX render failed on '{Radio}'.", _radio);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Consumer: returns nothing until the sink is primed — enough audio queued, or some
    /// audio queued and the priming timeout elapsed since the first read — then copies
    /// whatever is queued, up to the destination length.
    /// </summary>
    internal int Read(Span<byte> destination)
    {
        lock (_gate)
        {
            if (!_startupPolicySatisfied)
            {
                long now = Environment.TickCount64;
                if (_primeStartMs == 0) _primeStartMs = now;
                // The timeout counts from the first read, not the first write. An empty queue
                // never primes, however long it waits.
                if (_queuedBytes >= PrimeBytes || (_queuedBytes > 0 && now - _primeStartMs >= PrimeTimeoutMs))
                    _startupPolicySatisfied = true;
                else
                    return 0;
            }
            int bytes = Math.Min(destination.Length, _queuedBytes);
            if (bytes == 0) return 0;
            // The read may wrap. This first part runs to the array end and the rest comes from
            // index 0.
            int first = Math.Min(bytes, PcmCapacityBytes - _readIndex);
            _pcm.AsSpan(_readIndex, first).CopyTo(destination);
            _pcm.AsSpan(0, bytes - first).CopyTo(destination[first..]);
            _readIndex = (_readIndex + bytes) % PcmCapacityBytes;
            _queuedBytes -= bytes;
            return bytes;
        }
    }

    /// <summary>Drops queued bytes and resets the counters and the priming state.</summary>
    internal void Clear()
    {
        lock (_gate)
        {
            // Resetting the read index to 0 is valid only because the queue is emptied at the same
            // time.
            _readIndex = 0;
            _queuedBytes = 0;
            _discardedBytes = 0;
            _writtenBytes = 0;
            _peakQueuedBytes = 0;
            _firstWriteMs = 0;
            _startupPolicySatisfied = false;
            _primeStartMs = 0;
        }
    }

    /// <summary>Makes the next read drain whatever is queued.</summary>
    internal void ForcePrime()
    {
        lock (_gate) { _startupPolicySatisfied = true; }
    }

    internal int QueuedBytes { get { lock (_gate) return _queuedBytes; } }

    /// <summary>
    /// IAudioDrainable: waits (bounded by maxWait) until the session output thread has
    /// absorbed this sink's queued bytes, then returns how long the wait took.
    /// </summary>
    public async Task<TimeSpan> DrainAsync(TimeSpan maxWait, CancellationToken ct)
    {
        long start = Environment.TickCount64;
        try
        {
            // Priming is forced first so that a short utterance below the priming threshold still
            // drains, instead of staying held.
            ForcePrime();
            // The wait returns at once if the adapter is not transmitting over the session, the
            // queue is empty, or the sink has faulted.
            if (!_adapter.TransmitsOverSessionNow || QueuedBytes == 0 || Volatile.Read(ref _faultedFlag) == 1)
                return TimeSpan.Zero;
            // Poll until the queue empties, the deadline passes or the sink faults.
            long deadline = start + (long)maxWait.TotalMilliseconds;
            while (QueuedBytes > 0 && Environment.TickCount64 < deadline
                && Volatile.Read(ref _faultedFlag) == 0)
                await Task.Delay(10, ct).ConfigureAwait(false);
            // Post-drain hold so the tail of the audio still radiates, bounded by the
            // deadline and honouring cancellation.
            if (QueuedBytes == 0)
                await Task.Delay(
                    Math.Max(0, (int)Math.Min(150, deadline - Environment.TickCount64)),
                    ct).ConfigureAwait(false);
            var elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - start);
            if (QueuedBytes > 0)
                _log.LogWarning(
                    "TCI TX content timeout on '{Radio}': waited {Elapsed} ms; {Queued} B remained",
                    _radio, (int)elapsed.TotalMilliseconds, QueuedBytes / 2);
            else if (elapsed.TotalMilliseconds > 50)
                _log.LogInformation(
                    "TCI TX content drain on '{Radio}': queue empty after {Elapsed} ms",
                    _radio, (int)elapsed.TotalMilliseconds);
            return elapsed;
        }
        catch (OperationCanceledException)
        {
            return TimeSpan.FromMilliseconds(Environment.TickCount64 - start);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "TCI TX content drain failed on '{Radio}'", _radio);
            return TimeSpan.FromMilliseconds(Environment.TickCount64 - start);
        }
    }

    /// <summary>Monotonic tick of this sink's first TX audio byte; 0 before any.</summary>
    internal long FirstWriteMs { get { lock (_gate) return _firstWriteMs; } }

    /// <summary>Diagnostic snapshot of the sink's counters, taken under one lock.</summary>
    internal string Describe()
    {
        lock (_gate)
        {
            // The divisor assumes Int16 mono. With other channel counts, these "frames" would be
            // per-sample, not per-frame.
            const int bytesPerFrame = sizeof(short); // Int16 mono
            return $"tx: writtenFrames={_writtenBytes / bytesPerFrame} samples; "
                 + $"peakQueuedFrames={_peakQueuedBytes / bytesPerFrame} samples "
                 + $"(peak {_peakQueuedBytes / 96d:F1} ms); "
                 + $"queuedFrames={_queuedBytes / bytesPerFrame} "
                 + $"discardedFrames={_discardedBytes / bytesPerFrame}";
        }
    }

    /// <summary>Marks the sink faulted once and raises Faulted with the reason.</summary>
    internal void Fault(string reason)
    {
        // Faulted is raised at most once. Any exception thrown by a handler is swallowed.
        if (Interlocked.Exchange(ref _faultedFlag, 1) == 1) return;
        try { Faulted?.Invoke(new InvalidOperationException(reason)); }
        catch (Exception) { }
    }

    /// <summary>Drops the oldest queued bytes (capacity drop-oldest); caller holds the gate.</summary>
    private void DiscardOldestLocked(int bytes)
    {
        // Drop oldest audio so the newest window is kept (capacity drop-oldest contract).
        bytes = Math.Min(bytes, _queuedBytes);
        _readIndex = (_readIndex + bytes) % PcmCapacityBytes;
        _queuedBytes -= bytes;
        _discardedBytes += bytes;
        // Rate-limited capacity-drop breadcrumb.
        long now = Environment.TickCount64;
        // Overflow is logged at most once every 5 seconds. The reported count is cumulative since
        // the last Clear.
        if (now - _discardLogMs > 5000)
        {
            _discardLogMs = now;
            _log.LogWarning("TCI TX audio queue overflow on '{Radio}': {Discarded} B discarded", _radio, _discardedBytes);
        }
    }
}
