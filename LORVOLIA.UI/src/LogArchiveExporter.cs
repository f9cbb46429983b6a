/*
 * Builds a zip of diagnostic logs on the desktop. Local files are staged in a fresh temp folder,
 * then the client's remote log archive is downloaded and unpacked into it. Files for the requested
 * kind are added, and the folder is zipped. The temp folder is deleted whatever the outcome, and a
 * failed delete is only logged as a warning.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.Logging;

public sealed partial class LogArchiveExporter
{
    private readonly CatClient _client;
    private readonly LorvoLiaClientConfiguration _configuration;
    private readonly ILogger<LogArchiveExporter> _logger;

    public LogArchiveExporter(CatClient client, LorvoLiaClientConfiguration configuration, ILogger<LogArchiveExporter> logger = null)
    {
        _client = client;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<string> ExportAsync(LogKind kind)
    {
        // The GUID suffix gives each export its own temp folder, so two exports never share staged
        // files.
        string tempDir = Path.Combine(
            Path.GetTempPath(),
            string.Concat(ResourceStrings.Get(1061409695), Guid.NewGuid().ToString(ResourceStrings.Get(1061409780))));
        Directory.CreateDirectory(tempDir);

        try
        {
            AddLocalFiles(tempDir);

            // This runs after the first local copy, so a disconnected client still throws. The
            // finally block then discards the staged files.
            if (!_client.IsConnected())
            {
                throw new InvalidOperationException(ResourceStrings.Get(1061409788));
            }

            string remoteArchive = Path.Combine(tempDir, ResourceStrings.Get(1061408819));
            await _client.DownloadLogArchiveAsync(remoteArchive);

            // Passing true overwrites same-named files already staged. The downloaded archive is
            // then deleted so it is not packed inside the final zip.
            ZipFile.ExtractToDirectory(remoteArchive, tempDir, true);
            File.Delete(remoteArchive);

            AddLocalFiles(tempDir, kind);

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string fileName = string.Concat(
                ResourceStrings.Get(1061409695),
                DateTime.Now.ToString(ResourceStrings.Get(1061408788)),
                ResourceStrings.Get(1061408866));
            string target = Path.Combine(desktop, fileName);

            // Passing false puts the folder's entries at the zip root. This call throws if a file
            // with the target name already exists.
            ZipFile.CreateFromDirectory(tempDir, target, CompressionLevel.Optimal, false);

            _logger?.LogInformation(ResourceStrings.Get(1061408885), target);

            return target;
        }
        finally
        {
            try
            {
                Directory.Delete(tempDir, true);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, ResourceStrings.Get(1061408863), tempDir);
            }
        }
    }
}
