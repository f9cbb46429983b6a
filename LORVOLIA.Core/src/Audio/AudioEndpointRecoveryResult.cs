namespace LORVOLIA.Core.Audio;

/// <summary>Typed result for setup and failover attempts to restore radio audio endpoints.</summary>
public readonly record struct AudioEndpointRecoveryResult(
    string DeviceId,
    AudioEndpointRecoveryOutcome Outcome,
    string Detail,
    AudioDeviceDescriptor? Adopted = null)
{
    /// <summary>
    /// True when the result carries a device id to open; a refusal that names the mismatching
    /// slot's id does not count.
    /// </summary>
    public bool Resolved => !string.IsNullOrWhiteSpace(DeviceId) && Outcome != AudioEndpointRecoveryOutcome.RefusedHardwareIdMismatch;
    /// <summary>
    /// Only a replacement counts as recovered; a result can be Resolved with a device id yet not
    /// Recovered.
    /// </summary>
    public bool Recovered => Outcome is AudioEndpointRecoveryOutcome.ReplacedByLocationMatch or AudioEndpointRecoveryOutcome.ReplacedByExplicitHardwareIdPreferOnly;
}
