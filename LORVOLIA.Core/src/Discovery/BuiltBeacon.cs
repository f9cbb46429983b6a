namespace LORVOLIA.Core.Discovery;

/// <summary>
/// Result of building a discovery beacon: the UTF-8 JSON payload plus how much it had to shed to
/// fit <see cref="DiscoveryBeaconBuilder.MaxPayloadBytes"/>.
/// </summary>
public sealed record BuiltBeacon(
    byte[] Payload,
    int GroupsIncluded,
    int GroupsDropped,
    bool ServiceNameClipped);
