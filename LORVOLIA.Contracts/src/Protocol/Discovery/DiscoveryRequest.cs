using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol.Discovery;

/// <summary>
/// The probe a client sends to <see cref="DiscoveryConstants.RequestPort"/>; a service answers it
/// with a <see cref="DiscoveryBeacon"/> sent back to the probe's sender.
/// </summary>
public class DiscoveryRequest
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = DiscoveryConstants.RequestType;

    [JsonPropertyName("version")]
    public int Version { get; set; } = DiscoveryConstants.BeaconFormatVersion;
}
