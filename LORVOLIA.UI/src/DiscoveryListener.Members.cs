using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LORVOLIA.Contracts.Protocol.Discovery;
using Microsoft.Extensions.Logging;

/// <summary>
/// Members of <see cref="DiscoveryListener"/> that its other part and its callers use and no part
/// held: the socket on <see cref="DiscoveryConstants.Port"/> joined to the multicast group, start,
/// stop and the beacon intake.
/// </summary>
public sealed partial class DiscoveryListener
{
    /// <summary>The services heard within the last 30 seconds.</summary>
    public IReadOnlyList<DiscoveryBeacon> Servers => _seen.Values.Select(s => s.Beacon).ToList();

    public void Subscribe(Action onChanged) => _catalogChanged += onChanged;

    public void Unsubscribe(Action onChanged) => _catalogChanged -= onChanged;

    /// <summary>Binds the discovery port, joins the group, probes and listens until <see cref="Shutdown"/>.</summary>
    public void StartListening(int port = DiscoveryConstants.Port)
    {
        Shutdown();
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, port));
        try
        {
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                new MulticastOption(IPAddress.Parse(DiscoveryConstants.MulticastAddress)));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, DiscoveryConstants.MulticastTimeToLive);
        }
        catch (SocketException ex)
        {
            // Without a multicast route the probes' answers still arrive on the bound port.
            _logger?.LogDebug("Discovery multicast join failed: {Message}", ex.Message);
        }

        _socket = socket;
        _cts = new CancellationTokenSource();
        _listenTask = Task.WhenAll(ListenLoop(socket, _cts.Token), SweepStaleLoop(_cts.Token));
        _probeTask = ProbeLoop(_cts.Token);
    }

    public void Shutdown()
    {
        _cts?.Cancel();
        _socket?.Dispose();
        _socket = null;
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>One datagram: a beacon adds or refreshes its service; anything else is ignored.</summary>
    private void OnNatural(ReadOnlySpan<byte> datagram)
    {
        DiscoveryBeacon? beacon;
        try
        {
            beacon = JsonSerializer.Deserialize<DiscoveryBeacon>(datagram);
        }
        catch (JsonException)
        {
            return;
        }

        if (beacon is null || beacon.Type != DiscoveryConstants.BeaconType || string.IsNullOrEmpty(beacon.InstanceId))
            return;
        var known = _seen.TryGetValue(beacon.InstanceId, out var before);
        _seen[beacon.InstanceId] = new SeenBeacon(beacon, DateTime.UtcNow);
        if (!known || JsonSerializer.Serialize(before!.Beacon) != JsonSerializer.Serialize(beacon))
            _catalogChanged?.Invoke();
    }
}
