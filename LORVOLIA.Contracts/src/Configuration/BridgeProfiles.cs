namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// The bridge profiles a group may name in <see cref="GroupConfiguration.BridgeProfile"/>:
/// "none" serves no bridge; "hamlib" and "tci" start the matching group bridge on the group's TcpPort.
/// </summary>
public static class BridgeProfiles
{
    public const string None = "none";
    public const string Hamlib = "hamlib";
    public const string Tci = "tci";

    /// <summary>TCI servers listen on this port unless told otherwise.</summary>
    public const int DefaultTciPort = 40001;

    private static readonly string[] Defined = [None, Hamlib, Tci];

    /// <summary>True for a known profile name, in any letter case.</summary>
    public static bool IsDefined(string? profile) =>
        profile is not null && Defined.Contains(profile.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the profile is known and asks for a bridge listener.</summary>
    public static bool RequestsBridge(string? profile) =>
        IsDefined(profile) && !string.Equals(profile!.Trim(), None, StringComparison.OrdinalIgnoreCase);

    /// <summary>The listener port a group of this profile uses by default.</summary>
    public static int DefaultPortFor(string? profile) =>
        string.Equals(profile?.Trim(), Tci, StringComparison.OrdinalIgnoreCase)
            ? DefaultTciPort
            : GroupConfiguration.DefaultTcpPort;
}
