using System.Collections.Concurrent;
using System.Text;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;
using StandInRadio;

namespace LORVOLIA.Tests.Core;

/// <summary>Each real adapter against its stand-in radio (stubs/StandInRadio) on loopback or a pty.</summary>
public sealed class AdapterTests : IDisposable
{
    /// <summary>
    /// This one limit covers connects, transactions and every polling wait.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory for handbooks,
    /// logs and wire data.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lorvolia-adapters-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private CoreRuntimePaths Paths() =>
        new(Path.Combine(_root, "handbooks"), Path.Combine(_root, "logs"), Path.Combine(_root, "wire"));

    private static ConcurrentQueue<PushMessageEventArgs> Record(IPushMessageSource source)
    {
        // Subscribe before connecting, so pushes sent during the connect, such as an init burst,
        // are caught.
        var pushes = new ConcurrentQueue<PushMessageEventArgs>();
        source.PushMessageReceived += (_, e) => pushes.Enqueue(e);
        return pushes;
    }

    /// <summary>Waits until a recorded push satisfies <paramref name="match"/>; fails after <see cref="Wait"/>.</summary>
    private static async Task WaitForPush(ConcurrentQueue<PushMessageEventArgs> pushes, Func<PushMessageEventArgs, bool> match)
    {
        var deadline = DateTime.UtcNow + Wait;
        // Polls every 20 ms, and the failure message lists every raw push received so far.
        while (!pushes.Any(match))
        {
            Assert.True(DateTime.UtcNow < deadline,
                "No matching push; got: " + string.Join(" | ", pushes.Select(p => p.RawMessage)));
            await Task.Delay(20);
        }
    }

    private static Task WaitUntil(Func<bool> condition, string what) => Poll.Until(condition, what, Wait);

    private static string Ascii(TransactResult result)
    {
        Assert.Equal(TransactStatus.Ok, result.Status);
        return Encoding.ASCII.GetString(result.Response!);
    }

    private static Task<bool> ConnectAsPortAlias(SerialAdapter adapter, ConnectionParameters parameters, string slavePath) =>
        PtyPortAlias.Run(slavePath, port =>
        {
            // The adapter opens the pty through the alias name that Run supplies, not through the
            // slave path.
            parameters.SerialPortName = port;
            return adapter.ConnectAsync(parameters); // opens the port before its first await
        });


    [Fact]
    public async Task Serial_adapter_reads_and_sets_the_stand_in_over_a_pty()
    {
        var store = new RadioStateStore();
        using var radio = new SerialCatRadio(store);
        radio.Start();
        await using var adapter = new SerialAdapter(NullLogger<SerialAdapter>.Instance, Paths());
        var parameters = new ConnectionParameters();
        parameters.ExtendedProperties["terminator"] = ";";
        parameters.ExtendedProperties["dtr"] = parameters.ExtendedProperties["rts"] = false; // a pty has no modem lines
        var error = string.Empty;
        adapter.Error += (_, e) => error = $"{e.Message}: {e.Exception.Message}";

        Assert.True(await ConnectAsPortAlias(adapter, parameters, radio.SlavePath).WaitAsync(Wait), $"connect: {error}");
        Assert.Equal("FA00014074000;", Ascii(await adapter.TransactAsync("FA;"u8.ToArray(), Wait, 0)));

        store.FrequencyA = 7_074_000;
        Assert.Equal("FA00007074000;", Ascii(await adapter.TransactAsync("FA;"u8.ToArray(), Wait, 0)));

        // MD3; gets no reply, so the change is seen by polling the store and then read back with
        // MD;.
        Assert.True(await adapter.SendAsync("MD3;"u8.ToArray()));
        await WaitUntil(() => store.Mode == "CW", "mode CW");
        Assert.Equal("MD3;", Ascii(await adapter.TransactAsync("MD;"u8.ToArray(), Wait, 0)));
    }

    [Fact]
    public async Task Flex_adapter_surfaces_slice_status_and_the_change_after_a_tune_command()
    {
        var store = new RadioStateStore();
        await using var radio = new FlexRadioServer(store);
        radio.Start();
        await using var adapter = new FlexRadioAdapter(NullLogger<FlexRadioAdapter>.Instance, Paths());
        var pushes = Record(adapter);

        var parameters = new ConnectionParameters { Host = "127.0.0.1", UdpPort = radio.Port };
        Assert.True(await adapter.ConnectAsync(parameters).WaitAsync(Wait));
        Assert.True(adapter.IsReady);
        // The connect alone must bring slice 0's status, with its RF frequency in MHz.
        await WaitForPush(pushes, p => p.Command == "slice" && p.Arguments[0] == "0" && p.Arguments.Contains("RF_frequency=14.074000"));

        var reply = Ascii(await adapter.TransactAsync("slice tune 0 7.150000"u8.ToArray(), Wait, 0));
        // The reply is R, a sequence number, then |0|.
        Assert.Matches(@"^R\d+\|0\|", reply);
        await WaitForPush(pushes, p => p.Command == "slice" && p.Arguments[0] == "0" && p.Arguments.Contains("RF_frequency=7.150000"));
        // The 7.150000 MHz tune lands in the store as 7 150 000 Hz.
        Assert.Equal(7_150_000, store.FrequencyA);
    }

    [Fact]
    public async Task Tci_adapter_surfaces_init_burst_state_pushes_and_its_own_set_commands()
    {
        var store = new RadioStateStore();
        await using var radio = new TciRadioServer(store);
        await radio.StartAsync();
        await using var adapter = new TciAdapter(NullLogger<TciAdapter>.Instance, Paths());
        var pushes = Record(adapter);

        var parameters = new ConnectionParameters { Host = "127.0.0.1", UdpPort = radio.Port };
        Assert.True(await adapter.ConnectAsync(parameters).WaitAsync(Wait));
        Assert.True(adapter.IsReady);
        await WaitForPush(pushes, p => p.Command == "VFO" && p.Arguments.SequenceEqual(["0", "0", "14074000"]));

        store.FrequencyA = 21_074_000;
        await WaitForPush(pushes, p => p.Command == "VFO" && p.Arguments.SequenceEqual(["0", "0", "21074000"]));

        // Arguments 0 and 1 select the VFO the store holds as FrequencyB, and the adapter surfaces
        // the resulting VFO push as well.
        Assert.True(await adapter.SendTciCommandAsync("VFO", default, 0, 1, 3_573_000));
        await WaitForPush(pushes, p => p.Command == "VFO" && p.Arguments.SequenceEqual(["0", "1", "3573000"]));
        Assert.Equal(3_573_000, store.FrequencyB);
    }

    [Fact]
    public async Task Icom_adapter_logs_in_then_reads_and_sets_frequency_over_civ()
    {
        var store = new RadioStateStore();
        await using var radio = new IcomNetworkRadio(store, "op", "secret");
        radio.Start();

        // The control port goes in as UdpPort, while the CI-V port and the credentials travel in
        // the extended properties under the adapter's keys.
        ConnectionParameters Parameters(string password)
        {
            var p = new ConnectionParameters { Host = "127.0.0.1", UdpPort = radio.ControlPort };
            p.ExtendedProperties[IcomNetworkAdapter.IcomCivDataPortKey] = radio.CivPort;
            p.ExtendedProperties[IcomNetworkAdapter.IcomUsernameKey] = "op";
            p.ExtendedProperties[IcomNetworkAdapter.IcomPasswordKey] = password;
            return p;
        }

        // A wrong password must make ConnectAsync return false, and the refused adapter is
        // disposed before the real one connects.
        await using (var refused = new IcomNetworkAdapter(NullLogger<IcomNetworkAdapter>.Instance, Paths()))
        {
            Assert.False(await refused.ConnectAsync(Parameters("wrong")).WaitAsync(Wait));
        }

        await using var adapter = new IcomNetworkAdapter(NullLogger<IcomNetworkAdapter>.Instance, Paths());
        Assert.True(await adapter.ConnectAsync(Parameters("secret")).WaitAsync(Wait));

        // The frame has the FE FE preamble, two address bytes, command 0x03 and the FD end; the
        // reply comes back with the two address bytes swapped.
        var read = await adapter.TransactAsync([0xFE, 0xFE, 0x94, 0xE0, 0x03, 0xFD], Wait, 0);
        Assert.Equal(TransactStatus.Ok, read.Status);
        Assert.Equal([0xFE, 0xFE, 0xE0, 0x94, 0x03, 0x00, 0x40, 0x07, 0x14, 0x00, 0xFD], read.Response); // 14.074000 MHz

        var set = await adapter.TransactAsync([0xFE, 0xFE, 0x94, 0xE0, 0x05, 0x00, 0x50, 0x10, 0x07, 0x00, 0xFD], Wait, 0);
        Assert.Equal([0xFE, 0xFE, 0xE0, 0x94, 0xFB, 0xFD], set.Response);
        Assert.Equal(7_105_000, store.FrequencyA);
    }

    [Fact]
    public void Civ_assembler_skips_echo_noise_and_foreign_frames_and_keeps_what_follows_the_reply()
    {
        byte[] request = [0xFE, 0xFE, 0x94, 0xE0, 0x03, 0xFD];
        byte[] noise = [0x00, 0x13];
        byte[] otherRadio = [0xFE, 0xFE, 0xE0, 0x88, 0x03, 0x00, 0x00, 0x00, 0x07, 0x00, 0xFD];
        byte[] otherCommand = [0xFE, 0xFE, 0xE0, 0x94, 0x04, 0x01, 0x01, 0xFD];
        byte[] reply = [0xFE, 0xFE, 0xE0, 0x94, 0x03, 0x00, 0x40, 0x07, 0x14, 0x00, 0xFD];
        // The stream holds the request echo, two noise bytes, a frame from address 0x88, a frame
        // with command 0x04, the reply, and then the start of another preamble.
        byte[] wire = [.. request, .. noise, .. otherRadio, .. otherCommand, .. reply, 0xFE, 0xFE];
        var assembler = CivResponseAssembler.ForRequest(request, expectEchoIfMalformed: true);

        var consumed = assembler.Append(wire.AsSpan(0, 9)); // ends inside the next preamble
        Assert.False(assembler.IsComplete);
        consumed += assembler.Append(wire.AsSpan(9));

        Assert.True(assembler.IsComplete);
        Assert.Equal(reply, assembler.Response);
        Assert.Equal(request, assembler.Echo);
        // Noise and the frame from another address count as skipped, while a frame from the right
        // radio with another command is kept apart as mismatched.
        Assert.Equal([.. noise, .. otherRadio], assembler.SkippedBytes);
        Assert.Equal(otherCommand, assembler.MismatchedBytes);
        // The trailing FE FE after the reply is left unconsumed.
        Assert.Equal(wire.Length - 2, consumed);
    }
}
