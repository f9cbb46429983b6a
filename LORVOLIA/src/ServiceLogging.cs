using LORVOLIA.Core.Infrastructure;

using NLog;
using NLog.Config;
using NLog.Targets;

/// <summary>
/// NLog set-up of the service: the console, a daily file under the log path and the "wire" logger's
/// per-radio files under the wire log path. The level is the hub's LogLevel setting.
/// </summary>
internal static class ServiceLogging
{
    private static readonly List<LoggingRule> LevelRules = [];

    public static void Configure(CoreRuntimePaths paths)
    {
        var config = new LoggingConfiguration();
        var console = new ConsoleTarget("console") { Layout = "${time} ${level:uppercase=true:padding=-5} ${logger:shortName=true} ${message} ${exception:format=tostring}" };
        var file = new FileTarget("file")
        {
            FileName = Path.Combine(paths.LogPath, "lorvolia-${shortdate}.log"),
            Layout = "${longdate} ${level:uppercase=true:padding=-5} ${logger} ${message} ${exception:format=tostring}",
        };
        var wire = new FileTarget("wire")
        {
            FileName = Path.Combine(paths.WireLogPath, "${event-properties:item=radio}.log"),
            Layout = "${longdate} ${event-properties:item=direction} ${event-properties:item=kind} ${event-properties:item=tag} ${message}",
        };
        config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, wire, "wire", final: true);
        foreach (Target target in new Target[] { console, file })
        {
            var rule = new LoggingRule("*", NLog.LogLevel.Info, NLog.LogLevel.Fatal, target);
            config.LoggingRules.Add(rule);
            LevelRules.Add(rule);
        }
        LogManager.Configuration = config;
    }

    /// <summary>Sets the lowest level written, e.g. "debug"; an unknown name leaves it as it is.</summary>
    public static void ApplyLevel(string level)
    {
        NLog.LogLevel parsed;
        try
        {
            parsed = NLog.LogLevel.FromString(level);
        }
        catch (ArgumentException)
        {
            return;
        }
        foreach (var rule in LevelRules)
            rule.SetLoggingLevels(parsed, NLog.LogLevel.Fatal);
        LogManager.ReconfigExistingLoggers();
    }
}
