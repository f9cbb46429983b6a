/*
 * Fixed values for local multicast discovery: addresses, ports, beacon timing and size, and
 * message type tags.
 */
namespace LORVOLIA.Contracts.Protocol.Discovery;

public static class DiscoveryConstants
{
    public const string MulticastAddress = "239.255.15.18";
    public const int Port = 17499;
    public const int RequestPort = 17498;
    /// <summary>
    /// With a time-to-live of 1, routers do not forward beacons, so they stay on the local subnet.
    /// </summary>
    public const int MulticastTimeToLive = 1;
    public const int BeaconIntervalSeconds = 10;
    public const int MinBeaconSpacingMilliseconds = 1000;
    public const int MaxBeaconBytes = 1400;
    public const string BeaconType = "discovery";
    public const string RequestType = "discoveryRequest";
    public const int BeaconFormatVersion = 1;
}
