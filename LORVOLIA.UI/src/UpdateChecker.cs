#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NLog;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.UpdateCheck;

internal sealed partial class UpdateChecker
{
    public UpdateChecker(LorvoLiaClientConfiguration configuration, string currentVersion)
    {
        _configuration = configuration;
        _currentVersionString = string.IsNullOrWhiteSpace(currentVersion) ? "0.0.0.0" : currentVersion.Trim();
        _ = System.Version.TryParse(NormalizeVersionString(_currentVersionString), out var currentVersionValue);

        _currentVersion = currentVersionValue ?? new System.Version(0, 0, 0, 0);
    }

    private readonly LorvoLiaClientConfiguration _configuration;
    private readonly System.Version _currentVersion;
    private readonly string _currentVersionString;
    private string? _releaseUrl;
    private List<SystemMessage> _systemMessages = new List<SystemMessage>();
    private bool _updateAvailable;

    public async Task CheckAsync()
    {
        string? checkUrl = null;
        try
        {
            // With only SendStatistics enabled, the request is still sent, but nothing from the
            // reply is stored.
            if (_configuration.CheckForUpdates || _configuration.SendStatistics)
            {
                var updateCheckUrl = ViewLog.GetEndpointConfiguration().UpdateCheckUrl;
                if (string.IsNullOrWhiteSpace(updateCheckUrl))
                {
                    _logger.Debug("Version check endpoint is not configured for the active platform.");
                    return;
                }

                checkUrl = BuildCheckUrl(updateCheckUrl);
                _logger.Info("Checking for updates at {url}", checkUrl);
                using (var client = new HttpClient())
                {
                    // A request that takes longer than ten seconds throws, and the catch block
                    // below logs it like any other failure.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // The user agent carries the parsed version, e.g. LORVOLIAClient/1.2.3.4.
                    client.DefaultRequestHeaders.UserAgent.ParseAdd($"LORVOLIAClient/{_currentVersion}");

                    var response = await client.GetStringAsync(checkUrl);
                    var payload = JsonSerializer.Deserialize<VersionCheckResponse>(response);
                    if (payload == null)
                    {
                        _logger.Warn("Version check endpoint returned an empty response.");
                        return;
                    }

                    if (_configuration.CheckForUpdates)
                    {
                        ReleaseUrl = payload.ClientVersion;
                        if (System.Version.TryParse(payload.ClientVersion, out var latestVersion) &&
                            latestVersion > _currentVersion)
                        {
                            UpdateAvailable(true);
                            _logger.Info("Client update available. Current: {currentVersion}, latest: {latestVersion}", payload.ClientVersion, _currentVersion);
                        }
                        else
                        {
                            _logger.Info("Client up to date. Current version: {currentVersion}", _currentVersion);
                        }

                        SystemMessages(GetNewMessages(payload.Messages));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // checkUrl is still null when the failure happens before the URL is built, so "<null>"
            // is logged instead.
            _logger.Warn(ex, "Version check failed for {url}", checkUrl ?? "<null>");
        }
    }

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
}
#pragma warning restore 1591
