using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVOLIA.Core.Audio;

/// <summary>
/// Host seam for self-healing endpoint recovery.
/// </summary>
public interface IAudioEndpointRecoveryHost
{
    /// <summary>
    /// When this is off, recovery may be refused if the device reappears at a different location.
    /// </summary>
    bool RecoveryAcrossUsbPortsEnabled { get; }

    /// <summary>
    /// Endpoints currently saved by radios other than the given one.
    /// </summary>
    ISet<string> EndpointsClaimedByOtherRadios(string radioId);

    /// <summary>
    /// Persists an adopted recovered endpoint for the given radio and direction.
    /// </summary>
    Task PersistRecoveredEndpointAsync(
        string groupId,
        string radioId,
        AudioDeviceDirection direction,
        AudioDeviceDescriptor adopted,
        CancellationToken ct);
}
