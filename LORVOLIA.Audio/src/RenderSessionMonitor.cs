using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio;

/// <summary>
/// Shared render-leg health monitor for the output adapters (silence-starvation and overflow
/// throttling plus a start/end lifecycle summary), shared so plugin semantics do not
/// fork across adapters.
/// </summary>
public sealed class RenderSessionMonitor
{
    /// <summary>Throttle interval applied to both the overflow and silence warnings.</summary>
    public static readonly TimeSpan WarningInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Leading window during which the silence (starvation) warning is suppressed; tolerates a
    /// decoder that takes a moment to fill on initial buffering without falsely reporting starvation.
    /// </summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _timeProvider;
    private readonly ThrottledWarning _overflowWarning;
    private readonly ThrottledWarning _silenceWarning;
    private volatile bool _hasRenderedAudio;
    private volatile bool _faulted;
    private long _renderedBytes;
    private long _firstRenderedTicks;

    /// <param name="timeProvider">Injectable clock for both throttles and the silence grace; defaults to <see cref="TimeProvider.System"/>.</param>
    public RenderSessionMonitor(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _overflowWarning = new ThrottledWarning(WarningInterval, _timeProvider);
        _silenceWarning = new ThrottledWarning(WarningInterval, _timeProvider);
    }

    /// <summary>True once non-silence samples have been observed this session.</summary>
    public bool HasRenderedAudio => _hasRenderedAudio;

    /// <summary>Thread-safe running total of all non-silence bytes written this session.</summary>
    public long RenderedBytes => Interlocked.Read(ref _renderedBytes);

    /// <summary>True once a steady-state fault has been observed; after this the dispatch loop must stop.</summary>
    public bool IsFaulted => _faulted;

    /// <summary>Records non-silence bytes written this session; the first call anchors the silence grace.</summary>
    /// <param name="bytes">Byte count handed to the backend; non-positive values are ignored.</param>
    public void RecordRendered(int bytes)
    {
        if (bytes <= 0)
        {
            return;
        }

        // The flag is set before the tick anchor, so WarnStarved can see the flag while ticks
        // still read 0. The firstTicks == 0 check covers that window.
        _hasRenderedAudio = true;
        Interlocked.Add(ref _renderedBytes, bytes);
        // CompareExchange against 0 records only the first render time; later calls leave the
        // anchor in place until Reset.
        Interlocked.CompareExchange(ref _firstRenderedTicks, _timeProvider.GetUtcNow().UtcTicks, 0);
    }

    /// <summary>Latches the fault flag; call only on steady-state faults, never grace/shutdown signals.</summary>
    public void MarkFaulted() => _faulted = true;

    /// <summary>
    /// Logs a throttled ring-buffer-overflow warning; the newest samples still win
    /// (<see cref="AudioRingBuffer.Write"/>'s drop-oldest policy).
    /// </summary>
    /// <param name="logger">Sink for the warning, throttled to one per <see cref="WarningInterval"/>.</param>
    /// <param name="deviceId">Device identifier stamped into the warning.</param>
    public void WarnOverflow(ILogger logger, string deviceId)
    {
        try
        {
            // Once faulted, overflow warnings stop, since the fault has already been reported.
            if (_faulted || !_overflowWarning.TryAcquire())
            {
                return;
            }

            logger.LogWarning(
                "Audio render ring buffer full for device '{DeviceId}'; oldest samples dropped (newest wins).",
                deviceId);
        }
        catch
        {
            // A logging failure must never propagate out of a real-time callback.
        }
    }

    /// <summary>
    /// Logs a throttled silence-starvation warning once audio has flowed and the startup grace
    /// has elapsed; never fires after a fault (the fault is already reported).
    /// </summary>
    /// <param name="logger">Sink; the grace plus throttle together allow at most one warning per <see cref="WarningInterval"/> window.</param>
    /// <param name="deviceId">Device identifier stamped into the warning.</param>
    public void WarnStarved(ILogger logger, string deviceId)
    {
        try
        {
            // Never treat a steady-state fault as mere starvation -- the fault was already reported.
            if (_faulted || !_hasRenderedAudio)
            {
                return;
            }

            var firstTicks = Interlocked.Read(ref _firstRenderedTicks);
            // Starvation is reported only once at least StartupGrace has passed since the first
            // rendered bytes. Example: first render at t=0 means t=0.5 s is suppressed and t=1.2 s
            // may warn.
            if (firstTicks == 0 || _timeProvider.GetUtcNow().UtcTicks - firstTicks < StartupGrace.Ticks)
            {
                return;
            }

            // The throttle is checked last, so suppressed early calls do not use up the 5 s
            // window.
            if (!_silenceWarning.TryAcquire())
            {
                return;
            }

            logger.LogWarning(
                "Audio render loop produced silence while rendering was active for device '{DeviceId}' (buffer starvation).",
                deviceId);
        }
        catch
        {
            // A logging failure must never propagate out of a real-time callback.
        }
    }

    /// <summary>
    /// Emits the lifecycle summary: a warning when no audio was ever rendered, otherwise an
    /// informational line reporting the rendered byte total.
    /// </summary>
    public void ReportStopped(ILogger logger, string deviceId)
    {
        try
        {
            // ReportStopped reads the current session's state, so calling it after Reset always
            // reports that nothing was rendered.
            if (!_hasRenderedAudio)
            {
                logger.LogWarning(
                    "Audio output leg stopped for device '{DeviceId}' but no audio buffers were rendered.",
                    deviceId);
            }
            else
            {
                logger.LogInformation(
                    "Audio output leg stopped for device '{DeviceId}'. Rendered {ByteCount} non-silence bytes.",
                    deviceId,
                    Interlocked.Read(ref _renderedBytes));
            }
        }
        catch
        {
            // A logging failure must never propagate out of a real-time callback.
        }
    }

    /// <summary>Resets the per-start baseline (hasRenderedAudio, renderedBytes, firstRenderedTicks) on every start.</summary>
    public void Reset()
    {
        // Reset clears _faulted too, so a fault latched in one session does not carry over
        // into the next start.
        _faulted = false;
        _hasRenderedAudio = false;
        Interlocked.Exchange(ref _renderedBytes, 0);
        Interlocked.Exchange(ref _firstRenderedTicks, 0);
    }
}
