using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using StandInRadio;
using LORVOLIA.Tests.Hub;

namespace LORVOLIA.Tests.UI;

/// <summary>
/// The client's CatClient (management) and RadioSessionClient (control) against the service's hub
/// started on loopback as Program.Main starts it, with one group whose radio is the serial stand-in.
/// </summary>
public sealed class ClientTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _root = Directory.CreateTempSubdirectory("lorvolia-ui-").FullName;
    private readonly RadioStateStore _store = new();
    private readonly SerialCatRadio _radio;
    private readonly int _controlPort = ServiceRig.FreePort();
    private GroupManager _groups = null!;
    private ManagementServer _server = null!;
    private LorvoLiaHub _hub = null!;

    public ClientTests() => _radio = new SerialCatRadio(_store);


    public async Task InitializeAsync()
    {
        _radio.Start();
        var configPath = Path.Combine(_root, "LORVOLIA.json");
        await File.WriteAllTextAsync(configPath, JsonSerializer.Serialize(new
        {
            version = "2.0",
            hub = new { managementPort = 0, bindAddress = "127.0.0.1", discoveryEnabled = false },
            checkForUpdates = false,
            groups = new[]
            {
                new
                {
                    id = "main", name = "Main", controlPort = _controlPort, autoStart = false, bridgeProfile = "none",
                    radios = new[]
                    {
                        new
                        {
                            id = "rig1", name = "Stand-in", handbook = "standin-cat",
                            connection = new { type = "serial", serialPort = "/dev/tty", rtsEnable = false, dtrEnable = false },
                        },
                    },
                },
            },
        }));

        var configManager = new LorvoLiaConfigurationManager(NullLogger<LorvoLiaConfigurationManager>.Instance);
        configManager.LoadConfiguration(configPath);
        var handbooks = new HandbookRepository(NullLogger<HandbookRepository>.Instance, new HandbookParser())
        {
            HandbooksPath = Path.Combine(AppContext.BaseDirectory, "handbooks")
        };
        var paths = new CoreRuntimePaths(handbooks.HandbooksPath, _root, _root);
        var factory = new PtyRadioFactory(new RadioHandlerFactory(NullLoggerFactory.Instance, handbooks, paths), _radio.SlavePath);
        _groups = new GroupManager(NullLoggerFactory.Instance, configManager, factory);
        _server = new ManagementServer(NullLogger<ManagementServer>.Instance, NullLoggerFactory.Instance, configManager,
            handbooks, paths, _ => { }, () => _groups);
        _hub = new LorvoLiaHub(NullLogger<LorvoLiaHub>.Instance, configManager, _groups, _server);
        await _hub.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _hub.StopAsync();
        await _groups.DisposeAsync();
        await _radio.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    private static async Task Eventually(Func<Task<bool>> condition, string what)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    private async Task<CatClient> ConnectManagementAsync()
    {
        var cat = new CatClient();
        await cat.ConnectAsync("127.0.0.1", _server.Port);
        return cat;
    }

    /// <summary>Starts the group and waits until the management status shows its radio connected.</summary>
    private static async Task StartGroupWithRadioAsync(CatClient cat)
    {
        await cat.StartGroupAsync("main");
        await Eventually(async () => (await cat.GetStatusAsync()).Groups.Single().Radios
            .Any(r => r.RadioId == "rig1" && r.ConnectionState == RadioConnectionStatus.Connected), "the radio to connect");
    }

    [Fact]
    public async Task CatClient_reads_status_starts_and_stops_a_group_and_lists_ports_and_devices()
    {
        using var cat = await ConnectManagementAsync();
        var pushes = new List<ServiceStatus>();
        cat.ServiceStatusReceived += (_, status) => { lock (pushes) pushes.Add(status); };
        Assert.True(cat.IsConnected());

        var status = await cat.GetStatusAsync();
        Assert.Equal(_server.Port, status.ManagementPort);
        var group = Assert.Single(status.Groups);
        Assert.Equal(("main", _controlPort, false), (group.Id, group.ControlPort, group.IsRunning));

        await StartGroupWithRadioAsync(cat);
        Assert.True((await cat.GetStatusAsync()).Groups.Single().IsRunning);
        // The subscription made at connect brings status pushes that show the running group.
        await Eventually(() => { lock (pushes) return Task.FromResult(pushes.Any(p => p.Groups.Single().IsRunning)); }, "a pushed status");

        Assert.NotNull(await cat.GetAvailablePortsAsync());
        Assert.NotNull(await cat.GetAudioDevicesAsync());
        Assert.Equal("main", Assert.Single((await cat.GetAsync()).Groups).Id);

        await cat.StopGroupAsync("main");
        Assert.False((await cat.GetStatusAsync()).Groups.Single().IsRunning);
        // A failed action comes back as the service's error.
        await Assert.ThrowsAsync<RemoteException>(() => cat.StartGroupAsync("nope"));
        await cat.DisconnectAsync();
        Assert.False(cat.IsConnected());
    }

    [Fact]
    public async Task RadioSessionClient_sets_frequency_keys_ptt_and_hands_over_master()
    {
        using var cat = await ConnectManagementAsync();
        await StartGroupWithRadioAsync(cat);

        using var first = new RadioSessionClient();
        await first.ConnectAsync("127.0.0.1", _controlPort);
        Assert.True(first.IsConnected);
        Assert.True(first.IsMaster);

        var frequency = await first.SetFrequencyAsync("rig1", 14_250_000);
        Assert.True(frequency.Success, frequency.ErrorMessage);
        await Eventually(() => Task.FromResult(_store.FrequencyA == 14_250_000), "the radio's new frequency");

        Assert.True((await first.SetPttAsync("rig1", true)).Success);
        await Eventually(() => Task.FromResult(_store.Ptt), "PTT on");
        Assert.True((await first.SetPttAsync("rig1", false)).Success);
        await Eventually(() => Task.FromResult(!_store.Ptt), "PTT off");

        var unknown = await first.SetFrequencyAsync("nope", 7_000_000);
        Assert.False(unknown.Success);
        Assert.False(string.IsNullOrEmpty(unknown.ErrorMessage));

        // A second client joins as a slave and takes control; the first learns it lost it.
        using var second = new RadioSessionClient();
        await second.ConnectAsync("127.0.0.1", _controlPort);
        Assert.False(second.IsMaster);
        Assert.True((await second.TakeControlAsync()).Success);
        await Eventually(() => Task.FromResult(second.IsMaster && !first.IsMaster), "the master hand-over");

        await second.DisconnectAsync();
        await first.DisconnectAsync();
        Assert.False(first.IsConnected);
    }
}
