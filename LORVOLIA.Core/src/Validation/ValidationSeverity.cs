namespace LORVOLIA.Core.Validation;

/// <summary>
/// Severity of a single validation finding.
/// </summary>
public enum ValidationSeverity
{
    /// <summary>
    /// No explicit values, so numbering follows declaration order starting at zero.
    /// </summary>
    Error,
    Warning,
    Info,
}
