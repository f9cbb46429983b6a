using System.Net;

using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Hub;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>
/// Factory for the Hamlib emulation profile.
/// </summary>
public static class HamlibEmulationProfile
{
    /// <summary>The well-known profile identifier.</summary>
    public const string ProfileId = "hamlib";

    /// <summary>Creates the Hamlib bridge for a group.</summary>
    public static IGroupBridge Create(
        IExclusiveControlHost host,
        GroupConfiguration config,
        IPAddress bindAddress,
        string bindAddressPolicy,
        Microsoft.Extensions.Logging.ILogger logger) => HamlibGroupBridge.Create(
            host,
            config,
            bindAddress,
            bindAddressPolicy,
            logger);
}
