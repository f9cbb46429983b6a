/*
 * Builds a zip support bundle in the temp directory. It holds the current configuration with
 * secrets redacted, every file under the application and wire log directories with each line
 * passed through log-line redaction, and a small metadata entry. Create writes and closes the
 * archive, then reopens it read-only to get its length and an uppercase hex SHA-256, and returns
 * these with the path. If any step fails, the partial file is deleted and the original exception
 * is rethrown.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NLog;
using LORVOLIA.Contracts.Security;

namespace LORVOLIA.Core.Services;

internal sealed class SupportBundleBuilder
{
    private readonly LorvoLiaConfigurationManager _configurationManager;
    private readonly Infrastructure.CoreRuntimePaths _runtimePaths;

    public SupportBundleBuilder(
        LorvoLiaConfigurationManager configurationManager,
        Infrastructure.CoreRuntimePaths runtimePaths)
    {
        _configurationManager = configurationManager;
        _runtimePaths = runtimePaths;
    }

    public SupportBundleLease Create()
    {
        // Waits up to two seconds for pending log writes so that recent lines are on disk before
        // the log files are copied.
        LogManager.Flush(TimeSpan.FromSeconds(2));
        var temporaryDirectory = Path.GetTempPath();
        // The GUID in "N" format (32 hex digits, no dashes) keeps names distinct, and CreateNew
        // throws rather than overwrite an existing file.
        var path = Path.Combine(temporaryDirectory, $"lorvolia-support-{Guid.NewGuid():N}.zip");
        try
        {
            using (var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                AddConfiguration(archive);
                AddDirectory(archive, _runtimePaths.LogPath, "logs/application");
                AddDirectory(archive, _runtimePaths.WireLogPath, "logs/wire");
                AddMetadata(archive);
            }

            // Length and hash are read only after the using block has disposed the archive and
            // stream, so both describe the finished zip.
            var file = new FileInfo(path);
            using var readStream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            return new SupportBundleLease(
                path,
                file.Length,
                Convert.ToHexString(SHA256.HashData(readStream)));
        }
#pragma warning disable CA1031 // Remove the partially written bundle and preserve original failure.
        catch
        {
            // Deletes the file for a failure at any step, including hashing, and the bare throw
            // keeps the original stack trace.
            TryDelete(path);
            throw;
        }
#pragma warning restore CA1031
    }

    private void AddConfiguration(ZipArchive archive)
    {
        // Serializing and then reparsing into a JsonNode gives a mutable tree that RedactSecrets
        // changes before it is written out.
        var json = JsonSerializer.Serialize(_configurationManager.Configuration, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        });
        var tree = JsonNode.Parse(json) ?? throw new InvalidOperationException("Configuration is unavailable.");
        SupportBundleRedaction.RedactSecrets(tree);
        WriteEntry(
            archive,
            "configuration/lorvolia.redacted.json",
            tree.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void AddDirectory(ZipArchive archive, string path, string prefix)
    {
        // A missing log directory adds no entries instead of failing the bundle.
        if (!Directory.Exists(path))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            // A file at "sub\a.log" under the log path becomes the entry
            // "logs/application/sub/a.log", because entry names use forward slashes.
            var relative = Path.GetRelativePath(path, file).Replace('\\', '/');
            var entry = archive.CreateEntry($"{prefix}/{relative}", CompressionLevel.Optimal);
            // FileShare.ReadWrite allows opening a log file that the logger still holds open for
            // writing. Copying line by line rewrites line endings with the writer's newline.
            using var reader = new StreamReader(new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite));
            using var writer = new StreamWriter(entry.Open());
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                writer.WriteLine(SupportBundleRedaction.RedactLogLine(line));
            }
        }
    }

    private static void AddMetadata(ZipArchive archive)
    {
        WriteEntry(
            archive,
            "support/metadata.json",
            JsonSerializer.Serialize(new { createdAtUtc = DateTime.UtcNow, redacted = true }, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void WriteEntry(ZipArchive archive, string entryName, string content)
    {
        using var writer = new StreamWriter(archive.CreateEntry(entryName, CompressionLevel.Optimal).Open());
        writer.Write(content);
    }

    /// <summary>
    /// Skips blank paths and missing files, and swallows delete errors so cleanup never replaces
    /// the exception Create is rethrowing.
    /// </summary>
    internal static void TryDelete(string path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
#pragma warning disable CA1031 // Cleanup must not hide the original failure.
            try { File.Delete(path); } catch { }
#pragma warning restore CA1031
        }
    }
}

/// <summary>
/// Holds the temp zip's path, its size in bytes and its uppercase hex SHA-256 digest.
/// </summary>
internal sealed record SupportBundleLease(string Path, long Length, string Sha256);
