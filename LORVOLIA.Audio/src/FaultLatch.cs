using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio;

/// <summary>
/// Latch-once, multicast+isolated publication of a native fault shared by the runtime adapters
/// to keep fault semantics in lockstep.
/// </summary>
public sealed class FaultLatch
{
    private int _faulted;

    /// <summary>True once a fault has been published; volatile read.</summary>
    public bool IsTripped => Volatile.Read(ref _faulted) == 1;

    /// <summary>
    /// Publishes <paramref name="fault"/> to <paramref name="subscribers"/> at most once across racing
    /// callers; every subscriber is invoked even if an earlier one throws, with each throw logged.
    /// </summary>
    /// <param name="subscribers">Invoked once in invocation-list order; checked for null only.</param>
    /// <param name="fault">Published unchanged to every subscriber.</param>
    /// <param name="logger">Receives one error naming the leg per subscriber that throws.</param>
    /// <param name="subject">Names the leg (player/capture/recorder) in each subscriber-throw error log.</param>
    /// <returns>True for the caller that won the latch and ran the publication; false for a loser.</returns>
    public bool TryPublish(
        Action<Exception>? subscribers,
        Exception fault,
        ILogger logger,
        string subject)
    {
        // The exchange sets the flag before any subscriber runs, so a racing second caller returns
        // false even while publication is still in progress. The latch never resets.
        if (Interlocked.Exchange(ref _faulted, 1) == 1)
        {
            return false;
        }

        // A null subscriber list still trips the latch; later faults stay suppressed.
        if (subscribers is null)
        {
            return true;
        }

        // Calling each delegate separately keeps one throwing subscriber from skipping the rest,
        // which a plain multicast invoke would do.
        foreach (var subscriber in subscribers.GetInvocationList())
        {
            try
            {
                ((Action<Exception>)subscriber)(fault);
            }
            catch (Exception ex)
            {
                try
                {
                    logger.LogError(ex, "{Subject} fault subscriber threw.", subject);
                }
                catch
                {
                    // Best-effort only: a logging failure must not stop the remaining subscribers.
                }
            }
        }

        return true;
    }
}
