using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using StandInRadio;
using Vfo = LORVOLIA.Contracts.Radio.Vfo;

namespace LORVOLIA.Tests.Core;

/// <summary>A RadioHandler made by the factory, on the shipped handbook, against the serial stand-in radio.</summary>
public sealed class RadioHandlerTests : IDisposable
{
    /// <summary>
    /// A single bound for connecting and for every polled wait.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lorvolia-handler-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<IRadioHandler> ConnectAsync(SerialCatRadio radio)
    {
        var handbooks = new HandbookRepository(NullLogger<HandbookRepository>.Instance, new HandbookParser())
        {
            HandbooksPath = Path.Combine(AppContext.BaseDirectory, "handbooks")
        };
        // Both log locations point into the temporary root.
        var factory = new RadioHandlerFactory(NullLoggerFactory.Instance, handbooks,
            new CoreRuntimePaths(handbooks.HandbooksPath, _root, _root));
        var config = new RadioConfiguration
        {
            Id = "r1", Name = "Stand-in", Handbook = "standin-cat",
            // A pty has no modem lines.
            Connection = new ConnectionConfiguration { Type = ConnectionTypes.Serial, SerialPort = "/dev/tty", RtsEnable = false, DtrEnable = false },
        };
        // The factory is called on the alias thread, and Wait bounds the whole connect.
        return await PtyPortAlias.Run(radio.SlavePath, _ => factory.CreateAsync(config, CancellationToken.None)).WaitAsync(Wait);
    }

    private static Task Eventually(Func<bool> condition, string what) => Poll.Until(condition, what, Wait);

    /// <summary>
    /// Returns 0 while VFO A is absent, so Eventually keeps polling instead of throwing.
    /// </summary>
    private static long FrequencyA(IRadioHandler handler) =>
        handler.ReadState(s => s.Vfos.TryGetValue(Vfo.A, out var vfo) ? vfo.Frequency : 0);

    [Fact]
    public async Task Handler_polls_the_radio_into_state_and_drives_frequency_mode_and_ptt()
    {
        var store = new RadioStateStore();
        using var radio = new SerialCatRadio(store);
        radio.Start();
        await using var handler = await ConnectAsync(radio);

        Assert.Equal(RadioConnectionStatus.Connected, handler.CurrentState.ConnectionStatus);
        // No frequency is set by the test here, so this value reaches the handler only through its
        // own polling.
        await Eventually(() => FrequencyA(handler) == 14_074_000, "the polled frequency");

        // A change made at the radio reaches the state through polling.
        store.FrequencyA = 3_573_000;
        await Eventually(() => FrequencyA(handler) == 3_573_000, "the changed frequency");
        // Indexing Vfos directly is sound because the previous wait already proved VFO A is
        // present.
        await Eventually(() => handler.ReadState(s => s.Vfos[Vfo.A].Mode) == "USB", "the polled mode");

        // Success alone says the command went out; the store check confirms the radio changed.
        Assert.True((await handler.SetFrequencyAsync(7_074_000, Vfo.A)).Success);
        await Eventually(() => store.FrequencyA == 7_074_000, "the radio's new frequency");

        Assert.True((await handler.SetModeAsync("CW")).Success);
        await Eventually(() => store.Mode == "CW", "the radio's new mode");

        Assert.True((await handler.SetPttAsync(true)).Success);
        await Eventually(() => store.Ptt, "PTT on");
        Assert.True((await handler.SetPttAsync(false)).Success);
        await Eventually(() => !store.Ptt, "PTT off");
    }

    [Fact]
    public async Task Diagnostics_run_ends_in_a_report()
    {
        var store = new RadioStateStore();
        using var radio = new SerialCatRadio(store);
        radio.Start();
        await using var handler = await ConnectAsync(radio);

        // Diagnostics run many steps, so they get a longer bound than Wait.
        var report = await handler.RunDiagnosticsAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.False(report.Cancelled);
        Assert.NotEmpty(report.Results);
        Assert.Equal(0, report.Failed);
    }

    [Fact]
    public async Task A_pushing_radio_state_is_read_from_what_it_sends_on_connect()
    {
        // A non-default starting frequency makes sure the value seen later came from this radio.
        var store = new RadioStateStore(frequencyA: 10_136_000);
        await using var radio = new TciRadioServer(store);
        await radio.StartAsync();
        var handbooks = new HandbookRepository(NullLogger<HandbookRepository>.Instance, new HandbookParser())
        {
            HandbooksPath = Path.Combine(AppContext.BaseDirectory, "handbooks")
        };
        // The TCI radio is reached over loopback TCP, so no pty alias is needed.
        var factory = new RadioHandlerFactory(NullLoggerFactory.Instance, handbooks, new CoreRuntimePaths(handbooks.HandbooksPath, _root, _root));
        await using var handler = await factory.CreateAsync(new RadioConfiguration
        {
            Id = "t1", Name = "TCI", Handbook = "standin-tci",
            Connection = new ConnectionConfiguration { Type = ConnectionTypes.Tci, Host = "127.0.0.1", Port = radio.Port },
        }, CancellationToken.None).WaitAsync(Wait);

        // The test sends nothing, so the frequency can only come from what the server pushes on
        // connect.
        await Eventually(() => FrequencyA(handler) == 10_136_000, "the frequency of the init burst");
    }
}
