namespace LORVOLIA.Core.Infrastructure;

/// <summary>
/// Chooses how shutdown proceeds once one of the observed signals arrives.
/// </summary>
public enum ShutdownSignalAction
{
    /// <summary>Stop the server immediately.</summary>
    StopNow,
    /// <summary>Ask the operator to confirm before stopping.</summary>
    ConfirmFirst,
}
