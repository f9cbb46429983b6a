using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Hub;
using LORVOLIA.Emulation.Tci;
using StandInRadio;
using LORVOLIA.Tests.Hub;

namespace LORVOLIA.Tests.Tci;

/// <summary>
/// A group started as the program starts it (GroupManager, RadioHandlerFactory, the TCI bridge
/// factory) with one radio on the stand-in TCI radio, and TCI clients on the bridge's loopback port.
/// </summary>
public sealed class TciBridgeTests : IAsyncLifetime
{
    /// <summary>
    /// Shared timeout for every Eventually poll and for waiting on a displaced client's close.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Starts at 14,070,000 Hz; setup then moves it to 14,074,000, so that value can only come from
    /// a change made after the connection.
    /// </summary>
    private readonly RadioStateStore _store = new(frequencyA: 14_070_000);
    private TciRadioServer _radio = null!;
    private ServiceRig _rig = null!;
    private int _bridgePort;

    public async Task InitializeAsync()
    {
        _radio = new TciRadioServer(_store);
        await _radio.StartAsync();
        var group = ServiceRig.Group("g1", new RadioConfiguration
        {
            Id = "r1", Name = "Stand-in TCI", Handbook = "standin-tci", AudioEnabled = true,
            Connection = new ConnectionConfiguration { Type = ConnectionTypes.Tci, Host = "127.0.0.1", Port = _radio.Port },
        });
        group.Name = "TCI group";
        // The chained assignment keeps the free port so that every test's clients can reach the
        // bridge.
        group.TcpPort = _bridgePort = ServiceRig.FreePort();
        group.BridgeProfile = BridgeProfiles.Tci;
        // The TCI profile's Create is passed as the bridge factory, so the group's TcpPort serves
        // the TCI protocol.
        _rig = await ServiceRig.StartAsync(new LorvoLiaConfiguration { Groups = [group] }, bridges: TciEmulationProfile.Create);
        // A change after connecting gives VFO A a known frequency and mode.
        var host = (IExclusiveControlHost)_rig.Groups.GetGroup("g1")!;
        // A non-null projected state for "r1" is taken as the sign that the radio has connected;
        // the store must not change before this.
        await Eventually(() => host.GetProjectedState("r1") != null, "the radio's connection");
        _store.Update(s => s with { FrequencyA = 14_074_000, Mode = "LSB" });
        // Waiting for LSB in the projected VFO A means the bridge's state already holds
        // 14,074,000/LSB when a test connects.
        await Eventually(() => host.GetProjectedState("r1")?.Vfos.GetValueOrDefault("A")?.Mode == "LSB", "the radio's state");
    }

    public async Task DisposeAsync()
    {
        await _rig.DisposeAsync();
        await _radio.DisposeAsync();
    }

    [Fact]
    public async Task Client_gets_the_announcement_and_the_state_follows_the_radio_and_audio_streams()
    {
        await using var client = await TciClient.ConnectAsync(_bridgePort);

        // The announcement (its command names are hidden text) comes before the state.
        await client.WaitForLine("radio_status:1");
        // Exactly ten lines come before the first radio_status:1, so adding or removing an
        // announcement line breaks this count.
        Assert.Equal(10, client.Lines.TakeWhile(l => l != "radio_status:1").Count());
        // The announcement carries the radio's configured Name.
        Assert.Contains("#1174713521:Stand-in TCI", client.Lines);
        await client.WaitForLine("vfo:0,0,14074000");
        await client.WaitForLine("modulation:0,lsb");
        await client.WaitForLine("trx:0,false");

        // Changes at the radio reach the client; a read gets the current line again.
        _store.FrequencyA = 7_074_000;
        await client.WaitForLine("vfo:0,0,7074000");
        _store.Mode = "CW";
        await client.WaitForLine("modulation:0,cw");
        _store.Ptt = true;
        await client.WaitForLine("trx:0,true");
        _store.Ptt = false;
        // trx:0,false already came with the initial state, so this waits for a second copy; lines
        // are never removed, so counts only grow.
        await client.WaitForLine("trx:0,false", 2);
        await client.SendAsync("vfo:0,0;");
        // The read is answered with the current line, giving a second vfo:0,0,7074000 after the
        // one caused by the change.
        await client.WaitForLine("vfo:0,0,7074000", 2);

        // audio_start reaches the negotiator; RX audio follows as framed binary messages.
        await client.SendAsync("audio_samplerate:0;audio_start:0;");
        await client.WaitForLine("audio_samplerate:0,48000");
        await client.WaitForLine("audio_start:0");
        // WaitForFrame throws away frames of any other stream kind while it waits.
        var frame = await client.WaitForFrame(TciStreamKind.RxAudio);
        Assert.True(TciAudioStreamHeader.TryParse(frame, out var header, out var samples));
        var payload = samples.ToArray();
        Assert.Equal(48_000u, header.SampleRate);
        Assert.Equal(TciSampleFormat.Float32, header.SampleFormat);
        Assert.Equal(2u, header.Channels);
        // Each Float32 value is four bytes, so a header Length of 1024 must come with a 4096-byte
        // payload.
        Assert.Equal(header.Length * 4, (uint)payload.Length);
        // At least one sample above 0.1 in magnitude shows that the stream carries more than
        // silence.
        Assert.Contains(Enumerable.Range(0, payload.Length / 4), i => Math.Abs(BitConverter.ToSingle(payload, i * 4)) > 0.1f);

        // Keyed while streaming, the session takes the transmit lease and asks for TX audio (chrono frames).
        _store.Ptt = true;
        // The first trx:0,true came from the earlier keying, so this waits for a second one.
        await client.WaitForLine("trx:0,true", 2);
        await client.WaitForFrame(TciStreamKind.TxChrono);
    }

    [Fact]
    public async Task A_newer_client_displaces_the_older()
    {
        await using var first = await TciClient.ConnectAsync(_bridgePort);
        await first.WaitForLine("radio_status:1");

        await using var second = await TciClient.ConnectAsync(_bridgePort);
        // Closed completes when the first client's receive loop ends on the bridge's close
        // message.
        await first.Closed.WaitAsync(Wait);
        // The bridge closes the displaced session with PolicyViolation, not NormalClosure.
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, first.Socket.CloseStatus);
        await second.WaitForLine("radio_status:1");
        await second.WaitForLine("vfo:0,0,14074000");
    }

    [Fact]
    public async Task An_unsupported_command_changes_nothing_and_the_session_goes_on()
    {
        await using var client = await TciClient.ConnectAsync(_bridgePort);
        await client.WaitForLine("vfo:0,0,14074000");

        // The unknown command is followed by a read, whose answer proves the session still
        // processes input.
        await client.SendAsync("no_such_command:0,1;");
        await client.SendAsync("vfo:0,0;");
        await client.WaitForLine("vfo:0,0,14074000", 2);
        Assert.Equal(WebSocketState.Open, client.Socket.State);
        // The store still holds the setup frequency, so the unknown command reached the radio with
        // no effect.
        Assert.Equal(14_074_000, _store.FrequencyA);
    }


    private static Task Eventually(Func<bool> condition, string what) => Poll.Until(condition, what, Wait);

    /// <summary>A TCI client: collects the text lines (split at ';') and binary frames it receives.</summary>
    private sealed class TciClient : IAsyncDisposable
    {
        /// <summary>
        /// Queues are written by the receive task and read by the test's polls on other threads.
        /// </summary>
        private readonly ConcurrentQueue<string> _lines = new();
        private readonly ConcurrentQueue<byte[]> _frames = new();
        private Task _receiving = Task.CompletedTask;

        public ClientWebSocket Socket { get; } = new();
        /// <summary>
        /// Each read returns a fresh copy of the lines received so far.
        /// </summary>
        public IReadOnlyList<string> Lines => _lines.ToList();
        /// <summary>
        /// Completes when the receive loop ends on a close message, when the socket leaves Open, or
        /// on a WebSocketException.
        /// </summary>
        public Task Closed => _receiving;

        public static async Task<TciClient> ConnectAsync(int port)
        {
            var client = new TciClient();
            await client.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            // The receive loop is started but not awaited; DisposeAsync and Closed observe it
            // later.
            client._receiving = client.ReceiveAsync();
            return client;
        }

        private async Task ReceiveAsync()
        {
            // A message longer than 64 KiB arrives over several receives and is assembled in
            // message until EndOfMessage.
            var buffer = new byte[65536];
            using var message = new MemoryStream();
            try
            {
                while (Socket.State == WebSocketState.Open)
                {
                    var result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                    // A close message ends the loop at once; no close reply is sent from here.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    // Binary frames are kept whole. Text is split at ';' with empty entries
                    // dropped, so "vfo:0,0,14074000;" yields one line and no blank one.
                    if (result.MessageType == WebSocketMessageType.Binary)
                        _frames.Enqueue(message.ToArray());
                    else
                        foreach (var line in Encoding.UTF8.GetString(message.ToArray()).Split(';', StringSplitOptions.RemoveEmptyEntries))
                            _lines.Enqueue(line);
                    // The stream is emptied so that the next message starts from zero bytes.
                    message.SetLength(0);
                }
            }
            catch (WebSocketException)
            {
            }
        }

        /// <summary>
        /// The text goes as one complete message; callers include the ';' terminators themselves.
        /// </summary>
        public Task SendAsync(string text) =>
            Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>Waits until <paramref name="line"/> has arrived <paramref name="times"/> times.</summary>
        public Task WaitForLine(string line, int times = 1) =>
            Eventually(() => _lines.Count(l => l == line) >= times, $"'{line}' x{times} (got: {string.Join(" ", _lines)})");

        /// <summary>Waits for a binary frame of the given stream kind; frames of other kinds are dropped.</summary>
        public async Task<byte[]> WaitForFrame(TciStreamKind kind)
        {
            byte[]? found = null;
            // Each poll dequeues one frame, so an unparseable frame or one of another kind is
            // consumed and lost; (found = frame) != null records the match inside the predicate.
            await Eventually(() => _frames.TryDequeue(out var frame)
                && TciAudioStreamHeader.TryParse(frame, out var header, out _) && header.StreamKind == kind && (found = frame) != null,
                $"a {kind} frame");
            // found is set whenever the poll succeeded.
            return found!;
        }

        public async ValueTask DisposeAsync()
        {
            // A client already closed by the bridge skips the close handshake.
            if (Socket.State == WebSocketState.Open)
            {
                try
                {
                    // The close is capped at two seconds and any failure is swallowed, so disposal
                    // always goes on.
                    await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch (Exception)
                {
                }
            }
            // ContinueWith absorbs a timeout or fault from the receive task, so the socket is
            // always disposed.
            await _receiving.WaitAsync(TimeSpan.FromSeconds(2)).ContinueWith(_ => { });
            Socket.Dispose();
        }
    }
}
