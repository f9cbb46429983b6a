using System.Security.Cryptography;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Core.Hub;

public enum ClientRole
{
    Slave,
    Master
}

public enum ControlAudioDirection
{
    Rx,
    Tx,
}

public delegate IGroupBridge GroupBridgeFactory(
    IExclusiveControlHost host,
    GroupConfiguration config,
    System.Net.IPAddress bindAddress,
    string bindAddressPolicy,
    ILogger logger);

/// <summary>
/// Minimal seam the bridge needs from its owning group: one exclusive slot, processed
/// with the owner flow, released only through that owner.
/// </summary>
public interface IExclusiveControlHost
{
    string GroupId { get; }

    /// <summary>
    /// The claims registry tracks which session holds each radio's exclusive slot.
    /// </summary>
    RadioClaimRegistry Claims { get; }

    /// <summary>
    /// Bridge requests run with owner rights for the given radio and session.
    /// </summary>
    Task<ResponseMessage> ProcessAsOwnerAsync(
        string radioId,
        string sessionId,
        RequestMessage request,
        CancellationToken ct);

    /// <summary>
    /// Returns false when the release does not take place, for example when the session does not
    /// hold the slot.
    /// </summary>
    Task<bool> ReleaseExclusiveAsync(string radioId, string sessionId, string reason);

    /// <summary>The handler of a radio in this group, or null for an unknown id.</summary>
    LORVOLIA.Core.Radio.IRadioHandler? FindRadio(string radioId);

    /// <summary>
    /// The state as clients see it (offsets applied), or null when the radio is unknown or not connected.
    /// </summary>
    LORVOLIA.Contracts.Radio.RadioState? GetProjectedState(string radioId);

    /// <summary>Tells the group's clients that the radio's exclusive-control state changed.</summary>
    void NotifyStateChanged(string radioId);
}

/// <summary>
/// What every control bridge is, regardless of profile.
/// </summary>
public interface IGroupBridge : IAsyncDisposable
{
    /// <summary>
    /// Null when the bridge is not listening on a port.
    /// </summary>
    int? Port { get; }
    string ProfileName { get; }
    Task StartAsync();
    Task StopAsync();
}

/// <summary>
/// Who issued a command.
/// </summary>
public enum CommandCallerKind
{
    WebSocketClient,
    LegacyOwner,
    System,
}
