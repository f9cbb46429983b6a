using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;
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
    private readonly RadioStateStore _store = new();
    private ServiceRig _rig = null!;
    private int _controlPort;

    public async Task InitializeAsync()
    {
        var group = ServiceRig.Group("main", ServiceRig.SerialRadio("rig1"));
        // With AutoStart off, the first status read can show IsRunning false before the test
        // starts the group.
        group.AutoStart = false;
        // The helper has already chosen the control port; it is read before the service starts so
        // that control clients can use it.
        _controlPort = group.ControlPort;
        _rig = await ServiceRig.StartAsync(new LorvoLiaConfiguration { Groups = [group] }, new() { ["rig1"] = _store });
    }

    public async Task DisposeAsync() => await _rig.DisposeAsync();

    /// <summary>
    /// This variant takes an async condition, because several polls query the service.
    /// </summary>
    private static Task Eventually(Func<Task<bool>> condition, string what) => Poll.Until(condition, what, Wait);

    private async Task<CatClient> ConnectManagementAsync()
    {
        var cat = new CatClient();
        await cat.ConnectAsync("127.0.0.1", _rig.Management.Port);
        return cat;
    }

    /// <summary>Starts the group and waits until the management status shows its radio connected.</summary>
    private static async Task StartGroupWithRadioAsync(CatClient cat)
    {
        await cat.StartGroupAsync("main");
        // Status is read again on each poll until rig1 in the single group reports Connected.
        await Eventually(async () => (await cat.GetStatusAsync()).Groups.Single().Radios
            .Any(r => r.RadioId == "rig1" && r.ConnectionState == RadioConnectionStatus.Connected), "the radio to connect");
    }

    [Fact]
    public async Task CatClient_reads_status_starts_and_stops_a_group_and_lists_ports_and_devices()
    {
        using var cat = await ConnectManagementAsync();
        var pushes = new List<ServiceStatus>();
        // Pushes may arrive on another thread, so the list is locked both here and where it is
        // read.
        cat.ServiceStatusReceived += (_, status) => { lock (pushes) pushes.Add(status); };
        Assert.True(cat.IsConnected());

        var status = await cat.GetStatusAsync();
        Assert.Equal(_rig.Management.Port, status.ManagementPort);
        var group = Assert.Single(status.Groups);
        // The group must carry the configured id and control port, and must not be running yet.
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
        // The first control client on an idle group becomes master.
        Assert.True(first.IsMaster);

        var frequency = await first.SetFrequencyAsync("rig1", 14_250_000);
        Assert.True(frequency.Success, frequency.ErrorMessage);
        await Eventually(() => Task.FromResult(_store.FrequencyA == 14_250_000), "the radio's new frequency");

        Assert.True((await first.SetPttAsync("rig1", true)).Success);
        await Eventually(() => Task.FromResult(_store.Ptt), "PTT on");
        Assert.True((await first.SetPttAsync("rig1", false)).Success);
        await Eventually(() => Task.FromResult(!_store.Ptt), "PTT off");

        // Unlike CatClient, an unknown radio id here gives a failed result with a message instead
        // of an exception.
        var unknown = await first.SetFrequencyAsync("nope", 7_000_000);
        Assert.False(unknown.Success);
        Assert.False(string.IsNullOrEmpty(unknown.ErrorMessage));

        // A second client joins as a slave and takes control; the first learns it lost it.
        using var second = new RadioSessionClient();
        await second.ConnectAsync("127.0.0.1", _controlPort);
        Assert.False(second.IsMaster);
        Assert.True((await second.TakeControlAsync()).Success);
        // The hand-over is polled because the first client's IsMaster changes asynchronously after
        // the second client takes control.
        await Eventually(() => Task.FromResult(second.IsMaster && !first.IsMaster), "the master hand-over");

        await second.DisconnectAsync();
        await first.DisconnectAsync();
        Assert.False(first.IsConnected);
    }

    [Fact]
    public async Task RadioSessionClient_powers_the_radio_off()
    {
        using var cat = await ConnectManagementAsync();
        await StartGroupWithRadioAsync(cat);
        using var client = new RadioSessionClient();
        await client.ConnectAsync("127.0.0.1", _controlPort);

        var off = await client.PowerOffAsync("rig1");
        Assert.True(off.Success, off.ErrorMessage);
        await Eventually(() => Task.FromResult(!_store.Snapshot.Power), "the radio switched off");
    }

    [Fact]
    public async Task CatClient_powers_a_radio_off_and_on_and_the_status_follows()
    {
        using var cat = await ConnectManagementAsync();
        await StartGroupWithRadioAsync(cat);
        async Task<RadioConnectionStatus> RadioStatusAsync() => (await cat.GetStatusAsync()).Groups.Single().Radios.Single().ConnectionState;

        await cat.PowerOffRadioAsync("main", "rig1");
        // While the radio is off, the service reports it as NoResponse, not as disconnected.
        await Eventually(async () => !_store.Snapshot.Power && await RadioStatusAsync() == RadioConnectionStatus.NoResponse, "the radio off and not answering");

        await cat.PowerOnRadioAsync("main", "rig1");
        // Power is asserted straight away without a poll, so the store must already be on when
        // PowerOnRadioAsync returns.
        Assert.True(_store.Snapshot.Power);
        await Eventually(async () => await RadioStatusAsync() == RadioConnectionStatus.Connected, "the radio answering again");

        // An unknown radio is answered with the service's error.
        var error = await Assert.ThrowsAsync<RemoteException>(() => cat.PowerOnRadioAsync("main", "nope"));
        // The error message quotes the unknown radio id.
        Assert.Contains("'nope'", error.Message);
    }
}
