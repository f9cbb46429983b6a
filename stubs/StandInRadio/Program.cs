// Stand-in for a radio device, for tests and tries: not the real device.
using System.Runtime.InteropServices;

namespace StandInRadio;

/// <summary>
/// Starts one stand-in radio: <c>StandInRadio flex|tci|icom|serial [--port N]</c> (port 0 = any free port,
/// loopback only; icom takes N as its control port and N + 1 as its CI-V port, user <c>op</c>, password
/// <c>secret</c>). Prints <c>PORT=&lt;n&gt;</c> (flex, tci, icom's control port; icom also
/// <c>CIVPORT=&lt;n&gt;</c>) or <c>PTY=&lt;path&gt;</c> (serial), then one
/// <c>STATE ...</c> line per change (tci: after each unkey also <c>TXAUDIO frames=.. samples=..</c>, the
/// TX audio received so far), and runs until stdin closes, Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var kind = args.FirstOrDefault()?.ToLowerInvariant();
        var portIndex = Array.IndexOf(args, "--port");
        var port = 0;
        if (kind is not ("flex" or "tci" or "icom" or "serial") ||
            (portIndex >= 0 && (portIndex + 1 >= args.Length || !int.TryParse(args[portIndex + 1], out port))))
        {
            Console.Error.WriteLine("usage: StandInRadio flex|tci|icom|serial [--port N]");
            return 2;
        }

        var store = new RadioStateStore();
        store.Changed += (_, e) => Console.WriteLine($"STATE {e.NewState}");
        IAsyncDisposable radio;
        switch (kind)
        {
            case "flex":
                var flex = new FlexRadioServer(store, port);
                flex.Start();
                Console.WriteLine($"PORT={flex.Port}");
                radio = flex;
                break;
            case "tci":
                var tci = new TciRadioServer(store, port);
                await tci.StartAsync();
                Console.WriteLine($"PORT={tci.Port}");
                store.Changed += (_, e) =>
                {
                    if (e.OldState.Ptt && !e.NewState.Ptt)
                        Console.WriteLine($"TXAUDIO frames={tci.TxAudioFrames} samples={tci.TxAudioSamples}");
                };
                radio = tci;
                break;
            case "icom":
                var icom = new IcomNetworkRadio(store, "op", "secret", port, port == 0 ? 0 : port + 1);
                icom.Start();
                Console.WriteLine($"PORT={icom.ControlPort}");
                Console.WriteLine($"CIVPORT={icom.CivPort}");
                radio = icom;
                break;
            default:
                var serial = new SerialCatRadio(store);
                serial.Start();
                Console.WriteLine($"PTY={serial.SlavePath}");
                radio = serial;
                break;
        }
        Console.WriteLine($"STATE {store.Snapshot}");

        var stop = new TaskCompletionSource();
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        // Stdin at /dev/null (e.g. a background job) would end at once, so only a real stdin is watched.
        if (!OperatingSystem.IsLinux() || new FileInfo("/proc/self/fd/0").LinkTarget != "/dev/null")
        {
            _ = Task.Run(async () =>
            {
                while (await Console.In.ReadLineAsync() != null) { }
                stop.TrySetResult();
            });
        }

        await stop.Task;
        await radio.DisposeAsync();
        return 0;
    }
}
