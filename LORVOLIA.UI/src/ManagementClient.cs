/*
 * Keeps the station callsign and country in step between the client settings file and a local
 * configuration read and written through CatClient. SaveStationInfoAsync stores user input,
 * persists it, then calls BootstrapAsync. On first run, BootstrapAsync seeds the client settings
 * from the fetched configuration. It sends the client values back only when they differ from the
 * fetched ones. The bootstrapping flag set at construction is cleared only when a pass gets past
 * the cached-config check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.Logging;

public sealed partial class ManagementClient
{
    private readonly CatClient viewModel;
    private readonly LorvoLiaClientConfiguration clientCfg;
    private readonly ILogger<ManagementClient>? logger;
    private readonly IReadOnlyList<string> _stationCountries;
    /// <summary>
    /// Held for a whole bootstrap pass, so concurrent calls cannot interleave the fetch, compare
    /// and put.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public ManagementClient(
        CatClient viewModel,
        LorvoLiaClientConfiguration clientCfg,
        ILogger<ManagementClient>? logger = null)
    {
        this.viewModel = viewModel;
        this.clientCfg = clientCfg;
        this.logger = logger;
        _stationCountries = ViewLog.GetInstance().Countries;

        SetBootstrapping(true);
    }

    private static string NormalizeCallsign(string callsign)
        => callsign.Trim().ToUpperInvariant();

    public async Task SaveStationInfoAsync(string callsign, string country)
    {
        // A null or blank country is rejected before any setting changes, so a failed call leaves
        // clientCfg and the file as they were.
        var normalizedCountry = country?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(normalizedCountry))
        {
            throw new ArgumentException("Station callsign is required.", nameof(callsign));
        }

        // Marking the info initialized here makes the following bootstrap push these values rather
        // than overwrite them from the fetched configuration.
        clientCfg.StationCallsign = NormalizeCallsign(callsign);
        clientCfg.StationCountry = normalizedCountry;
        clientCfg.StationInfoInitialized = true;

        JsonConfig.SaveClient(clientCfg);

        await BootstrapAsync(null);
    }


    public async Task BootstrapAsync(LorvoLiaConfiguration? cfg = null)
    {
        // Without a cached configuration nothing is fetched, and the bootstrapping flag stays set.
        if (!viewModel.HasCachedLocalConfig())
            return;

        await _saveLock.WaitAsync();
        try
        {
            cfg ??= await viewModel.GetLocalCfgSafeAsync();

            if (!clientCfg.StationInfoInitialized)
            {
                if (!string.IsNullOrWhiteSpace(cfg.StationCountry))
                    clientCfg.StationCountry = cfg.StationCountry.Trim();

                if (!string.IsNullOrWhiteSpace(cfg.StationCallsign))
                    clientCfg.StationCallsign = NormalizeCallsign(cfg.StationCallsign);

                clientCfg.StationInfoInitialized = true;
                JsonConfig.SaveClient(clientCfg);
            }

            SetBootstrapping(false);

            var callsign = NormalizeCallsign(clientCfg.StationCallsign);
            var country = clientCfg.StationCountry.Trim();

            // The comparison is ordinal and happens after normalization. A stored " ab1cd" differs
            // from "AB1CD", so it is rewritten and put. An exact match skips the put.
            if (string.Equals(cfg.StationCallsign, callsign, StringComparison.Ordinal) &&
                string.Equals(cfg.StationCountry, country, StringComparison.Ordinal))
                return;

            cfg.StationCallsign = callsign;
            cfg.StationCountry = country;

            await viewModel.PutLocalCfgWithClientAsync(cfg);
            logger?.LogInformation("Station info bootstrapped successfully");
        }
        finally
        {
            _saveLock.Release();
        }
    }
}
