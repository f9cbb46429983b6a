namespace LORVOLIA.Core.Radio;

/// <summary>
/// Overall outcome of one diagnostic test; ExecutedUnverified sits between Pass and Fail when
/// commands fired but nothing confirmed the result.
/// </summary>
public enum DiagTestStatus
{
    /// <summary>Test ran successfully and produced a verified result.</summary>
    Pass,

    /// <summary>One or more required CAT commands failed to respond.</summary>
    Fail,

    /// <summary>
    /// Test ran (no exception, every command fired), but the result could
    /// not be verified.
    /// </summary>
    ExecutedUnverified,

    /// <summary>Test was skipped.</summary>
    Skip,
}
