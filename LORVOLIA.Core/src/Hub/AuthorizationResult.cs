namespace LORVOLIA.Core.Hub;

/// <summary>
/// Immutable outcome of a command check; denied results always carry a code and message, the
/// allowed one carries neither.
/// </summary>
public sealed record AuthorizationResult
{
    /// <summary>
    /// The default result for actions that do not require authorization.
    /// </summary>
    public static readonly AuthorizationResult Allowed = new AuthorizationResult(true, null, null);

    /// <summary>
    /// Private so results can only come from Allowed or Denied, keeping IsAllowed consistent with
    /// the error fields.
    /// </summary>
    private AuthorizationResult(bool allowed, string? errorCode, string? errorMessage)
    {
        IsAllowed = allowed;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Indicates whether the caller is permitted to execute the command.
    /// </summary>
    public bool IsAllowed { get; }

    /// <summary>
    /// Error code to return when the command is denied.
    /// </summary>
    public string? ErrorCode { get; }

    /// <summary>
    /// Error message to return when the command is denied.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Creates a denied authorization result.
    /// </summary>
    public static AuthorizationResult Denied(string errorCode, string errorMessage)
    {
        // Record equality compares all three fields, so two denials with the same code and message
        // are equal.
        return new AuthorizationResult(false, errorCode, errorMessage);
    }
}
