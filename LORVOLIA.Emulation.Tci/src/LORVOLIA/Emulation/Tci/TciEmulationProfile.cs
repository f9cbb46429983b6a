using System.Net;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Hub;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// Tci emulation bridge factory. Registered under <see cref="ProfileId"/>.
/// </summary>
public static class TciEmulationProfile
{
    /// <summary>
    /// The emulation profile id that routes a <c>"tci"</c> group to this bridge.
    /// </summary>
    public const string ProfileId = "tci";

    /// <summary>
    /// Create a Tci emulation bridge bound to the given
    /// <see cref="IExclusiveControlHost"/>.
    /// </summary>
    public static IGroupBridge Create(
        IExclusiveControlHost host,
        GroupConfiguration config,
        IPAddress bindAddress,
        string bindAddressPolicy,
        ILogger logger)
    {
        // This bridge adds nothing of its own; every group routed here by the profile id gets the
        // shared radio bridge with the same host, configuration, bind address and policy.
        return RadioGroupBridge.Create(host, config, bindAddress, bindAddressPolicy, logger);
    }
}
