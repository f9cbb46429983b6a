/*
 * Switches the log level to Debug for as long as one or more scopes are open, and puts the saved
 * level back when the last scope closes. Configure supplies two callbacks, one that applies a
 * level name and one that reads the saved level. Configure must run before RaiseToDebug can do
 * anything; until then every raise returns a no-op scope. A counter under a single lock tracks
 * overlapping raises.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Infrastructure;

// Temporarily raises the durable log floor while an operator action is in
// progress. The saved level is restored when the last raise is released.
public sealed class TemporaryLogLevel
{
    public TemporaryLogLevel()
    {
    }

    private static readonly TemporaryLogLevel shared = new TemporaryLogLevel();
    public static TemporaryLogLevel Shared
        => shared;

    private readonly object gate = new object();
    private Action<string> apply;
    private Func<string> readSaved;
    private int raiseCount;

    public void Configure(Action<string> apply, Func<string> readSaved)
    {
        lock (gate)
        {
            this.apply = apply;
            this.readSaved = readSaved;
        }
    }

    public IDisposable RaiseToDebug(string reason, ILogger logger)
    {
        try
        {
            lock (gate)
            {
                // When the saved level is already Debug or Trace there is nothing to raise, and
                // the no-op scope means Release is never reached.
                if (apply == null
                    || readSaved == null
                    || IsDebugOrFiner(readSaved()))
                {
                    return NullScope.Instance;
                }

                // Only the first overlapping raise applies Debug. Two raises give counts 1 and 2;
                // disposing the first drops the count to 1 and changes nothing, and disposing the
                // second reaches 0 and restores the saved level.
                ++raiseCount;
                if (raiseCount == 1)
                {
                    apply("Debug");
                    logger.LogInformation(
                        "Log level temporarily raised to Debug: {Reason}",
                        reason);
                }

                return new Scope(this, reason, logger);
            }
        }
        catch (Exception ex)
        {
            Warn(logger, ex, "Could not raise the log level for " + reason);
            return NullScope.Instance;
        }
    }

    private void Release(string reason, ILogger logger)
    {
        try
        {
            lock (gate)
            {
                // Keeps the count from going below zero if Release is reached with no raise
                // outstanding.
                if (raiseCount == 0)
                {
                    return;
                }

                --raiseCount;
                if (raiseCount > 0)
                {
                    return;
                }

                // The saved level is read again here rather than remembered from the raise, and a
                // blank value leaves the level at Debug.
                var saved = readSaved?.Invoke();
                if (apply != null && !string.IsNullOrWhiteSpace(saved))
                {
                    apply(saved);
                    logger.LogInformation(
                        "Log level restored to {Level} after {Reason}",
                        saved, reason);
                }
            }
        }
        catch (Exception ex)
        {
            Warn(
                logger,
                ex,
                "Could not restore the log level after " + reason);
        }
    }

    private static bool IsDebugOrFiner(string level)
    {
        return string.Equals(level?.Trim(), "Debug", StringComparison.OrdinalIgnoreCase)
            || string.Equals(level?.Trim(), "Trace", StringComparison.OrdinalIgnoreCase);
    }

    private static void Warn(
        ILogger logger,
        Exception ex,
        string message)
    {
        try
        {
            logger?.LogWarning(
                ex,
                "Log level change failed: {Message}",
                message);
        }
        catch
        {
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly TemporaryLogLevel owner;
        private readonly string reason;
        private readonly ILogger logger;
        private int disposed;

        public Scope(TemporaryLogLevel owner, string reason, ILogger logger)
        {
            this.owner = owner;
            this.reason = reason;
            this.logger = logger;
        }

        public void Dispose()
        {
            // Dispose may run more than once or on several threads, and the exchange lets only the
            // first call release its count.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                owner.Release(reason, logger);
            }
        }
    }

    private sealed class NullScope : IDisposable
    {
        public void Dispose()
        {
        }

        public static readonly NullScope Instance = new NullScope();
    }
}
