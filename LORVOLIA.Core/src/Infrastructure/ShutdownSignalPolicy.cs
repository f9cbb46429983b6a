/*
 * Decides whether a shutdown signal stops the process at once or needs a repeat, and whether that
 * repeat arrived in time.
 */
using System;

namespace LORVOLIA.Core.Infrastructure;

public static class ShutdownSignalPolicy
{
    public static readonly TimeSpan ConfirmationWindow = TimeSpan.FromSeconds(5);

    public static ShutdownSignalAction Decide(ShutdownSignal signal, bool terminalAttached)
    {
        // The when guard covers both Interrupt and Quit, so only those two signals with a terminal
        // attached ask for confirmation.
        return signal switch
        {
            ShutdownSignal.Interrupt or ShutdownSignal.Quit when terminalAttached
                => ShutdownSignalAction.ConfirmFirst,
            _ => ShutdownSignalAction.StopNow,
        };
    }

    public static bool IsConfirmation(DateTimeOffset? previousRequest, DateTimeOffset now)
    {
        if (previousRequest is null)
        {
            return false;
        }

        var elapsed = now - previousRequest.Value;
        return elapsed >= TimeSpan.Zero && elapsed <= ConfirmationWindow;
    }
}
