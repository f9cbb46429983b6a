/*
 * Reads an optional lorvolia.runtime.json from a directory into a RuntimeConfiguration, starting
 * from defaults and overwriting only what the file supplies. The parameterless Load looks in the
 * application's base directory and delegates to the directory overload.
 */
using System;
using System.IO;
using System.Text.Json;
using LORVOLIA.Contracts.RuntimeConfig;
using NLog;

namespace LORVOLIA.Core.Infrastructure;

/// <summary>
/// A missing or unreadable override file never throws; both cases fall back to a default
/// RuntimeConfiguration.
/// </summary>
public static class RuntimeConfigurationLoader
{
    private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();

    public static RuntimeConfiguration Load()
    {
        return Load(AppContext.BaseDirectory);
    }

    public static RuntimeConfiguration Load(string baseDirectory)
    {
        try
        {
            var path = Path.Combine(baseDirectory, "lorvolia.runtime.json");
            if (!File.Exists(path))
            {
                log.Debug(
                    "Runtime override file not present; CAT Core will use defaults. Expected {0}",
                    path);
                return new RuntimeConfiguration();
            }

            // Reading and parsing happen inside the try, so malformed JSON lands in the catch and
            // yields defaults. The using disposes the pooled document.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var configuration = new RuntimeConfiguration();

            var root = document.RootElement;
            // Only UpdateCheckUrl is read; other properties in the file are ignored.
            if (root.TryGetProperty("updateCheckUrl", out var update))
            {
                // A JSON null sets null. A non-string such as {"updateCheckUrl": 5} throws here,
                // and the whole result falls back to defaults.
                configuration.UpdateCheckUrl = update.GetString();
            }

            log.Debug("Loaded runtime override file {0}", path);
            return configuration;
        }
        catch (Exception ex)
        {
            log.Warn(
                ex,
                "Runtime override file failed to load; CAT Core will use defaults. BaseDirectory={0}",
                baseDirectory);
            return new RuntimeConfiguration();
        }
    }
}
