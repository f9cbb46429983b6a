using System.Buffers.Binary;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Core.Hub;
using LORVOLIA.UI;
using StandInRadio;

namespace LORVOLIA.Tests.Hub;

/// <summary>
/// Groups that the hub starts through GroupManager, with serial stand-in radios, driven over the
/// group's control WebSocket on loopback.
/// </summary>
public sealed class RadioGroupTests
{
    /// <summary>
    /// Connects to the control port that the loaded configuration gives the group, then skips
    /// frames until the master welcome. It returns that frame for its role and clientId, and the
    /// caller owns the client's disposal.
    /// </summary>
    private static async Task<(WsClient Client, JsonElement Welcome)> JoinAsync(ServiceRig rig, string groupId)
    {
        var client = await WsClient.ConnectAsync(rig.ConfigManager.GetGroup(groupId)!.ControlPort, WsClient.Hello());
        return (client, await client.ReceiveTypeAsync(ProtocolConstants.TypeMasterWelcome));
    }

    private static Task<JsonElement> SetFrequencyAsync(WsClient client, string radioId, long hz) =>
        client.RequestAsync(ControlActions.SetFrequency, new() { ["frequency"] = hz }, radioId);

    /// <summary>
    /// Returns null for a response that has no error object, so comparing it to a code fails rather
    /// than throws.
    /// </summary>
    private static string? ErrorCode(JsonElement response) =>
        response.TryGetProperty("error", out var error) ? error.GetProperty("code").GetString() : null;

    [Fact]
    public async Task First_control_client_is_master_the_second_is_not_until_the_master_leaves()
    {
        // Passed in the radios map, this store backs the SerialCatRadio that ServiceRig starts for
        // r1, so the test can read the frequency the hub sends.
        var radio = new RadioStateStore();
        await using var rig = await ServiceRig.StartAsync(
            new LorvoLiaConfiguration { Groups = [ServiceRig.Group("g1", ServiceRig.SerialRadio("r1"))] },
            new() { ["r1"] = radio });
        await rig.WaitForRadiosAsync("g1");

        // Join order matters: the first client to join is expected to be master, and the second a
        // slave.
        var (first, firstWelcome) = await JoinAsync(rig, "g1");
        var (second, secondWelcome) = await JoinAsync(rig, "g1");
        await using var _ = second;
        Assert.Equal("master", firstWelcome.GetProperty("role").GetString());
        Assert.Equal("slave", secondWelcome.GetProperty("role").GetString());

        // The slave's command must be refused with NotMaster; the master's later 7_074_000 is the
        // value checked at the radio.
        Assert.Equal(CommandHandler.ErrorCode.NotMaster, ErrorCode(await SetFrequencyAsync(second, "r1", 7_000_000)));
        var byMaster = await SetFrequencyAsync(first, "r1", 7_074_000);
        Assert.True(byMaster.GetProperty("success").GetBoolean(), byMaster.ToString());
        await ServiceRig.Eventually(() => radio.FrequencyA == 7_074_000, "the master's frequency at the radio");

        // The master leaves: the other client is told it is master now, and its commands pass.
        await first.DisposeAsync();
        var secondId = secondWelcome.GetProperty("clientId").GetString();
        // Frames before the master.changed event naming the second client's id are skipped; only
        // after it is the former slave's command expected to pass.
        await second.ReceiveAsync(f => f.GetProperty("type").GetString() == "ptt.v1.event"
            && f.GetProperty("event").GetString() == "master.changed"
            && f.GetProperty("details").GetProperty("masterClientId").GetString() == secondId);
        var byNewMaster = await SetFrequencyAsync(second, "r1", 3_573_000);
        Assert.True(byNewMaster.GetProperty("success").GetBoolean(), byNewMaster.ToString());
        await ServiceRig.Eventually(() => radio.FrequencyA == 3_573_000, "the new master's frequency at the radio");
    }

    [Fact]
    public async Task Radio_restarted_from_the_management_is_announced_to_the_control_clients_by_its_id()
    {
        await using var rig = await ServiceRig.StartAsync(
            new LorvoLiaConfiguration { Groups = [ServiceRig.Group("g1", ServiceRig.SerialRadio("r1"))] },
            new() { ["r1"] = new RadioStateStore() });
        await rig.WaitForRadiosAsync("g1");
        // The control client joins before the restart, so it is connected to receive the
        // announcement.
        var (client, _) = await JoinAsync(rig, "g1");
        await using var __ = client;
        await using var management = await WsClient.ConnectAsync(rig.Management.Port, WsClient.Hello());
        await management.ReceiveTypeAsync("welcome");

        var restarted = await management.RequestAsync("restartRadio", new() { ["groupId"] = "g1", ["radioId"] = "r1" });

        Assert.True(restarted.GetProperty("result").GetProperty("connected").GetBoolean(), restarted.ToString());
        // The event name starts with the radio id, r1Power here, and WaitAsync bounds the wait by
        // ServiceRig.Wait.
        await client.ReceiveAsync(f => f.GetProperty("type").GetString() == "ptt.v1.event" && f.GetProperty("event").GetString() == "r1Power").WaitAsync(ServiceRig.Wait);
    }

    [Fact]
    public async Task Follower_takes_the_frequency_the_master_sets_on_the_leader()
    {
        var (leader, follower) = (new RadioStateStore(14_074_000), new RadioStateStore(7_074_000));
        await using var rig = await ServiceRig.StartAsync(
            new LorvoLiaConfiguration { Groups = [ServiceRig.Group("g1", ServiceRig.SerialRadio("lead"),
                ServiceRig.SerialRadio("follow", new FollowConfiguration { LeadingRadioId = "lead" }))] },
            new() { ["lead"] = leader, ["follow"] = follower });
        await rig.WaitForRadiosAsync("g1");
        var (master, _) = await JoinAsync(rig, "g1");
        await using var __ = master;

        Assert.True((await SetFrequencyAsync(master, "lead", 10_136_000)).GetProperty("success").GetBoolean());

        await ServiceRig.Eventually(() => follower.FrequencyA == 10_136_000, "the follower on the leader's frequency");
        Assert.Equal(10_136_000, leader.FrequencyA);
    }

    [Fact]
    public async Task Bidirectional_follower_tuned_at_the_radio_sets_the_leader()
    {
        // Both start equal, so only the knob change at the follower can move the leader to
        // 21_074_000.
        var (leader, follower) = (new RadioStateStore(14_074_000), new RadioStateStore(14_074_000));
        await using var rig = await ServiceRig.StartAsync(
            new LorvoLiaConfiguration { Groups = [ServiceRig.Group("g1", ServiceRig.SerialRadio("lead"),
                ServiceRig.SerialRadio("follow", new FollowConfiguration { LeadingRadioId = "lead", Bidirectional = true }))] },
            new() { ["lead"] = leader, ["follow"] = follower });
        await rig.WaitForRadiosAsync("g1");

        follower.FrequencyA = 21_074_000; // the operator turns the follower's knob

        await ServiceRig.Eventually(() => leader.FrequencyA == 21_074_000, "the leader on the follower's frequency");
        Assert.Equal(21_074_000, follower.FrequencyA);
    }

    private static RadioConfiguration NetworkRadio(string handbook, ConnectionConfiguration connection) => new()
    {
        Id = "r1", Name = "r1", Handbook = handbook, Connection = connection,
    };

    /// <summary>
    /// Starts a group with <paramref name="radio"/>, checks that it reports the stand-in's VFO A, frequency and mode,
    /// and tunes it as the master.
    /// </summary>
    private static async Task ConnectsAndTakesTheMastersFrequency(RadioConfiguration radio, RadioStateStore store)
    {
        await using var rig = await ServiceRig.StartAsync(new LorvoLiaConfiguration { Groups = [ServiceRig.Group("g1", radio)] });
        await rig.WaitForRadiosAsync("g1");
        var state = rig.Groups.GetGroupRadioStates("g1").Single();
        // A freshly made RadioStateStore must be read back through the handbook as VFO A at
        // 14_074_000 in USB.
        Assert.Equal(("A", 14_074_000, "USB"), (state.ActiveVfo, state.Vfos["A"].Frequency, state.Vfos["A"].Mode));
        var (master, _) = await JoinAsync(rig, "g1");
        await using var __ = master;

        var response = await SetFrequencyAsync(master, "r1", 7_074_000);
        Assert.True(response.GetProperty("success").GetBoolean(), response.ToString());
        await ServiceRig.Eventually(() => store.FrequencyA == 7_074_000, "the master's frequency at the radio");
    }

    [Fact]
    public async Task Flex_radio_connects_from_its_handbook_and_takes_the_masters_frequency()
    {
        var store = new RadioStateStore();
        await using var flex = new FlexRadioServer(store);
        flex.Start();
        await ConnectsAndTakesTheMastersFrequency(NetworkRadio("standin-flex",
            new ConnectionConfiguration { Type = ConnectionTypes.Flex, Host = "127.0.0.1", Port = flex.Port }), store);
    }

    [Fact]
    public async Task Icom_network_radio_connects_from_its_handbook_and_takes_the_masters_frequency()
    {
        var store = new RadioStateStore();
        await using var icom = new IcomNetworkRadio(store, "op", "secret");
        icom.Start();
        await ConnectsAndTakesTheMastersFrequency(NetworkRadio("standin-icom", new ConnectionConfiguration
        {
            Type = ConnectionTypes.IcomNetwork, Host = "127.0.0.1", Port = icom.ControlPort, CivDataPort = icom.CivPort,
            NetworkUsername = "op", NetworkPassword = "secret",
        }), store);
    }

    [Fact]
    public async Task Tci_radio_reports_vfo_a_after_connecting_and_tunes_it()
    {
        var store = new RadioStateStore();
        await using var tci = new TciRadioServer(store);
        await tci.StartAsync();
        await ConnectsAndTakesTheMastersFrequency(NetworkRadio("standin-tci",
            new ConnectionConfiguration { Type = ConnectionTypes.Tci, Host = "127.0.0.1", Port = tci.Port }), store);
    }

    [Fact]
    public async Task Control_client_tx_stream_holds_the_transmit_lease_and_its_audio_reaches_the_radio()
    {
        var store = new RadioStateStore();
        await using var tci = new TciRadioServer(store);
        await tci.StartAsync();
        var radio = NetworkRadio("standin-tci", new ConnectionConfiguration { Type = ConnectionTypes.Tci, Host = "127.0.0.1", Port = tci.Port });
        // Audio is enabled on the radio, so that a TX stream can be opened for it.
        radio.AudioEnabled = true;
        await using var rig = await ServiceRig.StartAsync(new LorvoLiaConfiguration { Groups = [ServiceRig.Group("g1", radio)] });
        await rig.WaitForRadiosAsync("g1");
        var port = rig.ConfigManager.GetGroup("g1")!.ControlPort;
        // Not declared with using because the test disconnects and disposes it partway through to
        // release the lease.
        var first = new RadioSessionClient();
        await first.ConnectAsync("127.0.0.1", port);
        using var second = new RadioSessionClient();
        await second.ConnectAsync("127.0.0.1", port);

        // As the client does, the master keys, then opens a TX stream and sends a second of 48 kHz mono PCM16 in 20 ms frames.
        Assert.True((await first.SetPttAsync("r1", true)).Success);
        var stream = await first.TryCreateOpenContractAsync("r1", "pcm", 48_000, 1);
        Assert.NotNull(stream);
        // 960 samples × 2 bytes is one 20 ms frame at 48 kHz mono, each sample a constant 4000.
        var pcm = new byte[960 * 2];
        for (var i = 0; i < pcm.Length; i += 2)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i), 4000);
        for (var sequence = 0u; sequence < 50; sequence++)
            await first.TryCreateAudioAsync(stream.Value.Guid(), 48_000, 1, sequence, pcm);
        await ServiceRig.Eventually(() => tci.TxAudioSamples == 48_000, "the second of TX audio at the radio");
        Assert.True((await first.SetPttAsync("r1", false)).Success);

        // Once the radio has confirmed the key-down, an unkey waits for the audio still queued: the 0.24 s sent
        // just before it reaches the radio whole. A change at the radio after the unkey reaches the service after
        // the radio's confirmation of that unkey, which would otherwise land on the next key-down.
        await ServiceRig.Eventually(() => !store.Ptt, "the unkey at the radio");
        // Tuning at the radio after the unkey, and waiting for the service to see it, checks that
        // the change arrives after the unkey is confirmed.
        store.FrequencyA = 7_074_000;
        await ServiceRig.Eventually(() => rig.Groups.GetGroupRadioStates("g1").Single().Vfos["A"].Frequency == 7_074_000, "the change after the unkey");
        Assert.True((await first.SetPttAsync("r1", true)).Success);
        await ServiceRig.Eventually(() => store.Ptt, "the key-down at the radio");
        // 12 frames × 960 = 11_520 samples (0.24 s) are sent just before the unkey, so the
        // expected total is 59_520.
        for (var sequence = 50u; sequence < 62; sequence++)
            await first.TryCreateAudioAsync(stream.Value.Guid(), 48_000, 1, sequence, pcm);
        Assert.True((await first.SetPttAsync("r1", false)).Success);
        await ServiceRig.Eventually(() => tci.TxAudioSamples == 48_000 + 12 * 960, "the audio queued before the unkey at the radio");

        // While the first client's stream holds the lease, the new master's TX stream is refused; once it leaves, it is not.
        Assert.True((await second.TakeControlAsync()).Success);
        Assert.Null(await second.TryCreateOpenContractAsync("r1", "pcm", 48_000, 1));
        await first.DisconnectAsync();
        first.Dispose();
        // The async overload of Poll.Until retries the open every 20 ms until the lease is freed
        // by the first client's departure, or fails after ServiceRig.Wait.
        await Poll.Until(async () => await second.TryCreateOpenContractAsync("r1", "pcm", 48_000, 1) is not null,
            "a TX stream once the lease is released", ServiceRig.Wait);
    }
}
