// Stand-in for a radio device, for tests and tries: not the real device.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandInRadio;

/// <summary>
/// Line-based TCP front end in the form FlexRadioAdapter speaks: greets with <c>V&lt;version&gt;</c>
/// and <c>H&lt;hex handle&gt;</c>, answers <c>C&lt;seq&gt;|cmd</c> with <c>R&lt;seq&gt;|&lt;code&gt;|&lt;data&gt;</c>
/// and pushes <c>S&lt;handle&gt;|slice ...</c> / <c>interlock ...</c> status lines as FlexStatusHandler reads them.
/// Slice 0 is VFO A (letter A), slice 1 is VFO B (letter B).
/// </summary>
public sealed class FlexRadioServer : IAsyncDisposable
{
    /// <summary>Version sent in the greeting.</summary>
    public const string Version = "1.4.0.0";

    /// <summary>Code answered for commands this stand-in does not know (the adapter only logs nonzero codes).</summary>
    public const string UnknownCommandCode = "1";

    private readonly RadioStateStore _store;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<Client, byte> _clients = new();
    private int _nextHandle = 0x1000;

    public FlexRadioServer(RadioStateStore store, int port = 0)
    {
        _store = store;
        // This listens on loopback only, unlike a real FlexRadio, which is reached over the
        // network.
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>The bound TCP port (valid after <see cref="Start"/>).</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _store.Changed += OnChanged;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
            }
            catch
            {
                return;
            }
            _ = ServeAsync(tcp);
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        // A client that stops reading cannot hold up state changes (sent synchronously) for long.
        tcp.SendTimeout = 2000;
        var client = new Client(tcp, Interlocked.Increment(ref _nextHandle).ToString("X8"));
        _clients[client] = 0;
        try
        {
            using var reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
            client.Send($"V{Version}");
            client.Send($"H{client.Handle}");
            PushStatus(client, _store.Snapshot);
            // FlexRadioAdapter warns when no udp_unlock status arrives within 3 s of connecting.
            client.Send($"S{client.Handle}|udp_unlock");
            while (await reader.ReadLineAsync(_cts.Token) is { } line)
            {
                Handle(client, line.Trim());
            }
        }
        catch
        {
            // Client gone or server stopping.
        }
        finally
        {
            _clients.TryRemove(client, out _);
            tcp.Dispose();
        }
    }

    private void Handle(Client client, string line)
    {
        var pipe = line.IndexOf('|');
        if (line.Length < 2 || line[0] != 'C' || pipe < 2 || !long.TryParse(line[1..pipe], out var seq))
        {
            return;
        }

        var words = line[(pipe + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var (code, data) = Execute(words);
        client.Send($"R{seq}|{code}|{data}");
        if (code == "0" && words.Length > 0 && words[0] == "sub")
        {
            PushStatus(client, _store.Snapshot);
        }
    }

    private (string Code, string Data) Execute(string[] w)
    {
        const string Ok = "0";
        var unknown = (UnknownCommandCode, string.Empty);
        if (w.Length == 0)
        {
            return unknown;
        }

        // This handles only ping, sub, xmit and a few slice forms. Every other command gets
        // UnknownCommandCode, where a real radio accepts many more.
        switch (w[0])
        {
            case "ping":
            case "sub":
                return (Ok, string.Empty);
            case "xmit" when w.Length == 2 && w[1] is "0" or "1":
                _store.Update(s => s with { Ptt = w[1] == "1" });
                return (Ok, string.Empty);
            case "slice" when w.Length == 2 && w[1] == "list":
                return (Ok, "0 1");
            case "slice" when w.Length == 4 && w[1] == "tune" && TryVfo(w[2], out var vfo) && TryMhz(w[3], out var hz):
                _store.Update(s => s.WithFrequency(vfo, hz));
                return (Ok, string.Empty);
            case "slice" when w.Length >= 4 && w[1] == "set" && TryVfo(w[2], out var target):
                return SetSlice(target, w[3..]) ? (Ok, string.Empty) : unknown;
            default:
                return unknown;
        }
    }

    private bool SetSlice(Vfo vfo, string[] pairs)
    {
        Func<RadioSnapshot, RadioSnapshot> change = s => s;
        foreach (var pair in pairs)
        {
            var eq = pair.IndexOf('=');
            var key = eq > 0 ? pair[..eq].ToLowerInvariant() : string.Empty;
            var value = eq > 0 ? pair[(eq + 1)..] : string.Empty;
            Func<RadioSnapshot, RadioSnapshot>? step = key switch
            {
                "mode" when value.Length > 0 => s => s with { Mode = value.ToUpperInvariant() },
                "active" when value == "1" => s => s with { ActiveVfo = vfo },
                "active" when value == "0" => s => s,
                "rf_frequency" or "freq" when TryMhz(value, out var hz) => s => s.WithFrequency(vfo, hz),
                _ => null,
            };
            if (step is null)
            {
                return false;
            }
            var before = change;
            change = s => step(before(s));
        }
        _store.Update(change);
        return true;
    }

    private static bool TryVfo(string text, out Vfo vfo)
    {
        vfo = text == "1" ? Vfo.B : Vfo.A;
        return text is "0" or "1";
    }

    private static bool TryMhz(string text, out long hz)
    {
        var ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) && mhz > 0;
        hz = ok ? (long)Math.Round(mhz * 1_000_000.0, MidpointRounding.AwayFromZero) : 0;
        return ok;
    }

    private void OnChanged(object? sender, RadioStateChangedEventArgs e)
    {
        foreach (var client in _clients.Keys)
        {
            PushStatus(client, e.NewState, e.OldState);
        }
    }

    /// <summary>Sends slice lines (inactive first, so the last one names the active slice) and the interlock state.</summary>
    private static void PushStatus(Client client, RadioSnapshot s, RadioSnapshot? old = null)
    {
        if (old is null || old with { Ptt = s.Ptt } != s)
        {
            var other = s.ActiveVfo == Vfo.A ? Vfo.B : Vfo.A;
            client.Send(SliceLine(client.Handle, s, other));
            client.Send(SliceLine(client.Handle, s, s.ActiveVfo));
        }
        if (old is null || old.Ptt != s.Ptt)
        {
            client.Send($"S{client.Handle}|interlock state={(s.Ptt ? "TRANSMITTING" : "READY")}");
        }
    }

    private static string SliceLine(string handle, RadioSnapshot s, Vfo vfo)
    {
        var mhz = (s.FrequencyOf(vfo) / 1_000_000.0).ToString("0.000000", CultureInfo.InvariantCulture);
        var active = vfo == s.ActiveVfo ? 1 : 0;
        return $"S{handle}|slice {(int)vfo} in_use=1 index_letter={vfo} RF_frequency={mhz} mode={s.Mode} active={active} tx={active}";
    }

    public ValueTask DisposeAsync()
    {
        _store.Changed -= OnChanged;
        _cts.Cancel();
        _listener.Stop();
        foreach (var client in _clients.Keys)
        {
            client.Tcp.Dispose();
        }
        return ValueTask.CompletedTask;
    }

    private sealed class Client(TcpClient tcp, string handle)
    {
        private readonly object _writeGate = new();
        public TcpClient Tcp { get; } = tcp;
        public string Handle { get; } = handle;

        public void Send(string line)
        {
            var bytes = Encoding.ASCII.GetBytes(line + "\n");
            lock (_writeGate)
            {
                try
                {
                    Tcp.GetStream().Write(bytes);
                }
                catch
                {
                    // Reader side notices the closed socket.
                }
            }
        }
    }
}
