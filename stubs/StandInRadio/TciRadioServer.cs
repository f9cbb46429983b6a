// Stand-in for a radio device, for tests and tries: not the real device.
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace StandInRadio;

/// <summary>
/// TCI WebSocket front end (Kestrel on 127.0.0.1) for one transceiver (TRX 0) with two channels
/// (0 = VFO A, 1 = VFO B). Sends an init burst ending in <c>ready;</c>, answers the get/set forms of
/// <c>vfo</c>, <c>modulation</c> and <c>trx</c>, and pushes every state change to all clients.
/// After <c>audio_start:0</c> it streams RX audio to that client (until <c>audio_stop:0</c>): binary
/// frames of a 64-byte header and 48 kHz mono int16 samples of a tone that follows VFO A, silent
/// while transmitting; while it transmits it also sends that client a TX chrono frame (a request for
/// 960 samples) every 20 ms and counts the TX audio frames it receives and the samples in them that
/// carry sound (<see cref="TxAudioFrames"/>, <see cref="TxAudioSamples"/>). Other binary frames and commands it
/// does not know are ignored.
/// </summary>
public sealed class TciRadioServer : IAsyncDisposable
{
    private static readonly string[] Modulations = ["am", "sam", "dsb", "lsb", "usb", "cw", "nfm", "digl", "digu", "wfm", "drm"];

    private readonly RadioStateStore _store;
    private readonly int _requestedPort;
    private readonly ConcurrentDictionary<Client, byte> _clients = new();
    private WebApplication? _app;
    private long _txAudioFrames, _txAudioSamples;

    public TciRadioServer(RadioStateStore store, int port = 0)
    {
        _store = store;
        _requestedPort = port;
    }

    /// <summary>The bound port (valid after <see cref="StartAsync"/>).</summary>
    public int Port { get; private set; }

    /// <summary>TX audio frames (stream kind 2) received while transmitting, from all clients.</summary>
    public long TxAudioFrames => Interlocked.Read(ref _txAudioFrames);

    /// <summary>The samples in those frames that are not silent (not 0); a frame answered with silence adds none.</summary>
    public long TxAudioSamples => Interlocked.Read(ref _txAudioSamples);

    public async Task StartAsync(CancellationToken ct = default)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, _requestedPort));
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Run(ServeAsync);
        await _app.StartAsync(ct);
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
        _store.Changed += OnChanged;
    }

    private async Task ServeAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var client = new Client(socket);
        var s = _store.Snapshot;
        foreach (var line in new[]
        {
            "protocol:stand-in,1.8;", "device:StandInRadio;", "receive_only:false;", "trx_count:1;",
            "channel_count:2;", "vfo_limits:10000,60000000;", $"modulations_list:{string.Join(",", Modulations)};",
            Vfo(s, StandInRadio.Vfo.A), Vfo(s, StandInRadio.Vfo.B), Modulation(s), Trx(s), "ready;",
        })
        {
            await client.SendAsync(line);
        }

        _clients[client] = 0;
        try
        {
            var buffer = new byte[8192];
            var text = new StringBuilder();
            var binary = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    binary.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        CountTxAudio(binary.ToArray());
                        binary.SetLength(0);
                    }
                    continue;
                }

                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                var all = text.ToString();
                var end = all.LastIndexOf(';');
                if (end < 0)
                {
                    continue;
                }
                text.Clear().Append(all[(end + 1)..]);
                foreach (var command in all[..end].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (HandleAudio(client, command))
                    {
                        continue;
                    }
                    var reply = Handle(command);
                    if (reply != null)
                    {
                        await client.SendAsync(reply);
                    }
                }
            }
        }
        catch (Exception) when (!socket.CloseStatus.HasValue)
        {
            // Client gone or server stopping.
        }
        finally
        {
            client.StopAudio();
            _clients.TryRemove(client, out _);
        }
    }

    /// <summary>Applies one command; returns the line for the sender when nothing changed (changes go to all clients).</summary>
    private string? Handle(string command)
    {
        var colon = command.IndexOf(':');
        var name = (colon < 0 ? command : command[..colon]).ToLowerInvariant();
        var args = colon < 0 ? [] : command[(colon + 1)..].Split(',');
        if (args.Length == 0 || args[0] != "0")
        {
            return null;
        }

        switch (name)
        {
            case "vfo" when args.Length >= 2 && args[1] is "0" or "1":
                var vfo = args[1] == "1" ? StandInRadio.Vfo.B : StandInRadio.Vfo.A;
                if (args.Length >= 3 && long.TryParse(args[2], out var hz) && hz > 0 && _store.Update(s => s.WithFrequency(vfo, hz)))
                    return null;
                return Vfo(_store.Snapshot, vfo);
            case "modulation":
                if (args.Length >= 2 && args[1].Length > 0 && _store.Update(s => s with { Mode = args[1].ToUpperInvariant() }))
                    return null;
                return Modulation(_store.Snapshot);
            case "trx":
                if (args.Length >= 2 && bool.TryParse(args[1], out var on) && _store.Update(s => s with { Ptt = on }))
                    return null;
                return Trx(_store.Snapshot);
            default:
                return null;
        }
    }

    /// <summary>Starts or stops the client's RX audio stream; true when the command was audio_start:0 or audio_stop:0.</summary>
    private bool HandleAudio(Client client, string command)
    {
        switch (command.ToLowerInvariant())
        {
            case "audio_start:0":
                client.StartAudio(ct => StreamAudioAsync(client, ct));
                return true;
            case "audio_stop:0":
                client.StopAudio();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Counts a TX audio frame (64-byte header with stream kind 2 at offset 24, int16 samples) while transmitting.</summary>
    private void CountTxAudio(byte[] frame)
    {
        if (frame.Length >= 64 && BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(24)) == 2 && _store.Ptt)
        {
            Interlocked.Increment(ref _txAudioFrames);
            var sound = 0;
            for (var i = 64; i + 1 < frame.Length; i += 2)
            {
                sound += BinaryPrimitives.ReadInt16LittleEndian(frame.AsSpan(i)) != 0 ? 1 : 0;
            }
            Interlocked.Add(ref _txAudioSamples, sound);
        }
    }

    /// <summary>
    /// One RX audio frame every 20 ms: a tone at 500 Hz plus VFO A's last three digits mod 1000 Hz; while
    /// transmitting, a TX chrono frame asking for the next 20 ms of TX audio follows it.
    /// </summary>
    private async Task StreamAudioAsync(Client client, CancellationToken ct)
    {
        const int Rate = 48_000, Samples = 960;
        var phase = 0.0;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        while (await timer.WaitForNextTickAsync(ct))
        {
            var s = _store.Snapshot;
            var step = 2 * Math.PI * (500 + s.FrequencyA % 1000) / Rate;
            var frame = new byte[64 + Samples * 2];
            // receiver, sample rate, format (0 = int16), codec, crc, length (samples), stream kind (1 = RX audio), channels
            Header([0, Rate, 0, 0, 0, Samples, 1, 1]).CopyTo(frame, 0);
            for (var i = 0; i < Samples; i++, phase += step)
            {
                BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(64 + i * 2), s.Ptt ? (short)0 : (short)(8000 * Math.Sin(phase)));
            }
            await client.SendAsync(frame, WebSocketMessageType.Binary);
            if (s.Ptt)
            {
                await client.SendAsync(Header([0, Rate, 0, 0, 0, Samples, 3, 1]), WebSocketMessageType.Binary);
            }
        }
    }

    /// <summary>A 64-byte TCI stream header: receiver, sample rate, format, codec, crc, length, stream kind, channels.</summary>
    private static byte[] Header(uint[] fields)
    {
        var header = new byte[64];
        for (var i = 0; i < fields.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(i * 4), fields[i]);
        }
        return header;
    }

    private static string Vfo(RadioSnapshot s, Vfo vfo) => $"vfo:0,{(int)vfo},{s.FrequencyOf(vfo)};";
    private static string Modulation(RadioSnapshot s) => $"modulation:0,{s.Mode.ToLowerInvariant()};";
    private static string Trx(RadioSnapshot s) => $"trx:0,{(s.Ptt ? "true" : "false")};";

    private void OnChanged(object? sender, RadioStateChangedEventArgs e)
    {
        var (o, n) = (e.OldState, e.NewState);
        var lines = new List<string>();
        if (o.FrequencyA != n.FrequencyA) lines.Add(Vfo(n, StandInRadio.Vfo.A));
        if (o.FrequencyB != n.FrequencyB) lines.Add(Vfo(n, StandInRadio.Vfo.B));
        if (o.Mode != n.Mode) lines.Add(Modulation(n));
        if (o.Ptt != n.Ptt) lines.Add(Trx(n));
        if (lines.Count == 0)
        {
            return;
        }
        var frame = string.Concat(lines);
        foreach (var client in _clients.Keys)
        {
            _ = client.SendAsync(frame);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _store.Changed -= OnChanged;
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    private sealed class Client(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        private CancellationTokenSource? _audio;

        public void StartAudio(Func<CancellationToken, Task> stream)
        {
            if (_audio != null)
            {
                return;
            }
            _audio = new CancellationTokenSource();
            var token = _audio.Token;
            _ = Task.Run(async () =>
            {
                try { await stream(token); } catch (OperationCanceledException) { }
            });
        }

        public void StopAudio()
        {
            _audio?.Cancel();
            _audio = null;
        }

        public Task SendAsync(string line) => SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text);

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _sendGate.WaitAsync();
            try
            {
                await socket.SendAsync(data, type, true, CancellationToken.None);
            }
            catch
            {
                // The receive loop notices the closed socket.
            }
            finally
            {
                _sendGate.Release();
            }
        }
    }
}
