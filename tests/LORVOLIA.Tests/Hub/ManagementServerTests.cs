/*
 * Starts a full hub through ServiceRig and drives its management WebSocket with WsClient over
 * loopback. Each test starts its own rig, connects, and lets ConnectAsync send the hello. It waits
 * for the welcome, sends requests, and checks both the JSON responses and the side effects on the
 * configuration file and ConfigManager. The cases cover the hello handshake, status reporting,
 * configuration updates refused by validation or by a connected radio, and a support bundle
 * downloaded chunk by chunk and checked against its announced length and hash.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using StandInRadio;

namespace LORVOLIA.Tests.Hub;

/// <summary>The management WebSocket of a started hub, through a real ClientWebSocket on loopback.</summary>
public sealed class ManagementServerTests
{
    /// <summary>
    /// The group has no radios. StartAsync later forces the management port to 0 and turns
    /// discovery off, whatever is set here.
    /// </summary>
    private static LorvoLiaConfiguration Configuration(string? password = null) => new()
    {
        Hub = new HubSettings { ManagementPassword = password },
        Groups = [ServiceRig.Group("g1")],
    };

    /// <summary>
    /// A null error means the row expects a welcome. A different protocol version or an empty app
    /// name expects ProtocolMismatch, and a wrong password expects AuthFailed.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "tests", "secret", null)]
    [InlineData("2.0.0", "tests", "secret", ProtocolErrorCodes.ProtocolMismatch)]
    [InlineData("1.0.0", "", "secret", ProtocolErrorCodes.ProtocolMismatch)]
    [InlineData("1.0.0", "tests", "wrong", ProtocolErrorCodes.AuthFailed)]
    public async Task Hello_is_welcomed_or_refused_with_an_error_and_a_close(string version, string app, string password, string? error)
    {
        await using var rig = await ServiceRig.StartAsync(Configuration("secret"));
        // ConnectAsync sends the hello before returning, so the first frame received is the
        // server's answer to it; Hello turns the password into an auth proof stamped with the
        // current UTC time.
        await using var client = await WsClient.ConnectAsync(rig.Management.Port, WsClient.Hello(app, version, password));

        var reply = (await client.ReceiveAsync())!.Value;

        if (error is null)
        {
            Assert.Equal("welcome", reply.GetProperty("type").GetString());
            Assert.True(reply.GetProperty("authRequired").GetBoolean());
            Assert.False(string.IsNullOrEmpty(reply.GetProperty("clientId").GetString()));
        }
        else
        {
            Assert.Equal(ProtocolMessageTypes.Error, reply.GetProperty("type").GetString());
            Assert.Equal(error, reply.GetProperty("code").GetString());
            // The error frame must be followed by a close, for which ReceiveAsync returns null;
            // any further data frame fails the test.
            Assert.Null(await client.ReceiveAsync());
        }
    }

    [Fact]
    public async Task GetStatus_reports_the_bound_port_the_client_and_the_running_group()
    {
        await using var rig = await ServiceRig.StartAsync(Configuration());
        // Hello() without a password sends no Auth, which this password-less configuration
        // accepts.
        await using var client = await WsClient.ConnectAsync(rig.Management.Port, WsClient.Hello());
        await client.ReceiveTypeAsync("welcome");

        var response = await client.RequestAsync("getStatus");

        Assert.True(response.GetProperty("success").GetBoolean());
        var status = response.GetProperty("result");
        // StartAsync configured port 0, so a nonzero port that matches the reported one shows the
        // status carries the port the OS actually bound.
        Assert.NotEqual(0, rig.Management.Port);
        Assert.Equal(rig.Management.Port, status.GetProperty("managementPort").GetInt32());
        // The count includes only this client, since no other connection was opened.
        Assert.Equal(1, status.GetProperty("managementClients").GetInt32());
        var group = Assert.Single(status.GetProperty("groups").EnumerateArray());
        Assert.Equal("g1", group.GetProperty("id").GetString());
        Assert.True(group.GetProperty("isRunning").GetBoolean());
    }

    [Fact]
    public async Task UpdateConfiguration_that_fails_validation_is_refused_and_nothing_is_saved()
    {
        await using var rig = await ServiceRig.StartAsync(Configuration());
        await using var client = await WsClient.ConnectAsync(rig.Management.Port, WsClient.Hello());
        await client.ReceiveTypeAsync("welcome");
        // The file text is captured before the request, so it can be compared exactly afterwards.
        var savedBefore = File.ReadAllText(rig.ConfigPath);
        var candidate = Configuration();
        candidate.Groups.Add(ServiceRig.Group("g1")); // the same group id twice

        var response = await client.RequestAsync("updateConfiguration", new() { ["configuration"] = candidate });

        Assert.False(response.GetProperty("success").GetBoolean());
        Assert.Equal(ErrorCodes.InvalidConfig, response.GetProperty("error").GetProperty("code").GetString());
        // Both the file on disk and the in-memory configuration are checked, so the refused
        // candidate reached neither.
        Assert.Equal(savedBefore, File.ReadAllText(rig.ConfigPath));
        Assert.Single(rig.ConfigManager.Configuration.Groups);
    }

    [Fact]
    public async Task UpdateConfiguration_of_a_running_group_refuses_a_change_to_a_connected_radio_and_takes_one_to_a_disconnected_one()
    {
        await using var flex = new FlexRadioServer(new RadioStateStore());
        flex.Start();
        // Not declared with await using because the test disposes it partway through to make r2
        // drop.
        var gone = new FlexRadioServer(new RadioStateStore());
        gone.Start();
        RadioConfiguration FlexRadio(string id, int port) => new()
        {
            Id = id, Name = id, Handbook = "standin-flex",
            Connection = new ConnectionConfiguration { Type = ConnectionTypes.Flex, Host = "127.0.0.1", Port = port },
        };
        var group = ServiceRig.Group("g1", FlexRadio("r1", flex.Port), FlexRadio("r2", gone.Port));
        // With reconnection off, r2 stays Disconnected after its server goes away, so its state is
        // stable when the rename arrives.
        group.AutoReconnect = false;
        await using var rig = await ServiceRig.StartAsync(new LorvoLiaConfiguration { Groups = [group] });
        RadioConnectionStatus? State(string radioId) =>
            rig.Groups.GetAllGroupStatus()["g1"].Radios.SingleOrDefault(r => r.RadioId == radioId)?.ConnectionState;
        await ServiceRig.Eventually(() => State("r1") == RadioConnectionStatus.Connected && State("r2") == RadioConnectionStatus.Connected, "both radios connected");
        await gone.DisposeAsync(); // r2's radio goes away, and the group does not reconnect it
        await ServiceRig.Eventually(() => State("r2") == RadioConnectionStatus.Disconnected, "r2 listed as disconnected");
        await using var client = await WsClient.ConnectAsync(rig.Management.Port, WsClient.Hello());
        await client.ReceiveTypeAsync("welcome");

        Task<JsonElement> RenameAsync(string radioId)
        {
            // A JSON round trip yields new objects, so editing the candidate cannot alter the live
            // configuration before the hub judges it.
            var candidate = JsonSerializer.Deserialize<LorvoLiaConfiguration>(JsonSerializer.Serialize(rig.ConfigManager.Configuration))!;
            // StartAsync configured port 0, so the candidate is pinned to the port the server
            // actually bound.
            candidate.Hub.ManagementPort = rig.Management.Port;
            candidate.Groups[0].Radios.Single(r => r.Id == radioId).Name = "renamed";
            return client.RequestAsync("updateConfiguration", new() { ["configuration"] = candidate });
        }

        // r1 is still connected, so renaming it must be refused with
        // RadioMustBeStoppedForConfigurationChange; r2, already disconnected, must be accepted and
        // saved.
        var connected = await RenameAsync("r1");
        Assert.Equal(ErrorCodes.RadioMustBeStoppedForConfigurationChange, connected.GetProperty("error").GetProperty("code").GetString());
        var disconnected = await RenameAsync("r2");
        Assert.True(disconnected.GetProperty("success").GetBoolean(), disconnected.ToString());
        Assert.Equal("renamed", rig.ConfigManager.GetGroup("g1")!.Radios.Single(r => r.Id == "r2").Name);
    }

    [Fact]
    public async Task Support_bundle_comes_in_chunks_that_rebuild_the_announced_zip()
    {
        await using var rig = await ServiceRig.StartAsync(Configuration());
        // A log larger than one chunk even once compressed.
        Directory.CreateDirectory(rig.Paths.LogPath);
        // 6000 lines of Base64 from 60 random bytes is 80 characters each, about 480 KB. Base64 of
        // random data holds 6 bits per character, so deflate leaves roughly 360 KB.
        File.WriteAllLines(Path.Combine(rig.Paths.LogPath, "service.log"),
            Enumerable.Range(0, 6000).Select(_ => Convert.ToBase64String(RandomNumberGenerator.GetBytes(60))));
        await using var client = await WsClient.ConnectAsync(rig.Management.Port, WsClient.Hello());
        await client.ReceiveTypeAsync("welcome");

        // The start response announces the bundle's total length and SHA-256, which the rebuilt
        // stream is checked against.
        var started = (await client.RequestAsync("startSupportBundle")).GetProperty("result");
        var length = started.GetProperty("length").GetInt64();
        using var bundle = new MemoryStream();
        var chunks = 0;
        // Each request asks for the offset equal to the bytes received so far, and the server must
        // echo that offset. The loop ends on the chunk flagged done, and chunks counts the
        // requests made.
        for (var done = false; !done; chunks++)
        {
            var chunk = (await client.RequestAsync("getSupportBundleChunk", new() { ["offset"] = bundle.Length })).GetProperty("result");
            Assert.Equal(bundle.Length, chunk.GetProperty("offset").GetInt64());
            bundle.Write(Convert.FromBase64String(chunk.GetProperty("data").GetString()!));
            done = chunk.GetProperty("done").GetBoolean();
        }

        Assert.True(chunks >= 2, $"{chunks} chunk(s)");
        Assert.Equal(length, bundle.Length);
        // Convert.ToHexString gives uppercase hex, so the announced hash must be uppercase to
        // match.
        Assert.Equal(started.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(bundle.ToArray())));
        using var zip = new ZipArchive(bundle, ZipArchiveMode.Read);
        Assert.Contains(zip.Entries, e => e.FullName == "configuration/lorvolia.redacted.json");
        Assert.Contains(zip.Entries, e => e.FullName == "logs/application/service.log");

        // One byte past the announced length is outside the bundle and is refused as InvalidParam.
        var past = await client.RequestAsync("getSupportBundleChunk", new() { ["offset"] = length + 1 });
        Assert.Equal(ErrorCodes.InvalidParam, past.GetProperty("error").GetProperty("code").GetString());
        Assert.True((await client.RequestAsync("clearSupportBundle")).GetProperty("success").GetBoolean());
        // Once cleared, even offset 0 reports NotReady, so clearing drops the whole bundle.
        var cleared = await client.RequestAsync("getSupportBundleChunk", new() { ["offset"] = 0L });
        Assert.Equal(ErrorCodes.NotReady, cleared.GetProperty("error").GetProperty("code").GetString());
    }
}
