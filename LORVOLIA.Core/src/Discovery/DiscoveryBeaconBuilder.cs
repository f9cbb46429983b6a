/*
 * Serializes a discovery snapshot and caller-supplied identity strings into a UTF-8 JSON beacon,
 * then shrinks it toward 1400 bytes. Groups are dropped from the end one at a time, reserializing
 * after each drop; if it is still too large, the service name is cut once to 64 characters. The
 * result can still exceed the limit, and the returned record reports groups kept, groups dropped
 * and whether the name was clipped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using LORVOLIA.Contracts.Protocol.Discovery;

namespace LORVOLIA.Core.Discovery;

/// <summary>
/// Hostable-core seam: turns a <see cref="DiscoverySnapshot"/> plus identity strings into a
/// UTF-8 JSON datagram payload no larger than <see cref="MaxPayloadBytes"/>.
/// </summary>
public static class DiscoveryBeaconBuilder {
    private const int MaxPayloadBytes = 1400;

    private static readonly JsonSerializerOptions Options = new() {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static BuiltBeacon Build(string address, DiscoverySnapshot snapshot,
                                    string serviceName, string instanceId) {
        var beacon = new DiscoveryBeacon {
            ServiceName = serviceName, InstanceId = instanceId, Address = address,
            ManagementPort = snapshot.ManagementPort,
            PasswordRequired = snapshot.ManagementPasswordRequired,
            Groups = new(snapshot.Groups.Count) };
        foreach (DiscoveryGroupSnapshot group in snapshot.Groups) {
            // Every group advertises the same address as the beacon itself.
            beacon.Groups.Add(new DiscoveredGroup {
                Id = group.Id, Name = group.Name, Address = address, Port = group.Port,
                Running = group.Running, PasswordRequired = group.PasswordRequired });
        }
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(beacon, Options);
        int dropped = 0;
        // For example, an oversized payload with five groups loses the last group on each pass,
        // stopping once it fits or no groups remain.
        while (payload.Length > MaxPayloadBytes && beacon.Groups.Count > 0) {
            beacon.Groups.RemoveAt(beacon.Groups.Count - 1);
            beacon.GroupsTruncated = true;
            dropped++;
            payload = JsonSerializer.SerializeToUtf8Bytes(beacon, Options);
        }
        bool serviceNameClipped = false;
        // The 64 counts UTF-16 characters, not bytes.
        if (payload.Length > MaxPayloadBytes && beacon.ServiceName.Length > 64) {
            beacon.ServiceName = beacon.ServiceName[..64];
            serviceNameClipped = true;
            payload = JsonSerializer.SerializeToUtf8Bytes(beacon, Options);
        }
        return new BuiltBeacon(payload, beacon.Groups.Count, dropped, serviceNameClipped);
    }
}
