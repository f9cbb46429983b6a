using System.Net;

namespace LORVOLIA.Core.Infrastructure;

/// <summary>
/// Rules for the configured bind address of the service's listeners: "Loopback" and "Wildcard"
/// (also a blank value) or an IP address. An unparseable value resolves to loopback, never wider.
/// </summary>
public static class BindAddresses
{
    public const string Loopback = "127.0.0.1";
    public const string AnyIPv4 = "0.0.0.0";
    public const string AnyIPv6 = "::";

    /// <summary>Parses the configured value; false when it is neither a keyword nor an IP address.</summary>
    public static bool TryResolve(string? configured, out IPAddress address)
    {
        var text = configured?.Trim();
        if (string.IsNullOrEmpty(text) || string.Equals(text, "Wildcard", StringComparison.OrdinalIgnoreCase))
        {
            address = IPAddress.Any;
            return true;
        }

        if (string.Equals(text, "Loopback", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            address = IPAddress.Loopback;
            return true;
        }

        if (IPAddress.TryParse(text, out var parsed))
        {
            address = parsed;
            return true;
        }

        address = IPAddress.Loopback;
        return false;
    }

    /// <summary>The address to bind; loopback when the value does not parse.</summary>
    public static IPAddress Resolve(string? configured) =>
        TryResolve(configured, out var address) ? address : IPAddress.Loopback;

    public static bool IsValid(string? configured) => TryResolve(configured, out _);

    /// <summary>True when a valid value makes the listeners reachable from other hosts.</summary>
    public static bool IsNetworkExposed(string? configured) =>
        TryResolve(configured, out var address) && !IPAddress.IsLoopback(address);

    /// <summary>
    /// A client on this machine is always allowed; another host only when the service is bound
    /// beyond loopback.
    /// </summary>
    public static bool AllowsRemoteClient(string? configured, IPAddress? client)
    {
        if (client is null) return false;
        if (client.IsIPv4MappedToIPv6) client = client.MapToIPv4();
        return IPAddress.IsLoopback(client) || IsNetworkExposed(configured);
    }

    public static string Describe(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return "loopback only";
        if (address.Equals(IPAddress.Any)) return "all IPv4 interfaces";
        if (address.Equals(IPAddress.IPv6Any)) return "all interfaces";
        return "one interface";
    }
}
