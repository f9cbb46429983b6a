using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Infrastructure;

namespace LORVOLIA.Core.Discovery;

/// <summary>
/// One local network interface address selected for discovery announcements.
/// </summary>
/// <param name="Address">The interface IP address.</param>
/// <param name="IsLoopback">Whether the address is a loopback address.</param>
/// <param name="SupportsMulticast">Whether the owning interface supports multicast.</param>
public sealed record LocalInterfaceAddress(
    IPAddress Address,
    bool IsLoopback,
    bool SupportsMulticast,
    int InterfaceIndex = 0);

/// <summary>
/// Selects bind-aware IP candidates for discovery responses and keepalive multicast.
/// </summary>
public static class DiscoveryInterfaceSelector
{
    /// <summary>
    /// Selects one IP address per usable local interface for the configured bind address.
    /// </summary>
    public static IReadOnlyList<IPAddress> Select(
        string? bindAddress,
        IEnumerable<LocalInterfaceAddress> candidates)
    {
        // BindAddresses.Resolve decides how a null or empty bind string maps to an address; every
        // branch below compares against its result.
        var bind = BindAddresses.Resolve(bindAddress);
        if (IPAddress.IsLoopback(bind))
        {
            // A loopback bind can only be reached locally, so announcing on other interfaces would
            // advertise addresses the service does not listen on.
            return new[] { IPAddress.Loopback };
        }

        if (bind.Equals(IPAddress.Any))
        {
            // Binding to Any listens on every interface, so loopback is listed first and always
            // included, even when no candidate qualifies.
            var results = new List<IPAddress> { IPAddress.Loopback };
            results.AddRange(candidates
                .Where(a => a.SupportsMulticast && !a.IsLoopback && a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address));
            // Distinct keeps loopback from appearing twice and collapses an address reported by
            // more than one interface entry.
            return results.Distinct().ToList();
        }

        // A specific bind address yields only the multicast-capable IPv4 candidate matching the
        // bound address; the result is empty when none qualify.
        return candidates
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.IsLoopback && a.SupportsMulticast && a.Address.Equals(bind))
            .Select(a => a.Address)
            .Distinct()
            .ToList();
    }
}
