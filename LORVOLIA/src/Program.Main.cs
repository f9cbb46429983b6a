/*
 * Starts the service as a console process. It fixes the configuration and log paths, sets up NLog,
 * stops if another instance runs, then builds the configuration manager, handbooks, audio and
 * serial-port back ends, group manager, management server and hub by hand, and gives the hub to a
 * generic host whose only hosted service is AppHostService. Discovery beacons and a periodic
 * update check then run beside it until SIGINT or SIGTERM cancels one token. Shutdown runs in a
 * fixed order: host, update loop, groups, mutex, NLog.
 */
using System.Runtime.InteropServices;

using LORVOLIA.Audio.Alsa;
using LORVOLIA.Audio.Wasapi;
using LORVOLIA.Contracts.Protocol.Discovery;
using LORVOLIA.Core.Audio;
using LORVOLIA.Core.Discovery;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;
using LORVOLIA.Emulation.Hamlib;
using LORVOLIA.Emulation.Tci;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using NLog.Extensions.Logging;

internal static partial class Program
{
    /// <summary>
    /// Starts the service: <c>LORVOLIA [path/to/LORVOLIA.json]</c> (default: LORVOLIA.json in the working
    /// directory). Logs go to a logs folder beside the configuration; handbooks are read from the
    /// LORVOLIA_HANDBOOKS folder, else the handbooks folder beside the program. Ctrl+C or SIGTERM stops it.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // A relative argument resolves against the working directory, and the logs sit beside that
        // file: working directory /srv with argument conf/a.json gives /srv/conf/a.json, log path
        // /srv/conf/logs and wire log path /srv/conf/logs/wire.
        var configPath = Path.GetFullPath(args.Length > 0 ? args[0] : "LORVOLIA.json");
        var logPath = Path.Combine(Path.GetDirectoryName(configPath)!, "logs");
        // An unset or empty LORVOLIA_HANDBOOKS falls back to the handbooks folder under the
        // program's base directory.
        var paths = new CoreRuntimePaths(
            Environment.GetEnvironmentVariable("LORVOLIA_HANDBOOKS") is { Length: > 0 } handbooksPath
                ? handbooksPath
                : Path.Combine(AppContext.BaseDirectory, "handbooks"),
            logPath,
            Path.Combine(logPath, "wire"));
        // Configured before the instance check and the configuration load so both can log; until
        // ApplyLevel runs, console and file take Info and above, and an unknown LogLevel name
        // keeps that.
        ServiceLogging.Configure(paths);

        // The mutex is created already owned; when the name exists, firstInstance is false and the
        // process exits with code 1. It is released only by the Dispose near the end.
        singleInstanceMutex = new Mutex(true, "LORVOLIA.Service", out var firstInstance);
        if (!firstInstance)
        {
            Console.Error.WriteLine("Another LORVOLIA service is already running.");
            return 1;
        }

        // Everything from Trace up is handed to NLog, so the effective level is set only by the
        // NLog rules that ApplyLevel changes, here and later through the management server.
        using var loggerFactory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Trace).AddNLog());
        var configManager = new LorvoLiaConfigurationManager(loggerFactory.CreateLogger<LorvoLiaConfigurationManager>());
        var configuration = configManager.LoadConfiguration(configPath);
        ServiceLogging.ApplyLevel(configuration.Hub.LogLevel);

        var handbooks = new HandbookRepository(loggerFactory.CreateLogger<HandbookRepository>(),
            new HandbookParser(loggerFactory.CreateLogger<HandbookParser>())) { HandbooksPath = paths.HandbooksPath };
        // Null when neither WASAPI nor a loadable ALSA library is there; it is passed on as null.
        var audioDevices = CreateAudioBackend(loggerFactory);
        ISerialPortContainerResolver? portResolver = OperatingSystem.IsWindows()
            ? new RegistrySerialPortContainerResolver(loggerFactory.CreateLogger<RegistrySerialPortContainerResolver>())
            : new SysfsSerialPortContainerResolver(loggerFactory.CreateLogger<SysfsSerialPortContainerResolver>());
        var versionChecker = new VersionChecker(configuration, LORVOLIA.Core.Gen.CoreBuildGenes.Version);

        var radioFactory = new RadioHandlerFactory(loggerFactory, handbooks, paths, audioDevices,
            new ConfigurationAudioEndpointRecoveryHost(configManager, loggerFactory.CreateLogger<ConfigurationAudioEndpointRecoveryHost>()));
        var groupManager = new GroupManager(loggerFactory, configManager, radioFactory, BridgeFactory(), WriteStatus);
        var managementServer = new ManagementServer(loggerFactory.CreateLogger<ManagementServer>(), loggerFactory, configManager,
            handbooks, paths, ServiceLogging.ApplyLevel, () => groupManager, audioDevices, portResolver, versionChecker.State);
        var hub = new LorvoLiaHub(loggerFactory.CreateLogger<LorvoLiaHub>(), configManager, groupManager, managementServer, WriteStatus);

        using var host = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging => logging.ClearProviders().AddNLog())
            .ConfigureServices(services =>
            {
                // This IHostLifetime replaces the console lifetime the default builder adds, so
                // the host does not stop on Ctrl+C by itself; the signal handlers below decide
                // that.
                services.AddSingleton<IHostLifetime, NoOpHostLifetime>();
                services.AddSingleton(hub);
                services.AddSingleton<Action<string, string, ConsoleColor?, ConsoleColor?>>(WriteStatus);
                services.AddHostedService<AppHostService>();
            })
            .Build();

        using var stopping = new CancellationTokenSource();
        // Setting Cancel keeps the runtime from ending the process, so the shutdown steps after
        // the wait still run.
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopping.Cancel(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopping.Cancel(); });

        // Start is not tied to the stopping token; a signal during start-up ends the wait below at
        // once, since the token is already cancelled.
        await host.StartAsync(CancellationToken.None);
        await using var discovery = configuration.Hub.DiscoveryEnabled ? StartDiscovery(loggerFactory, configManager, groupManager) : null;
        // Not awaited here, so checks run beside the service; awaited only during shutdown.
        var updates = RunUpdateChecksAsync(versionChecker, stopping.Token);

        try
        {
            await Task.Delay(Timeout.Infinite, stopping.Token);
        }
        catch (OperationCanceledException)
        {
        }

        // The host gets at most 30 seconds to stop before the update loop, groups and logging are
        // torn down.
        await host.StopAsync(TimeSpan.FromSeconds(30));
        // The loop ends at its cancelled delay, but a check already running gets no token and
        // finishes first.
        await updates;
        await groupManager.DisposeAsync();
        singleInstanceMutex.Dispose();
        NLog.LogManager.Shutdown();
        return 0;
    }

    /// <summary>The hub's bridge factories; the bridge parts join through this one place.</summary>
    private static GroupBridgeFactory? BridgeFactory()
    {
        // Each factory returns null unless the group's BridgeProfile names its profile.
        BridgeProfileCatalog.DeclareSupportedProfiles(HamlibEmulationProfile.ProfileId, TciEmulationProfile.ProfileId);
        return GroupBridgeFactories.Combine(
            (host, config, address, policy, logger) => IsProfile(config, HamlibEmulationProfile.ProfileId)
                ? HamlibEmulationProfile.Create(host, config, address, policy, logger)
                : null!,
            (host, config, address, policy, logger) => IsProfile(config, TciEmulationProfile.ProfileId)
                ? TciEmulationProfile.Create(host, config, address, policy, logger)
                : null!);

        // Trimmed and compared without case, so surrounding spaces or other letter case still
        // match; a null BridgeProfile matches neither.
        static bool IsProfile(LORVOLIA.Contracts.Configuration.GroupConfiguration config, string profile) =>
            string.Equals(config.BridgeProfile?.Trim(), profile, StringComparison.OrdinalIgnoreCase);
    }

    private static IAudioDeviceEnumerator? CreateAudioBackend(ILoggerFactory loggerFactory)
    {
        if (OperatingSystem.IsWindows())
            return new WasapiDeviceEnumerator(loggerFactory);
        return AlsaLibrary.TryLoad(loggerFactory.CreateLogger("Audio"))
            ? new AlsaDeviceEnumerator(loggerFactory.CreateLogger<AlsaDeviceEnumerator>(), loggerFactory)
            : null;
    }

    private static DiscoveryBeaconSender StartDiscovery(ILoggerFactory loggerFactory, LorvoLiaConfigurationManager configManager, GroupManager groupManager)
    {
        // The lambda builds a fresh snapshot from the current configuration and group status each
        // time it is called, so edits show without restarting discovery.
        var sender = new DiscoveryBeaconSender(loggerFactory.CreateLogger<DiscoveryBeaconSender>(), () =>
        {
            var config = configManager.Configuration;
            var status = groupManager.GetAllGroupStatus();
            // A group counts as running only when the status map has its id and reports IsRunning.
            return new DiscoverySnapshot(true, config.Hub.BindAddress, config.Hub.ManagementPort,
                AuthenticationRules.IsManagementPasswordRequired(config.Hub.ManagementPassword),
                config.Groups.Select(g => new DiscoveryGroupSnapshot(g.Id, g.Name, g.ControlPort,
                    status.TryGetValue(g.Id, out var s) && s.IsRunning,
                    AuthenticationRules.IsGroupPasswordRequired(g.Authentication))).ToList());
        }, Port("LORVOLIA_DISCOVERY_PORT", DiscoveryConstants.Port), Port("LORVOLIA_DISCOVERY_REQUEST_PORT", DiscoveryConstants.RequestPort));
        sender.Start();
        return sender;
    }

    /// <summary>
    /// An unset or non-numeric variable gives the fallback, e.g. LORVOLIA_DISCOVERY_PORT=abc uses
    /// DiscoveryConstants.Port.
    /// </summary>
    private static int Port(string variable, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(variable), out var port) ? port : fallback;

    /// <summary>Checks for updates at start and then every <see cref="RefreshInterval"/>.</summary>
    private static async Task RunUpdateChecksAsync(VersionChecker checker, CancellationToken ct)
    {
        try
        {
            // The first check runs at once, then each pass waits RefreshInterval.
            while (!ct.IsCancellationRequested)
            {
                await checker.CheckAndNotifyAsync();
                await Task.Delay(RefreshInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Serialises WriteStatus, which is handed to the group manager, hub and container, so one
    /// call's colours and text are not mixed with another's.
    /// </summary>
    private static readonly object ConsoleGate = new();

    private static void WriteStatus(string tag, string message, ConsoleColor? foreground, ConsoleColor? background)
    {
        lock (ConsoleGate)
        {
            // Only the tag is coloured, and only on a console that is not redirected with both
            // colours given; otherwise a plain "tag message" line is written.
            if (!Console.IsOutputRedirected && foreground is { } fg && background is { } bg)
            {
                Console.ForegroundColor = fg;
                Console.BackgroundColor = bg;
                Console.Write(tag);
                Console.ResetColor();
                Console.WriteLine(" " + message);
            }
            else
            {
                Console.WriteLine(tag + " " + message);
            }
        }
    }
}
