namespace LORVOLIA.Audio;

/// <summary>
/// Time-gate for throttled warnings on real-time callback paths. Callers gate their log call
/// site on <see cref="TryAcquire"/>; the audio callback never allocates in the suppressed path.
/// </summary>
/// <remarks>
/// Thread-safety contract (A-XCUT): it MAY be invoked concurrently from either the runtime-owned
/// real-time callback thread (the writer of <c>AudioRingBuffer.Write</c>) or the plugin
/// worker/probe thread (the reader of <c>AudioRingBuffer.Read</c>). <see cref="TryAcquire"/>
/// therefore takes its own lock rather than any audio lock, so the time-gate stays cheap and
/// deterministic while defensively allowing concurrent callers.
/// </remarks>
public sealed class ThrottledWarning
{
    private readonly TimeSpan _interval;
    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    private DateTimeOffset _lastEmission = DateTimeOffset.MinValue;

    /// <summary>Creates a time-gate that suppresses repeat emissions within <paramref name="interval"/>.</summary>
    public ThrottledWarning(TimeSpan interval, TimeProvider? timeProvider = null)
    {
        _interval = interval;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns <c>true</c> at most once per interval; <c>false</c> if an emission already occurred
    /// within the interval.
    /// </summary>
    public bool TryAcquire()
    {
        // The lock also orders reading and writing _lastEmission, so two racing callers cannot
        // both pass inside one interval.
        lock (_sync)
        {
            var now = _timeProvider.GetUtcNow();
            // MinValue marks "never emitted", so the first call always passes regardless of the
            // clock.
            if (_lastEmission != DateTimeOffset.MinValue && now - _lastEmission < _interval)
            {
                return false;
            }

            // The timestamp updates only on success, so suppressed calls never push the next
            // allowed emission later.
            _lastEmission = now;
            return true;
        }
    }
}
