namespace LORVOLIA.Core.Configuration;

/// <summary>
/// Names of the bind-address policies a group hands to its bridge.
/// </summary>
public static class HostConfiguration
{
    /// <summary>The bridge listens on loopback only, whatever address the group was given.</summary>
    public const string BindAddressPolicyLoopbackEnforced = "loopback-enforced";

    /// <summary>The bridge listens on the address the group was given.</summary>
    public const string BindAddressPolicyConfigured = "configured";
}
