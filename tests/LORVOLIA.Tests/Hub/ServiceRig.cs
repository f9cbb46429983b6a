using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using StandInRadio;

namespace LORVOLIA.Tests.Hub;

/// <summary>
/// The service's classes joined as Program.Main joins them (configuration file, handbooks,
/// RadioHandlerFactory, GroupManager, ManagementServer, LorvoLiaHub), on a temporary folder,
/// loopback and free ports. Serial radios are serial stand-ins reached through <see cref="PtyPortAlias"/>.
/// </summary>
internal sealed class ServiceRig : IAsyncDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private readonly Dictionary<string, SerialCatRadio> _radios;

    private ServiceRig(LorvoLiaConfiguration configuration, Dictionary<string, SerialCatRadio> radios, IAudioDeviceEnumerator? audioDevices,
        GroupBridgeFactory? bridges)
    {
        _radios = radios;
        ConfigPath = Path.Combine(Root, "LORVOLIA.json");
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(configuration));
        Paths = new CoreRuntimePaths(Path.Combine(AppContext.BaseDirectory, "handbooks"), Path.Combine(Root, "logs"), Path.Combine(Root, "logs", "wire"));
        var loggers = NullLoggerFactory.Instance;
        ConfigManager = new LorvoLiaConfigurationManager(NullLogger<LorvoLiaConfigurationManager>.Instance);
        ConfigManager.LoadConfiguration(ConfigPath);
        var handbooks = new HandbookRepository(NullLogger<HandbookRepository>.Instance, new HandbookParser()) { HandbooksPath = Paths.HandbooksPath };
        IRadioHandlerFactory radioFactory = new RadioHandlerFactory(loggers, handbooks, Paths, audioDevices);
        if (radios.Count > 0)
            radioFactory = new PtyRadioFactory(radioFactory, radio => radios[radio.Id].SlavePath);
        Groups = new GroupManager(loggers, ConfigManager, radioFactory, bridges);
        Management = new ManagementServer(NullLogger<ManagementServer>.Instance, loggers, ConfigManager, handbooks, Paths, _ => { }, () => Groups, audioDevices);
        Hub = new LorvoLiaHub(NullLogger<LorvoLiaHub>.Instance, ConfigManager, Groups, Management);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("lorvolia-hub-").FullName;
    public string ConfigPath { get; }
    public CoreRuntimePaths Paths { get; }
    public LorvoLiaConfigurationManager ConfigManager { get; }
    public GroupManager Groups { get; }
    public ManagementServer Management { get; }
    public LorvoLiaHub Hub { get; }

    /// <summary>
    /// Starts the hub on <paramref name="configuration"/> (management port 0) with one serial stand-in per named radio,
    /// <paramref name="audioDevices"/> as the audio backend and <paramref name="bridges"/> as the group bridge factory.
    /// </summary>
    public static async Task<ServiceRig> StartAsync(
        LorvoLiaConfiguration configuration, Dictionary<string, RadioStateStore>? radios = null, IAudioDeviceEnumerator? audioDevices = null,
        GroupBridgeFactory? bridges = null)
    {
        configuration.Hub.ManagementPort = 0;
        configuration.Hub.DiscoveryEnabled = false;
        var standIns = (radios ?? []).ToDictionary(r => r.Key, r => new SerialCatRadio(r.Value));
        foreach (var radio in standIns.Values)
            radio.Start();
        var rig = new ServiceRig(configuration, standIns, audioDevices, bridges);
        await rig.Hub.StartAsync();
        return rig;
    }

    /// <summary>A group on a free control port whose radios are serial stand-ins on the shipped handbook.</summary>
    public static GroupConfiguration Group(string id, params RadioConfiguration[] radios) => new()
    {
        Id = id, Name = id, ControlPort = FreePort(), Radios = [.. radios],
    };

    public static RadioConfiguration SerialRadio(string id, FollowConfiguration? follow = null) => new()
    {
        Id = id, Name = id, Handbook = "standin-cat", Follow = follow,
        // PtyPortAlias shows each radio's pty as /dev/tty; a pty has no modem lines.
        Connection = new ConnectionConfiguration { Type = ConnectionTypes.Serial, SerialPort = "/dev/tty", RtsEnable = false, DtrEnable = false },
    };

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Waits until every radio of the group is connected and has read its VFO A frequency.</summary>
    public Task WaitForRadiosAsync(string groupId) => Eventually(() =>
    {
        var states = Groups.GetGroupRadioStates(groupId);
        return states.Count == ConfigManager.GetGroup(groupId)!.Radios.Count && states.All(s =>
            s.ConnectionStatus == RadioConnectionStatus.Connected && s.Vfos.TryGetValue(LORVOLIA.Contracts.Radio.Vfo.A, out var a) && a.Frequency > 0);
    }, "the radios of " + groupId);

    public static Task Eventually(Func<bool> condition, string what) => Poll.Until(condition, what, Wait);

    public async ValueTask DisposeAsync()
    {
        await Hub.DisposeAsync();
        await Groups.DisposeAsync();
        foreach (var radio in _radios.Values)
            radio.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>A WebSocket client of the management or a control endpoint that speaks JSON frames.</summary>
internal sealed class WsClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();

    public static async Task<WsClient> ConnectAsync(int port, HelloMessage hello)
    {
        var client = new WsClient();
        await client._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).WaitAsync(ServiceRig.Wait);
        await client.SendAsync(hello);
        return client;
    }

    public static HelloMessage Hello(string app = "tests", string version = ProtocolConstants.Version, string? password = null) => new()
    {
        ProtocolVersion = version, AppName = app, AppVersion = "1",
        Auth = password is null ? null : HelloAuthProof.Create(password, DateTime.UtcNow),
    };

    public Task SendAsync(Message message) => _socket.SendAsync(
        JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next text frame as JSON; null once the server closed the socket.</summary>
    public async Task<JsonElement?> ReceiveAsync()
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(ServiceRig.Wait);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return JsonDocument.Parse(Encoding.UTF8.GetString(message.ToArray())).RootElement;
        }
    }

    /// <summary>The next frame that <paramref name="match"/> accepts; frames before it are skipped.</summary>
    public async Task<JsonElement> ReceiveAsync(Func<JsonElement, bool> match)
    {
        while (true)
        {
            var frame = await ReceiveAsync() ?? throw new InvalidOperationException("The server closed the socket");
            if (match(frame))
                return frame;
        }
    }

    public Task<JsonElement> ReceiveTypeAsync(string type) => ReceiveAsync(f => f.GetProperty("type").GetString() == type);

    /// <summary>Sends a request and returns its response.</summary>
    public async Task<JsonElement> RequestAsync(string action, Dictionary<string, object>? parameters = null, string? radioId = null)
    {
        var request = new RequestMessage { Action = action, Params = parameters, RadioId = radioId };
        await SendAsync(request);
        return await ReceiveAsync(f => f.GetProperty("type").GetString() == "response" && f.GetProperty("id").GetString() == request.Id);
    }

    public async ValueTask DisposeAsync()
    {
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).WaitAsync(ServiceRig.Wait);
        _socket.Dispose();
    }
}
