/*
 * Unit tests for the shared contract types: S-unit formatting, secret redaction for support
 * bundles, configuration JSON defaults and round trip, connection-type normalization, protocol
 * version compatibility and the binary audio frame header.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Control;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Contracts.Security;

namespace LORVOLIA.Tests.Contracts;

public class ContractsTests
{
    [Theory]
    [InlineData(-73.0, "S9")]
    [InlineData(-53.0, "S9+20")]
    [InlineData(-79.0, "S8")]
    [InlineData(-200.0, "S0")]
    public void SignalStrength_maps_dbm_to_s_units(double dbm, string expected)
        => Assert.Equal(expected, SignalStrengthFormatter.ToSUnit(dbm));

    [Fact]
    public void SupportBundleRedaction_hides_secrets_in_json_and_log_lines()
    {
        var node = JsonNode.Parse("""{"name":"rig","nested":[{"Token":"abc"}],"secret":"x"}""")!;
        // Redaction works in place, reaches down through arrays and matches keys regardless of
        // case, as "Token" shows; other values are left as they are.
        SupportBundleRedaction.RedactSecrets(node);
        Assert.Equal("******", node["nested"]![0]!["Token"]!.GetValue<string>());
        Assert.Equal("******", node["secret"]!.GetValue<string>());
        Assert.Equal("rig", node["name"]!.GetValue<string>());

        Assert.Equal("  token: ******", SupportBundleRedaction.RedactLogLine("  token: abc123"));
        // The JSON-like line also loses the spaces around its colon.
        Assert.Equal("""{"session_key":"******"}""", SupportBundleRedaction.RedactLogLine("""{"session_key" : "k"}"""));
    }

    [Fact]
    public void Configuration_defaults_survive_a_json_round_trip()
    {
        // An empty object must yield every default, so no default depends on the JSON carrying it.
        var config = JsonSerializer.Deserialize<LorvoLiaConfiguration>("{}")!;
        Assert.Equal("2.0", config.Version);
        Assert.Empty(config.Groups);
        Assert.Equal(LorvoLiaPorts.DefaultManagementPort, config.Hub.ManagementPort);
        Assert.Equal("127.0.0.1", config.Hub.BindAddress);

        config.Groups.Add(new GroupConfiguration
        {
            Id = "g1",
            Authentication = new AuthenticationSettings { Enabled = true, Password = "pw" },
            Radios = { new RadioConfiguration { Id = "r1", Connection = new ConnectionConfiguration { Type = "serial", SerialPort = "/dev/ttyS0", BaudRate = 9600 } } },
        });
        var json = JsonSerializer.Serialize(config);
        // Property names are written in camel case, and null options such as civAddress are left
        // out.
        Assert.Contains("\"serialPort\":\"/dev/ttyS0\"", json);
        Assert.DoesNotContain("\"civAddress\"", json);

        var back = JsonSerializer.Deserialize<LorvoLiaConfiguration>(json)!;
        var group = Assert.Single(back.Groups);
        Assert.Equal(GroupShutdownPolicy.CleanupThenClose, group.ShutdownPolicy);
        Assert.Equal("pw", group.Authentication!.Password);
        Assert.Equal(9600, group.Radios[0].Connection.BaudRate);
        // SerialPort and Port are separate properties, so setting one leaves the other null.
        Assert.Null(group.Radios[0].Connection.Port);
    }

    [Theory]
    [InlineData("Icom_Network", ConnectionTypes.IcomNetwork)]
    [InlineData(" TCI ", ConnectionTypes.Tci)]
    [InlineData("rs232", null)]
    public void ConnectionTypes_normalize_loose_spellings(string value, string? expected)
        => Assert.Equal(expected, ConnectionTypes.Normalize(value));

    [Fact]
    public void Protocol_versions_are_compatible_on_the_same_major_only()
    {
        Assert.True(ProtocolConstants.IsCompatible("1.7.0", out _, out var newer));
        Assert.True(newer);
        // Only the major part decides compatibility. The failure reason names it, and an empty
        // string is refused too.
        Assert.False(ProtocolConstants.IsCompatible("2.0.0", out var reason));
        Assert.Contains("major", reason);
        Assert.False(ProtocolConstants.IsCompatible("", out _));
    }

    [Fact]
    public void AudioFrameHeader_round_trips_and_rejects_other_versions()
    {
        var header = new AudioFrameHeader(AudioStreamKind.RxAudio, AudioCodec.Pcm16, 1, 7, 48000, 2, 9, 1234);
        var frame = header.ToFrame(new byte[] { 1, 2, 3, 4 });
        Assert.True(AudioFrameHeader.TryParse(frame, out var parsed, out var payload));
        Assert.Equal(header, parsed);
        Assert.Equal(4, payload.Length);

        // Byte 4 of the frame holds the header version, so any other value there must make
        // TryParse fail.
        frame[4] = AudioFrameHeader.CurrentVersion + 1;
        Assert.False(AudioFrameHeader.TryParse(frame, out _, out _));
    }
}
