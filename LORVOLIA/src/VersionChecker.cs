/*
 * Fetches a version-check response from the configured update URL and, when update checks are
 * enabled, stores the server version, flags an update if it is newer than the running version and
 * keeps the returned system messages. The call returns early unless update checks or statistics
 * are on and a URL is configured, and every failure in it is logged as a warning rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

using LORVOLIA.Contracts.UpdateCheck;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Contracts.Configuration;

internal sealed partial class VersionChecker
{
    private readonly LorvoLiaConfiguration configuration;
    private readonly Version currentVersion;
    private readonly string serviceVersion;
    private string? requestedUrl;
    private bool statisticsErrorLogged;
    private List<SystemMessage> systemMessages = new List<SystemMessage>();

    public VersionChecker(LorvoLiaConfiguration configuration, string serviceVersion)
    {
        this.configuration = configuration;
        // A blank or whitespace argument falls back to the built-in version string; others are
        // trimmed.
        this.serviceVersion = string.IsNullOrWhiteSpace(serviceVersion)
            ? LORVOLIA.Core.Gen.CoreBuildGenes.Version
            : serviceVersion.Trim();

        Version.TryParse(NormalizeVersion(this.serviceVersion), out var parsedVersion);
        currentVersion = parsedVersion ?? new Version(0, 0, 0, 0);
    }

    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public async Task CheckAndNotifyAsync()
    {
        // Declared outside the try so the catch can report the URL, or "<not-built>" if the
        // failure came earlier.
        string? requestedUrl = null;
        try
        {
            if ((!configuration.CheckForUpdates && !configuration.SendStatistics) == true)
                return;

            var runtimeConfiguration = RuntimeConfigurationLoader.Load();
            var url = runtimeConfiguration.UpdateCheckUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                logger.Debug("Update check is disabled because UpdateCheckUrl is empty.");
                return;
            }

            requestedUrl = BuildRequestUrl(url);

            logger.Info("UpdateCheckUrl: {UpdateCheckUrl}", requestedUrl);

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("LORVOLIA " + currentVersion);

            var content = await client.GetStringAsync(requestedUrl);
            // A JSON literal null yields null here; malformed JSON throws and reaches the catch
            // below.
            var response = JsonSerializer.Deserialize<VersionCheckResponse>(content);
            if (response is null)
            {
                logger.Warn("Update check returned an empty/invalid JSON response.");
                return;
            }

            if (configuration.CheckForUpdates == true)
            {
                ServerVersion = response.ServerVersion;
                if (Version.TryParse(response.ServerVersion, out var serverVersion) && serverVersion > currentVersion)
                {
                    SetUpdateAvailable(true);
                    logger.Info("Newer compatible version available. local={Local} compatible={Compatible}", response.ServerVersion, currentVersion);
                }
                else
                {
                    logger.Info("This version of the LORVOLIA software is up to date. local={Local} compatible={Compatible}", currentVersion);
                }

                systemMessages = FlagSystemMessages(response.Messages);
            }
        }
        catch (Exception exception)
        {
            logger.Warn(exception, "Update check/statistics check failed. Checked URL: {CheckedUrl}", requestedUrl ?? "<not-built>");
        }
    }
}
