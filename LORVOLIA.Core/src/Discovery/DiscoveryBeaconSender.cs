using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using LORVOLIA.Contracts.Protocol.Discovery;
using LORVOLIA.Core.Infrastructure;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Discovery;

/// <summary>
/// LAN discovery: multicasts a beacon (<see cref="DiscoveryBeaconBuilder"/>) on every interface the
/// bind address allows, every <see cref="DiscoveryConstants.BeaconIntervalSeconds"/>, and answers each
/// probe that reaches the request port with a beacon sent back to the prober. A send that the network
/// refuses (no multicast route) is logged and skipped.
/// </summary>
public sealed class DiscoveryBeaconSender : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly Func<DiscoverySnapshot> _snapshot;
    private readonly int _beaconPort;
    private readonly int _requestPort;
    private readonly IPAddress _group = IPAddress.Parse(DiscoveryConstants.MulticastAddress);
    private Socket? _requests;
    private CancellationTokenSource? _cts;
    private Task? _beaconLoop;
    private Task? _requestLoop;
    private DateTime _lastReplyUtc = DateTime.MinValue;

    public DiscoveryBeaconSender(ILogger logger, Func<DiscoverySnapshot> snapshot,
        int beaconPort = DiscoveryConstants.Port, int requestPort = DiscoveryConstants.RequestPort)
    {
        _logger = logger;
        _snapshot = snapshot;
        _beaconPort = beaconPort;
        _requestPort = requestPort;
    }

    /// <summary>The port probes are read on (the bound one when 0 was asked for).</summary>
    public int RequestPort => (_requests?.LocalEndPoint as IPEndPoint)?.Port ?? _requestPort;

    public void Start()
    {
        var snapshot = _snapshot();
        var bind = BindAddresses.Resolve(snapshot.BindAddress);
        _requests = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // ReuseAddress lets this port be bound while another socket on this host already holds it.
        _requests.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // A loopback bind address keeps probes to this host. Any other bind address listens on all
        // interfaces, so that every joined group can deliver.
        _requests.Bind(new IPEndPoint(IPAddress.IsLoopback(bind) ? IPAddress.Loopback : IPAddress.Any, _requestPort));
        foreach (var address in LocalAddresses(snapshot.BindAddress))
        {
            try
            {
                // Membership is joined per interface. A refusal on one interface is logged, and
                // the others are still joined.
                _requests.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_group, address));
            }
            catch (SocketException ex)
            {
                _logger.LogDebug("Discovery: cannot join {Group} on {Address}: {Error}", _group, address, ex.SocketErrorCode);
            }
        }

        _cts = new CancellationTokenSource();
        _beaconLoop = Task.Run(() => BeaconLoopAsync(_cts.Token));
        // The request loop reads the same socket that DisposeAsync disposes, which ends a pending
        // receive.
        _requestLoop = Task.Run(() => RequestLoopAsync(_requests, _cts.Token));
        // RequestPort is read after Bind, so a request for port 0 logs the port actually picked.
        _logger.LogInformation("Discovery: beacons to {Group}:{Port}, probes on port {RequestPort}", _group, _beaconPort, RequestPort);
    }

    private async Task BeaconLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var snapshot = _snapshot();
            foreach (var address in LocalAddresses(snapshot.BindAddress))
            {
                try
                {
                    // A new socket for each interface on each tick sends the beacon out through
                    // that interface with that interface's source address. It is disposed after
                    // the send.
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, DiscoveryConstants.MulticastTimeToLive);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                    socket.Bind(new IPEndPoint(address, 0));
                    // The beacon advertises the address of the interface it leaves by.
                    var beacon = DiscoveryBeaconBuilder.Build(address.ToString(), snapshot, ServiceIdentity.ServiceName, ServiceIdentity.InstanceId);
                    await socket.SendToAsync(beacon.Payload, new IPEndPoint(_group, _beaconPort), ct);
                }
                catch (SocketException ex)
                {
                    _logger.LogDebug("Discovery: beacon on {Address} not sent: {Error}", address, ex.SocketErrorCode);
                }
            }

            // On cancel this throws OperationCanceledException and ends the loop, and DisposeAsync
            // swallows it.
            await Task.Delay(TimeSpan.FromSeconds(DiscoveryConstants.BeaconIntervalSeconds), ct);
        }
    }

    private async Task RequestLoopAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[DiscoveryConstants.MaxBeaconBytes];
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
            }
            catch (SocketException ex)
            {
                // A receive error skips one datagram. Cancellation and disposal throw other
                // exceptions, and those end the loop.
                _logger.LogDebug("Discovery: receive failed: {Error}", ex.SocketErrorCode);
                continue;
            }

            // A datagram that does not parse as a request gets no reply.
            if (!IsRequest(buffer.AsSpan(0, received.ReceivedBytes)) || received.RemoteEndPoint is not IPEndPoint prober)
                continue;

            // Probes come in bursts; answering more often than the minimum spacing adds nothing.
            if ((DateTime.UtcNow - _lastReplyUtc).TotalMilliseconds < DiscoveryConstants.MinBeaconSpacingMilliseconds)
                continue;
            // The spacing applies across all probers, not to each one. A second prober inside the
            // window gets no answer to that probe.
            _lastReplyUtc = DateTime.UtcNow;

            var snapshot = _snapshot();
            // A loopback prober is told the loopback address. Others get the first non-loopback
            // selected address, or loopback when there is none.
            var address = IPAddress.IsLoopback(prober.Address)
                ? IPAddress.Loopback
                : LocalAddresses(snapshot.BindAddress).FirstOrDefault(a => !IPAddress.IsLoopback(a)) ?? IPAddress.Loopback;
            var beacon = DiscoveryBeaconBuilder.Build(address.ToString(), snapshot, ServiceIdentity.ServiceName, ServiceIdentity.InstanceId);
            try
            {
                // The reply goes out on the request socket, so its source port is the request
                // port.
                await socket.SendToAsync(beacon.Payload, prober, ct);
            }
            catch (SocketException ex)
            {
                _logger.LogDebug("Discovery: reply to {Prober} failed: {Error}", prober, ex.SocketErrorCode);
            }
        }
    }

    private static bool IsRequest(ReadOnlySpan<byte> datagram)
    {
        try
        {
            var request = JsonSerializer.Deserialize<DiscoveryRequest>(datagram);
            // A JSON null literal yields null here and counts as not a request.
            return request?.Type == DiscoveryConstants.RequestType;
        }
        catch (JsonException)
        {
            // Malformed input is not a request and never ends the loop.
            return false;
        }
    }

    /// <summary>
    /// Interfaces are enumerated again on every call, so one that comes up later is used from the
    /// next tick.
    /// </summary>
    private static IReadOnlyList<IPAddress> LocalAddresses(string? bindAddress)
    {
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses.Select(u => new LocalInterfaceAddress(
                u.Address, IPAddress.IsLoopback(u.Address), nic.SupportsMulticast)));
        return DiscoveryInterfaceSelector.Select(bindAddress, candidates);
    }

    public async ValueTask DisposeAsync()
    {
        // Before Start this does nothing. A second call also does nothing, because _cts is cleared
        // below.
        if (_cts is null) return;
        _cts.Cancel();
        _requests?.Dispose();
        foreach (var loop in new[] { _beaconLoop, _requestLoop })
        {
            try
            {
                // Only the exceptions that cancellation and disposal cause are swallowed. Any
                // other exception escapes DisposeAsync.
                if (loop is not null) await loop;
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
            }
        }
        _cts.Dispose();
        _cts = null;
    }
}
