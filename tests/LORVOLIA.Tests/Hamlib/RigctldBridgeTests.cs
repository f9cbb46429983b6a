using System.Net.Sockets;
using System.Text;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Emulation.Hamlib;
using StandInRadio;
using LORVOLIA.Tests.Hub;

namespace LORVOLIA.Tests.Hamlib;

/// <summary>
/// A group started by the GroupManager with the Hamlib bridge, its radio on the serial stand-in,
/// spoken to by a plain TCP client as rigctl speaks the rigctld protocol.
/// </summary>
public sealed class RigctldBridgeTests : IAsyncLifetime
{
    /// <summary>
    /// Bounds every line read, every poll and the connect retry loop.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Starts with VFO A at 14074000 Hz, VFO B at 7074000 Hz, VFO A active, mode USB and PTT off;
    /// the asserted "14074000" values come from here.
    /// </summary>
    private readonly RadioStateStore _store = new();
    private readonly int _rigctlPort = ServiceRig.FreePort();
    private ServiceRig _rig = null!;

    public async Task InitializeAsync()
    {
        var group = ServiceRig.Group("g", ServiceRig.SerialRadio("rig1"));
        group.TcpPort = _rigctlPort;
        group.BridgeProfile = BridgeProfiles.Hamlib;
        _rig = await ServiceRig.StartAsync(new LorvoLiaConfiguration { Groups = [group] },
            new() { ["rig1"] = _store }, bridges: HamlibEmulationProfile.Create);
    }

    public async Task DisposeAsync() => await _rig.DisposeAsync();

    /// <summary>One rigctld connection: a line out, the reply's lines back.</summary>
    private sealed class Client(TcpClient tcp) : IDisposable
    {
        private readonly StreamReader _reader = new(tcp.GetStream(), Encoding.ASCII);

        /// <summary>
        /// Sends one newline-ended line and joins the reply lines with "|"; a closed stream reads
        /// as "&lt;closed&gt;", and replyLines 0 sends without reading.
        /// </summary>
        public async Task<string> AskAsync(string line, int replyLines = 1)
        {
            await tcp.GetStream().WriteAsync(Encoding.ASCII.GetBytes(line + "\n"));
            var reply = new List<string>();
            for (var i = 0; i < replyLines; i++)
                reply.Add(await ReadLineAsync() ?? "<closed>");
            return string.Join("|", reply);
        }

        /// <summary>
        /// WaitAsync throws TimeoutException once Wait passes; a null result means the server
        /// closed the connection.
        /// </summary>
        public async Task<string?> ReadLineAsync() => await _reader.ReadLineAsync().WaitAsync(Wait);

        public void Dispose() => tcp.Dispose();
    }

    /// <summary>Connects once the radio is in the group: until then the session is refused.</summary>
    private async Task<Client> ConnectAsync()
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            var client = new Client(new TcpClient("127.0.0.1", _rigctlPort));
            try
            {
                // Only a reply that parses as a number counts as joined; any other reply, or an
                // IOException, leads to a new connection after 200 ms.
                if (long.TryParse(await client.AskAsync("f"), out _))
                    return client;
            }
            catch (IOException)
            {
                // A refused session may close before the request is read.
            }

            client.Dispose();
            // Fails the test once the deadline has passed instead of retrying forever.
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the radio to join the group");
            await Task.Delay(200);
        }
    }

    private static Task Eventually(Func<Task<bool>> condition, string what) => Poll.Until(condition, what, Wait);

    [Fact]
    public async Task Client_gets_and_sets_frequency_mode_and_ptt_on_the_radio()
    {
        using var client = await ConnectAsync();
        Assert.Equal("14074000", await client.AskAsync("f"));

        // The acknowledgement can come before the store changes, so the store and the read-back
        // are polled.
        Assert.Equal("RPRT 0", await client.AskAsync("F 7074000"));
        await Eventually(() => Task.FromResult(_store.FrequencyA == 7_074_000), "the radio's frequency");
        await Eventually(async () => await client.AskAsync("f") == "7074000", "the frequency read back");

        Assert.Equal("RPRT 0", await client.AskAsync("M CW 500"));
        await Eventually(() => Task.FromResult(_store.Mode == "CW"), "the radio's mode");
        // "m" answers two lines with the mode first, so the second line is ignored.
        await Eventually(async () => (await client.AskAsync("m", 2)).StartsWith("CW|"), "the mode read back");

        Assert.Equal("RPRT 0", await client.AskAsync("T 1"));
        await Eventually(() => Task.FromResult(_store.Ptt), "PTT on at the radio");
        await Eventually(async () => await client.AskAsync("t") == "1", "PTT read back");
        Assert.Equal("RPRT 0", await client.AskAsync("T 0"));
        await Eventually(() => Task.FromResult(!_store.Ptt), "PTT off at the radio");

        // An unknown long-form command gets an error report line rather than a closed connection.
        Assert.Equal("RPRT -11", await client.AskAsync("\\no_such_verb"));
    }

    [Fact]
    public async Task Client_selects_vfo_b_reads_it_back_and_tunes_it_then_selects_vfo_a()
    {
        using var client = await ConnectAsync();
        Assert.Equal("RPRT 0", await client.AskAsync("V VFOB"));
        await Eventually(() => Task.FromResult(_store.ActiveVfo == Vfo.B), "VFO B at the radio");
        await Eventually(async () => await client.AskAsync("v") == "VFOB", "VFO B read back");

        Assert.Equal("RPRT 0", await client.AskAsync("F 10136000"));
        await Eventually(() => Task.FromResult(_store.FrequencyB == 10_136_000), "VFO B's frequency at the radio");
        // Tuning while VFO B is selected must leave VFO A at its starting frequency.
        Assert.Equal(14_074_000, _store.FrequencyA);

        Assert.Equal("RPRT 0", await client.AskAsync("V VFOA"));
        await Eventually(() => Task.FromResult(_store.ActiveVfo == Vfo.A), "VFO A at the radio");
    }

    [Fact]
    public async Task Second_client_is_refused_while_the_first_holds_the_radio()
    {
        using (var first = await ConnectAsync())
        {
            using var second = new Client(new TcpClient("127.0.0.1", _rigctlPort));
            // The refused session gets one error line without sending anything, then end of
            // stream, while the first session keeps working.
            Assert.Equal("RPRT -6", await second.ReadLineAsync());
            Assert.Null(await second.ReadLineAsync());
            Assert.Equal("14074000", await first.AskAsync("f"));
            // Quits without waiting for a reply, so the radio is free for the third connection.
            await first.AskAsync("q", 0);
        }

        // Once the first has left, the radio is free again.
        using var third = await ConnectAsync();
        Assert.Equal("14074000", await third.AskAsync("f"));
    }

    [Fact]
    public void Dump_state_has_the_fields_netrigctl_reads()
    {
        // One frequency range, 30 kHz to 60 MHz, for both receive and transmit, plus the two modes
        // that make up the mask.
        var caps = new RigCapabilities(["USB", "CW"], 30_000, 60_000_000, 30_000, 60_000_000, HasVfoB: true, SupportsSplit: false);
        var lines = RigctlProtocol.BuildDumpState(caps).Split('\n');
        // Protocol 0, model, region; then each range list closes with 7 zero fields. The mode mask is Hamlib's
        // RIG_MODE_CW (1 << 1) | RIG_MODE_USB (1 << 2).
        Assert.Equal(["0", "0", "0", "30000 60000000 0x6 -1 -1 0x3 0x0", "0 0 0 0 0 0 0"], lines[..5]);
        Assert.Equal(["0x6 1", "0 0", "0 0"], lines[7..10]);

        var extended = RigctlProtocol.BuildDumpState(caps, includeExtended: true);
        // The extended form begins with protocol version 1 rather than 0.
        Assert.StartsWith("1\n", extended);
        Assert.Contains("\nhas_set_vfo=0x1\nhas_get_vfo=0x1\n", extended); // else rigctl refuses V and v itself
        Assert.EndsWith("\ndone\n", extended);
    }
}
