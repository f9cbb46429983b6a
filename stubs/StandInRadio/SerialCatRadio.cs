// Stand-in for a radio device, for tests and tries: not the real device.
using System.Runtime.InteropServices;
using System.Text;

namespace StandInRadio;

/// <summary>
/// Serial CAT front end over a Linux pseudo-terminal, speaking a Kenwood-style ASCII dialect where
/// every command ends with ';': <c>FA</c>/<c>FB</c> (11-digit Hz), <c>MD</c>, <c>TX</c>/<c>RX</c>,
/// <c>FR</c>, <c>ID</c>, <c>PS</c> (power: <c>PS0;</c> off, <c>PS1;</c> on); anything else is answered with
/// <c>?;</c>. Switched off, it answers nothing but <c>PS</c>. Clients open <see cref="SlavePath"/>.
/// </summary>
public sealed class SerialCatRadio : IDisposable, IAsyncDisposable
{
    private static readonly Dictionary<char, string> ModeByDigit = new()
    {
        ['1'] = "LSB", ['2'] = "USB", ['3'] = "CW", ['4'] = "FM", ['5'] = "AM",
        ['6'] = "FSK", ['7'] = "CW-R", ['9'] = "FSK-R",
    };

    private readonly RadioStateStore _store;
    private readonly StringBuilder _pending = new();
    private int _master = -1;
    private int _slaveKeepAlive = -1;
    private Thread? _thread;
    private volatile bool _stop;

    public SerialCatRadio(RadioStateStore store) => _store = store;

    /// <summary>Path of the pseudo-terminal slave, e.g. /dev/pts/5 (valid after <see cref="Start"/>).</summary>
    public string SlavePath { get; private set; } = string.Empty;

    public void Start()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException($"Cannot open a pseudo-terminal (errno {Marshal.GetLastPInvokeError()})");

        var name = new byte[128];
        if (ptsname_r(_master, name, name.Length) != 0)
            throw new IOException("ptsname_r failed");
        SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

        // Holding the slave open keeps master reads from failing with EIO between client sessions.
        _slaveKeepAlive = open(SlavePath, O_RDWR | O_NOCTTY);
        var termios = new byte[256]; // larger than struct termios on any libc
        if (_slaveKeepAlive < 0 || tcgetattr(_slaveKeepAlive, termios) != 0)
            throw new IOException($"Cannot open {SlavePath}");
        // Raw mode stops line editing and echo on the slave. Unlike a real serial link, a
        // pseudo-terminal carries bytes whatever baud rate the client sets, and it has no RTS or
        // DTR lines. Only the TX and RX commands change PTT here.
        cfmakeraw(termios);
        tcsetattr(_slaveKeepAlive, 0 /* TCSANOW */, termios);

        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "SerialCatRadio" };
        _thread.Start();
    }

    private void ReadLoop()
    {
        var buffer = new byte[256];
        var poll = new PollFd { Fd = _master, Events = POLLIN };
        while (!_stop)
        {
            if (Poll(ref poll, 1, 200) <= 0 || (poll.Revents & POLLIN) == 0)
                continue;
            var n = read(_master, buffer, buffer.Length);
            if (n <= 0)
                continue;
            _pending.Append(Encoding.ASCII.GetString(buffer, 0, (int)n));
            int end;
            while ((end = _pending.ToString().IndexOf(';')) >= 0)
            {
                var command = _pending.ToString(0, end).Trim();
                _pending.Remove(0, end + 1);
                var reply = Handle(command);
                if (reply != null)
                {
                    var bytes = Encoding.ASCII.GetBytes(reply);
                    write(_master, bytes, bytes.Length);
                }
            }
        }
    }

    /// <summary>Applies one command (without ';'); returns the reply or null for none.</summary>
    internal string? Handle(string command)
    {
        var s = _store.Snapshot;
        var head = command.Length >= 2 ? command[..2].ToUpperInvariant() : command;
        var arg = command.Length > 2 ? command[2..] : string.Empty;
        if (!s.Power && head != "PS")
            return null;
        switch (head)
        {
            case "FA" or "FB":
                var vfo = head == "FA" ? Vfo.A : Vfo.B;
                if (arg.Length == 0)
                    return $"{head}{s.FrequencyOf(vfo):D11};";
                if (arg.Length > 11 || !arg.All(char.IsAsciiDigit))
                    return "?;";
                _store.Update(x => x.WithFrequency(vfo, long.Parse(arg)));
                return null;
            case "MD":
                if (arg.Length == 0)
                {
                    // A mode this dialect has no digit for (set through another front end) reads as 0.
                    var digit = ModeByDigit.FirstOrDefault(p => p.Value == s.Mode).Key;
                    return $"MD{(digit == '\0' ? '0' : digit)};";
                }
                if (arg.Length != 1 || !ModeByDigit.TryGetValue(arg[0], out var mode))
                    return "?;";
                _store.Update(x => x with { Mode = mode });
                return null;
            case "TX" when arg is "" or "0" or "1":
            case "RX" when arg is "":
                _store.Update(x => x with { Ptt = head == "TX" });
                return null;
            case "FR":
                if (arg.Length == 0)
                    return $"FR{(int)s.ActiveVfo};";
                if (arg is not ("0" or "1"))
                    return "?;";
                _store.Update(x => x with { ActiveVfo = arg == "1" ? Vfo.B : Vfo.A });
                return null;
            case "ID" when arg is "":
                // The identity reply is the same fixed string in every state. A transceiver
                // answers with its own model's number.
                return "ID019;";
            case "PS":
                if (arg.Length == 0)
                    return $"PS{(s.Power ? 1 : 0)};";
                if (arg is not ("0" or "1"))
                    return "?;";
                _store.Update(x => x with { Power = arg == "1" });
                return null;
            default:
                return "?;";
        }
    }

    public void Dispose()
    {
        _stop = true;
        _thread?.Join(1000);
        if (_slaveKeepAlive >= 0) close(_slaveKeepAlive);
        if (_master >= 0) close(_master);
        _master = _slaveKeepAlive = -1;
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private const int O_RDWR = 0x2;
    private const int O_NOCTTY = 0x100;
    private const short POLLIN = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buf, nint len);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
    [DllImport("libc", EntryPoint = "poll")] private static extern int Poll(ref PollFd fds, nuint nfds, int timeout);
}
