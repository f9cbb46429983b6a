namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Defines a connection/initialization command.
/// </summary>
public class InitializationCommand
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Frame { get; set; } = string.Empty;
    public bool ExpectResponse { get; set; } = false;
    public bool RequiresTelemetry { get; set; } = false;
    public bool ReceiveSignal { get; set; } = false;
    /// <summary>
    /// Defaults to 50 when a handbook omits it; zero or negative values are not rejected here.
    /// </summary>
    public int DelayAfterMs { get; set; } = 50;

    /// <summary>
    /// An init command that needs telemetry turns on a telemetry stream, so it is sent only when
    /// telemetry is enabled.
    /// </summary>
    public bool IsTelemetrySubscription => RequiresTelemetry;
}
