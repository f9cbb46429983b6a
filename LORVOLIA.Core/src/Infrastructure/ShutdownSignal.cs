namespace LORVOLIA.Core.Infrastructure;

/// <summary>
/// Signals that lorvolia observes for graceful shutdown.
/// </summary>
public enum ShutdownSignal
{
    /// <summary>
    /// Values are explicit, so renumbering or reordering members would change their stored numbers.
    /// </summary>
    Interrupt = 0,
    Quit = 1,
    Terminate = 2,
    HangUp = 3,
}
