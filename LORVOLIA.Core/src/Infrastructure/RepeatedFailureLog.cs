/*
 * Throttles repeated failure messages per key. The first failure is logged, later ones within the
 * quiet period are only counted, and the next one after the period is logged with that count.
 * Callers append Describe(suppressed) to their message.
 */
using System;
using System.Collections.Generic;

namespace LORVOLIA.Core.Infrastructure;

internal sealed class RepeatedFailureLog
{
    public static readonly TimeSpan DefaultQuietPeriod = TimeSpan.FromSeconds(60);

    private readonly long quietPeriodMs;
    /// <summary>
    /// Returns milliseconds from a monotonic counter by default, and can be injected so the caller
    /// drives time.
    /// </summary>
    private readonly Func<long> clock;
    private readonly object gate = new();
    private readonly Dictionary<string, FailureEntry> entries = new(StringComparer.Ordinal);

    public RepeatedFailureLog(TimeSpan? quietPeriod = null, Func<long> clockMs = null)
    {
        quietPeriodMs = (long)(quietPeriod ?? DefaultQuietPeriod).TotalMilliseconds;
        clock = clockMs ?? (() => Environment.TickCount64);
    }

    public bool ShouldLog(string key, out int suppressed)
    {
        FailureEntry entry;
        long now = clock();
        lock (gate)
        {
            if (!entries.TryGetValue(key, out entry))
            {
                entries[key] = new FailureEntry { LastLogged = now };
                suppressed = 0;
                return true;
            }

            // With the default 60 s: a call at 0 ms logs, calls at 10 000 and 20 000 ms are
            // suppressed, and a call at 61 000 ms returns true with suppressed 2 and starts the
            // next window there.
            if (now - entry.LastLogged >= quietPeriodMs)
            {
                suppressed = entry.Suppressed;
                entry.Suppressed = 0;
                entry.LastLogged = now;
                return true;
            }

            entry.Suppressed++;
            suppressed = 0;
            return false;
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            entries.Clear();
        }
    }

    public static string Describe(int suppressed)
    {
        return suppressed > 0
            ? $" ({suppressed} identical failures suppressed since the last report)"
            : string.Empty;
    }

    private sealed class FailureEntry
    {
        public long LastLogged;
        public int Suppressed;
    }
}
