// Stand-in for a radio device (not a real radio): plays an Icom network radio for tests. It speaks
// the UDP protocol that LORVOLIA's own IcomUdpStream / IcomNetworkProtocol use (layout documented at
// the top of LORVOLIA.Core/src/Adapters/Icom/IcomNetworkProtocol.cs), written separately here
// because it plays the other end. It listens on 127.0.0.1 only, on a control port and a CI-V port
// (0 = any free port), accepts one login, hands out a token, answers the stream request, and answers
// CI-V frames from the shared RadioStateStore (frequency of the active VFO, mode, PTT).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandInRadio;

/// <summary>Stand-in Icom network radio: a control and a CI-V UDP stream on loopback.</summary>
public sealed class IcomNetworkRadio : IAsyncDisposable
{
    private const ushort Data = 0, Disconnect = 1, AreYouThere = 3, IAmHere = 4, AreYouReady = 5, IAmReady = 6, Ping = 7;
    private const byte Login = 0x10, Token = 0x11, AuthResult = 0x12, Capabilities = 0x13,
        StreamRequest = 0x14, StreamReply = 0x15, OpenClose = 0x20, CivData = 0x21;
    private const uint ErrBadLogin = 1, ErrBadToken = 2;

    /// <summary>CI-V mode bytes 0x00..0x05 in order.</summary>
    private static readonly string[] Modes = ["LSB", "USB", "AM", "CW", "RTTY", "FM"];

    private readonly RadioStateStore _store;
    private readonly string _username, _password, _name;
    private readonly byte _civAddress;
    private readonly Link _control, _civ;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly List<Task> _loops = new();
    private uint _token;
    private bool _tokenConfirmed, _civOpen;
    private byte _filter = 0x01;

    public IcomNetworkRadio(RadioStateStore store, string username, string password,
        int controlPort = 0, int civPort = 0, byte civAddress = 0x94, string name = "STAND-IN")
    {
        _store = store;
        _username = username;
        _password = password;
        _civAddress = civAddress;
        _name = name;
        _control = new Link(controlPort);
        _civ = new Link(civPort);
    }

    public int ControlPort => _control.Port;

    public int CivPort => _civ.Port;

    /// <summary>The CI-V port the client announced in its stream request (0 before).</summary>
    public int ClientCivPort { get; private set; }

    public void Start()
    {
        _loops.Add(Task.Run(() => ReceiveLoopAsync(_control, HandleControl)));
        _loops.Add(Task.Run(() => ReceiveLoopAsync(_civ, HandleCiv)));
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _control.Udp.Dispose();
        _civ.Udp.Dispose();
        await Task.WhenAll(_loops);
    }

    private async Task ReceiveLoopAsync(Link link, Action<Link, byte[]> onData)
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try
            {
                got = await link.Udp.ReceiveAsync(_cts.Token);
            }
            catch (SocketException)
            {
                continue;
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }

            byte[] p = got.Buffer;
            if (p.Length < 16 || BinaryPrimitives.ReadUInt32LittleEndian(p) != p.Length)
            {
                continue;
            }

            ushort type = U16(p, 4);
            uint sentId = U32(p, 8);
            lock (_gate)
            {
                if (type == AreYouThere)
                {
                    link.Peer = got.RemoteEndPoint;
                    link.PeerId = sentId;
                    link.Send(Header(16, IAmHere, 0, link));
                    continue;
                }

                if (link.Peer == null || !got.RemoteEndPoint.Equals(link.Peer) || sentId != link.PeerId)
                {
                    continue;
                }

                switch (type)
                {
                    case AreYouReady:
                        link.Send(Header(16, IAmReady, 0, link));
                        break;
                    case Ping when p.Length >= 21 && p[16] == 0:
                        byte[] reply = Header(21, Ping, U16(p, 6), link);
                        reply[16] = 1;
                        Array.Copy(p, 17, reply, 17, 4);
                        link.Send(reply);
                        break;
                    case Disconnect:
                        link.Peer = null;
                        if (link == _civ)
                        {
                            _civOpen = false;
                        }

                        break;
                    case Data when p.Length >= 20:
                        onData(link, p);
                        break;
                }
            }
        }
    }

    private void HandleControl(Link link, byte[] p)
    {
        ushort requestId = p.Length >= 22 ? U16(p, 20) : (ushort)0;
        switch (p[16])
        {
            case Login when p.Length >= 70:
                bool ok = Credential(p, 22) == _username && Credential(p, 38) == _password;
                _token = ok ? (uint)Random.Shared.Next(1, int.MaxValue) : 0;
                _tokenConfirmed = false;
                SendAuth(link, requestId, 0, _token, ok ? 0 : ErrBadLogin);
                break;
            case Token when p.Length >= 28:
                byte op = p[22];
                bool valid = _token != 0 && U32(p, 24) == _token;
                if (op == 1)
                {
                    _token = 0;
                    _tokenConfirmed = false;
                    break;
                }

                if (valid && op == 2)
                {
                    _tokenConfirmed = true;
                    SendCapabilities(link);
                }

                SendAuth(link, requestId, op, valid ? _token : 0, valid && _tokenConfirmed ? 0 : ErrBadToken);
                break;
            case StreamRequest when p.Length >= 74:
                bool granted = _tokenConfirmed && U32(p, 24) == _token;
                if (granted)
                {
                    ClientCivPort = U16(p, 34);
                }

                byte[] r = DataPacket(30, StreamReply, link);
                W16(r, 20, requestId);
                W16(r, 22, (ushort)(granted ? CivPort : 0));
                BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(26), granted ? 0 : ErrBadToken);
                link.Send(r);
                break;
        }
    }

    private void HandleCiv(Link link, byte[] p)
    {
        if (p[16] == OpenClose && p.Length >= 21)
        {
            _civOpen = p[20] == 0 && _tokenConfirmed;
            return;
        }

        if (p[16] != CivData || !_civOpen || p.Length < 22 || 22 + U16(p, 20) > p.Length)
        {
            return;
        }

        ReadOnlySpan<byte> civ = p.AsSpan(22, U16(p, 20));
        while (true)
        {
            int start = civ.IndexOf(new byte[] { 0xFE, 0xFE });
            int end = start < 0 ? -1 : civ[start..].IndexOf((byte)0xFD);
            if (end < 0)
            {
                return;
            }

            ReadOnlySpan<byte> frame = civ.Slice(start, end + 1);
            civ = civ[(start + end + 1)..];
            if (frame.Length >= 6 && (frame[2] == _civAddress || frame[2] == 0x00))
            {
                byte[] answer = Answer(frame[4], frame[5..^1]);
                byte[] reply = new byte[answer.Length + 5];
                reply[0] = reply[1] = 0xFE;
                reply[2] = frame[3];
                reply[3] = _civAddress;
                answer.CopyTo(reply, 4);
                reply[^1] = 0xFD;
                byte[] packet = DataPacket(22 + reply.Length, CivData, link);
                W16(packet, 20, (ushort)reply.Length);
                reply.CopyTo(packet, 22);
                link.Send(packet);
            }
        }
    }

    /// <summary>Answers one CI-V command (without the frame bytes) from the state.</summary>
    private byte[] Answer(byte cmd, ReadOnlySpan<byte> data)
    {
        byte[] ack = { 0xFB }, nak = { 0xFA };
        RadioSnapshot s = _store.Snapshot;
        switch (cmd)
        {
            case 0x03 when data.Length == 0:
                return new byte[] { 0x03 }.Concat(ToBcd(s.FrequencyOf(s.ActiveVfo))).ToArray();
            case 0x05 when data.Length == 5:
                long hz = FromBcd(data);
                if (hz < 0)
                {
                    return nak;
                }

                // Any frequency that decodes as BCD is stored, including 0 Hz or one beyond every
                // band. An Icom transceiver refuses a frequency outside its range with NAK.
                _store.Update(x => x.WithFrequency(x.ActiveVfo, hz));
                return ack;
            case 0x04 when data.Length == 0:
                int mode = Array.IndexOf(Modes, s.Mode);
                return mode < 0 ? nak : new byte[] { 0x04, (byte)mode, _filter };
            // Only the six mode codes in Modes are accepted, and any other gets NAK. An Icom
            // transceiver also takes codes from 0x06 up, such as CW-R and RTTY-R.
            case 0x06 when data.Length is 1 or 2 && data[0] < Modes.Length:
                _store.Mode = Modes[data[0]];
                if (data.Length == 2)
                {
                    // The filter byte is stored and echoed by the 0x04 read without any check. An
                    // Icom transceiver takes only filter numbers 1 to 3.
                    _filter = data[1];
                }

                return ack;
            case 0x1C when data.Length == 1 && data[0] == 0x00:
                return new byte[] { 0x1C, 0x00, (byte)(s.Ptt ? 1 : 0) };
            case 0x1C when data.Length == 2 && data[0] == 0x00 && data[1] <= 1:
                _store.Ptt = data[1] == 1;
                return ack;
            // Every other command gets NAK, for example VFO select 0x07 or a frequency read with
            // extra data. An Icom transceiver acts on such commands.
            default:
                return nak;
        }
    }

    private void SendAuth(Link link, ushort requestId, byte op, uint token, uint error)
    {
        byte[] r = DataPacket(32, AuthResult, link);
        W16(r, 20, requestId);
        r[22] = op;
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(24), token);
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(28), error);
        link.Send(r);
    }

    private void SendCapabilities(Link link)
    {
        byte[] r = DataPacket(44, Capabilities, link);
        W16(r, 20, _civAddress);
        new byte[] { 0x02, 0x00, 0x5E, 0x10, 0x00, 0x01 }.CopyTo(r, 22);
        byte[] name = Encoding.UTF8.GetBytes(_name);
        name.AsSpan(0, Math.Min(16, name.Length)).CopyTo(r.AsSpan(28));
        link.Send(r);
    }

    /// <summary>Decodes a 16-byte credential field: byte i XOR (0xA5 + 29 i), zero padded.</summary>
    private static string Credential(byte[] p, int offset)
    {
        byte[] field = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            field[i] = (byte)(p[offset + i] ^ (byte)(0xA5 + 29 * i));
        }

        int end = Array.IndexOf(field, (byte)0);
        return Encoding.UTF8.GetString(field, 0, end < 0 ? 16 : end);
    }

    private static byte[] ToBcd(long hz)
    {
        byte[] b = new byte[5];
        for (int i = 0; i < 5; i++, hz /= 100)
        {
            b[i] = (byte)((hz / 10 % 10) << 4 | hz % 10);
        }

        return b;
    }

    private static long FromBcd(ReadOnlySpan<byte> b)
    {
        long hz = 0;
        for (int i = 4; i >= 0; i--)
        {
            int hi = b[i] >> 4, lo = b[i] & 0x0F;
            if (hi > 9 || lo > 9)
            {
                return -1;
            }

            hz = hz * 100 + hi * 10 + lo;
        }

        return hz;
    }

    private static byte[] Header(int length, ushort type, ushort sequence, Link link)
    {
        byte[] p = new byte[length];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)length);
        W16(p, 4, type);
        W16(p, 6, sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(8), link.Id);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(12), link.PeerId);
        return p;
    }

    private static byte[] DataPacket(int length, byte kind, Link link)
    {
        byte[] p = Header(length, Data, ++link.Sequence, link);
        p[16] = kind;
        W16(p, 18, ++link.InnerSequence);
        return p;
    }

    private static ushort U16(byte[] p, int at) => BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));

    private static uint U32(byte[] p, int at) => BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(at));

    private static void W16(byte[] p, int at, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(at), v);

    /// <summary>One listening UDP port and the client it is talking to.</summary>
    private sealed class Link
    {
        public Link(int port)
        {
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)Udp.Client.LocalEndPoint!).Port;
        }

        public UdpClient Udp { get; }
        public int Port { get; }
        public uint Id { get; } = (uint)Random.Shared.Next(1, int.MaxValue);
        public IPEndPoint? Peer { get; set; }
        public uint PeerId { get; set; }
        public ushort Sequence { get; set; }
        public ushort InnerSequence { get; set; }

        public void Send(byte[] packet)
        {
            if (Peer != null)
            {
                Udp.Send(packet, packet.Length, Peer);
            }
        }
    }
}
