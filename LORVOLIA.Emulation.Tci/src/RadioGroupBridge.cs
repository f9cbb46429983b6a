/*
 * Wraps at most one WebSocket host controller for a radio group. The constructor builds it from
 * the group's first radio not positioned AB, on the group's TCP port. Start, stop and dispose
 * forward to it only when it exists.
 */
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Hub;
using Microsoft.Extensions.Logging;

internal sealed class RadioGroupBridge : IGroupBridge, IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly WebSocketHostController? _bridge;

    /// <summary>
    /// Create passes its bind-address policy string in as instanceId.
    /// </summary>
    private RadioGroupBridge(
        IExclusiveControlHost host,
        GroupConfiguration profile,
        System.Net.IPAddress bindAddress,
        string instanceId,
        ILogger logger)
    {
        _logger = logger;

        // A null Radios list, or one holding only AB radios, takes the warning path.
        var radio = profile.Radios?.FirstOrDefault(r => r.Position != RadioGroupPosition.AB);
        if (radio is null)
        {
            _logger.LogWarning("[TCI BRIDGE DEBUG] Profile {ProfileId} has no radio; transport bridge will not start", profile.Id);
            // Returning here leaves _bridge null, so the bridge stays inert.
            return;
        }

        _bridge = new WebSocketHostController(
            host,
            radio.Id,
            radio.Name,
            radio.AudioCaptureChannel,
            profile.TcpPort,
            bindAddress,
            instanceId,
            logger);
    }

    /// <summary>The bridge of one group; the bind-address policy labels its connector.</summary>
    public static RadioGroupBridge Create(IExclusiveControlHost host, GroupConfiguration config,
        System.Net.IPAddress bindAddress, string bindAddressPolicy, ILogger logger) =>
        new(host, config, bindAddress, bindAddressPolicy, logger);

    /// <summary>
    /// Null when no controller was built.
    /// </summary>
    public int? Port => _bridge?.Port;
    public string ProfileName => "TCI WebSocket Transport";

    public async Task StartAsync()
    {
        if (_bridge is not null)
            await _bridge.StartAsync();
    }

    public async Task StopAsync()
    {
        if (_bridge is not null)
            await _bridge.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_bridge is not null)
            await _bridge.DisposeAsync();
    }
}
