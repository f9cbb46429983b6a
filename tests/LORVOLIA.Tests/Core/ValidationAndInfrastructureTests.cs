/*
 * Checks the configuration validator and the network helpers used for binding and discovery.
 * Configurations are assembled from small group and serial-radio builders and run through
 * ValidateForSave. Issues are matched by code and severity. The remaining tests call
 * BindAddresses, DiscoveryInterfaceSelector and DiscoveryBeaconBuilder directly with fixed
 * addresses and snapshots.
 */
using System.Net;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Discovery;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Validation;

namespace LORVOLIA.Tests.Core;

public class ValidationAndInfrastructureTests
{
    private static GroupConfiguration Group(string id, int controlPort, params RadioConfiguration[] radios)
    {
        var group = new GroupConfiguration { Id = id, Name = id, ControlPort = controlPort };
        group.Radios.AddRange(radios);
        return group;
    }

    /// <summary>
    /// The port defaults to a device path. Passing null leaves it missing, to provoke the
    /// serialPort error.
    /// </summary>
    private static RadioConfiguration SerialRadio(string id, string? port = "/dev/ttyS0") => new()
    {
        Id = id, Name = id, Handbook = "standin-cat",
        Connection = new ConnectionConfiguration { Type = "serial", SerialPort = port },
    };

    /// <summary>
    /// Keeps only error-severity issues and reduces them to their codes, so warnings never count
    /// here.
    /// </summary>
    private static IEnumerable<string> Errors(LorvoLiaConfiguration config) =>
        ConfigValidator.ValidateForSave(config).Where(i => i.Severity == ValidationSeverity.Error).Select(i => i.Code);

    [Fact]
    public void A_plain_configuration_saves_without_errors()
    {
        var config = new LorvoLiaConfiguration();
        config.Groups.Add(Group("g1", 17301, SerialRadio("r1")));
        Assert.Empty(Errors(config));
    }

    [Fact]
    public void Validator_rejects_duplicate_ids_missing_serial_port_and_missing_password()
    {
        var config = new LorvoLiaConfiguration();
        // "r1" and "R1" differ only in case, as do "main" and "MAIN" below. Two id errors are
        // expected, so ids are compared without regard to case.
        config.Groups.Add(Group("main", 17301, SerialRadio("r1"), SerialRadio("R1", port: null)));
        var second = Group("MAIN", 17302);
        // Authentication is enabled but no password is set, which must yield a password error.
        second.Authentication = new AuthenticationSettings { Enabled = true };
        config.Groups.Add(second);

        var errors = Errors(config).ToList();
        Assert.Equal(2, errors.Count(c => c == "id"));
        Assert.Contains("serialPort", errors);
        Assert.Contains("password", errors);
    }

    [Fact]
    public void Validator_flags_port_conflicts_bad_bind_address_and_unknown_bridge_profile()
    {
        var config = new LorvoLiaConfiguration();
        config.Hub.BindAddress = "not-an-address";
        config.Groups.Add(Group("a", 17301, SerialRadio("r1")));
        // Group b reuses port 17301, giving a portConflict. Its unknown bridge profile is reported
        // as a warning, not an error.
        var b = Group("b", 17301, SerialRadio("r2"));
        b.BridgeProfile = "flux";
        config.Groups.Add(b);

        var issues = ConfigValidator.ValidateForSave(config);
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Error && i.Code == "portConflict");
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Error && i.Code == "bindAddress");
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Warning && i.Code == "bridgeProfile");
    }

    [Fact]
    public void BindAddresses_fail_closed_and_admit_remote_clients_only_when_exposed()
    {
        // Unparseable text fails TryResolve, yet Resolve falls back to loopback rather than any
        // address. "Wildcard" resolves regardless of letter case.
        Assert.False(BindAddresses.TryResolve("nonsense", out _));
        Assert.Equal(IPAddress.Loopback, BindAddresses.Resolve("nonsense"));
        Assert.Equal(IPAddress.Any, BindAddresses.Resolve("Wildcard"));
        Assert.Equal(IPAddress.Loopback, BindAddresses.Resolve("loopback"));
        Assert.True(BindAddresses.IsNetworkExposed("0.0.0.0"));
        Assert.False(BindAddresses.IsNetworkExposed("127.0.0.1"));

        var lan = IPAddress.Parse("192.0.2.7");
        Assert.False(BindAddresses.AllowsRemoteClient("127.0.0.1", lan));
        Assert.True(BindAddresses.AllowsRemoteClient("0.0.0.0", lan));
        // An IPv4-mapped loopback client counts as local, so even a loopback bind admits it.
        Assert.True(BindAddresses.AllowsRemoteClient("127.0.0.1", IPAddress.Parse("::ffff:127.0.0.1")));

        // Discovery announces a specific bind address alone, not the host's other interfaces.
        var interfaces = new[] { new LocalInterfaceAddress(IPAddress.Parse("198.51.100.4"), false, true), new LocalInterfaceAddress(lan, false, true) };
        Assert.Equal([lan], DiscoveryInterfaceSelector.Select("192.0.2.7", interfaces));
    }

    [Fact]
    public void Beacon_builder_drops_trailing_groups_to_fit_one_datagram()
    {
        // Forty groups with long names are more than one datagram can carry.
        var groups = Enumerable.Range(0, 40)
            .Select(i => new DiscoveryGroupSnapshot("group-" + i, "A fairly long group name number " + i, 17301 + i, true, false))
            .ToList();
        var snapshot = new DiscoverySnapshot(true, "127.0.0.1", 17300, false, groups);

        var built = DiscoveryBeaconBuilder.Build("127.0.0.1", snapshot, "station", "instance-1");

        // The payload stays within 1400 bytes and the counts still sum to 40. The first group
        // survives, so groups are dropped from the end, and the beacon marks itself truncated.
        Assert.True(built.Payload.Length <= 1400);
        Assert.True(built.GroupsDropped > 0);
        Assert.Equal(40, built.GroupsIncluded + built.GroupsDropped);
        var text = System.Text.Encoding.UTF8.GetString(built.Payload);
        Assert.Contains("\"group-0\"", text);
        Assert.Contains("\"groupsTruncated\":true", text);
    }
}
