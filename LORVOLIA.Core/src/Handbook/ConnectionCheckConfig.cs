namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Transport-level check configuration: a command to send and a response pattern that must match.
/// Each transport driver interprets the pattern.
/// </summary>
public class ConnectionCheckConfig
{
    /// <summary>Command to send.</summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Response pattern the reply must match.
    /// </summary>
    public string ExpectedPattern { get; set; } = string.Empty;

    /// <summary>Read timeout in milliseconds.</summary>
    public int Timeout { get; set; } = 1000;

    /// <summary>Number of retries.</summary>
    public int Retries { get; set; } = 3;

    /// <summary>
    /// When true, the response is expected to echo the transmitted command.
    /// </summary>
    public bool ExpectEcho { get; set; }
}
