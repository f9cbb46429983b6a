using System.Collections.Generic;

namespace LORVOLIA.Core.Discovery;

/// <summary>
/// One group entry in a discovery snapshot.
/// </summary>
public sealed record DiscoveryGroupSnapshot(
    string Id,
    string Name,
    int Port,
    bool Running,
    bool PasswordRequired);

/// <summary>
/// Point-in-time representation of the discovery subsystem for the management API.
/// </summary>
public sealed record DiscoverySnapshot(
    bool Enabled,
    string? BindAddress,
    int ManagementPort,
    bool ManagementPasswordRequired,
    IReadOnlyList<DiscoveryGroupSnapshot> Groups);
