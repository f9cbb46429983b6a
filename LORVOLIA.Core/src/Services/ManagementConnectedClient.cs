using System.Net.WebSockets;

namespace LORVOLIA.Core.Services;

/// <summary>
/// One management WebSocket connection and what the server keeps for it.
/// </summary>
public sealed class ManagementConnectedClient
{
    public string ClientId { get; init; } = string.Empty;
    public WebSocket WebSocket { get; init; } = null!;
    public string RemoteEndpoint { get; init; } = string.Empty;
    public DateTime ConnectedAt { get; init; }
    public string? AppName { get; init; }
    public string? AppVersion { get; init; }
    public string? ProtocolVersion { get; init; }
    public bool IsIdentified { get; init; }
    public bool IsServiceObserver { get; init; }
    public bool IsSubscribed { get; set; }

    /// <summary>Serialises sends on the socket, which allows one at a time.</summary>
    public SemaphoreSlim SendLock { get; } = new(1, 1);

    internal SupportBundleLease? SupportBundle { get; set; }

    /// <summary>Guards <see cref="AudioLevelMonitor"/>.</summary>
    public object AudioLevelMonitorGate { get; } = new();

    internal AudioLevelMonitorSession? AudioLevelMonitor { get; set; }
}
