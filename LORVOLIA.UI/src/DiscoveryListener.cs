/*
 * Discovers devices on the local network using three loops that share one cancellation token and a
 * concurrent map of beacons keyed by string. ProbeLoop sends a short burst of multicast requests
 * on the _socket field, ListenLoop passes each datagram received on its socket to OnNatural, and
 * SweepStaleLoop drops entries not seen for thirty seconds. Only the sweep raises the change
 * callback here. Cancellation or a disposed socket ends the loops without error.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LORVOLIA.Contracts.Protocol.Discovery;
using Microsoft.Extensions.Logging;

/// <summary>
/// Finds LORVOLIA devices on the local network: sends a short burst of multicast
/// probes, receives beacons on the discovery socket and drops devices that have
/// not been heard from recently. The change callback is raised from a
/// background thread; dispatch as needed.
/// </summary>
public sealed partial class DiscoveryListener : IDisposable
{
    private readonly ILogger<DiscoveryListener>? _logger;
    /// <summary>
    /// The listen and sweep loops read and change this map from async code, which can run on
    /// different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, SeenBeacon> _seen = new();
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    private Task? _probeTask;
    private Socket? _socket;

    /// <summary>Raised (on a background thread) when the visible set changed.</summary>
    private Action? _catalogChanged;

    public DiscoveryListener(ILogger<DiscoveryListener>? logger = null)
    {
        _logger = logger;
    }

    public void Dispose()
    {
        Shutdown();
    }

    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The sweep compares LastSeenUtc with its horizon to decide removal.
    /// </summary>
    private sealed record SeenBeacon(DiscoveryBeacon Beacon, DateTime LastSeenUtc);

    private async Task ProbeLoop(CancellationToken ct)
    {
        var probeBytes = JsonSerializer.SerializeToUtf8Bytes(new DiscoveryRequest());
        var destination = new IPEndPoint(IPAddress.Parse(DiscoveryConstants.MulticastAddress), DiscoveryConstants.RequestPort);

        // Three probes go out about 0, 0.7 and 1.4 s after start; the loop ends near 2.1 s, or
        // earlier on cancellation.
        for (var attempt = 0; attempt < 3 && !ct.IsCancellationRequested; attempt++)
        {
            try
            {
                // A null socket skips the send; send errors are only logged, so later attempts
                // still run.
                _socket?.SendTo(probeBytes, destination);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Discovery probe send failed.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(700), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ListenLoop(Socket socket, CancellationToken ct)
    {
        // Reused for every receive; only the bytes just received are passed on, so leftovers from
        // a longer earlier datagram are never read.
        var buffer = new byte[1656];

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var received = await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, ct);
                OnNatural(buffer.AsSpan(0, received));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                // An error after cancellation counts as shutdown; otherwise it is logged and
                // receiving continues.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                _logger?.LogDebug("Discovery receive failed: {Code} {Message}", ex.SocketErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Discovery listener stopped.");
            }
        }
    }

    private async Task SweepStaleLoop(CancellationToken ct)
    {
        // A device not heard from within this window is dropped.
        var staleAfter = TimeSpan.FromSeconds(30);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(SweepInterval, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // At t=40 s the horizon is t=10 s, so an entry last seen at t=5 s is removed.
            var horizon = DateTime.UtcNow - staleAfter;
            var changed = false;

            // ToList snapshots the ids first; a failed TryRemove, where the entry is already gone,
            // is not counted as a change.
            foreach (var id in _seen.Where(k => k.Value.LastSeenUtc < horizon).Select(k => k.Key).ToList())
            {
                if (_seen.TryRemove(id, out _))
                {
                    changed = true;
                }
            }

            // The callback fires at most once per sweep, and only when something was removed.
            if (changed)
            {
                _catalogChanged?.Invoke();
            }
        }
    }
}
