/*
 * Loads, normalises and saves the JSON configuration, keeping the current copy in memory together
 * with the file path it came from. LoadConfiguration never throws: a missing, empty or unreadable
 * file leaves a fresh default configuration in place. After a successful parse,
 * ValidateConfiguration rewrites blank or out-of-range values in place before the object is
 * exposed through Configuration. SaveConfigurationAsync writes back to the last loaded path, first
 * copying the old file to a .bak beside it.
 */
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace LORVOLIA.Core.Services;

public class LorvoLiaConfigurationManager(ILogger<LorvoLiaConfigurationManager> logger)
{
    private readonly ILogger<LorvoLiaConfigurationManager> _logger = logger;
    /// <summary>
    /// Names are written in camel case, but reading matches names case-insensitively, so
    /// hand-edited files with other casing still load.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    private LorvoLiaConfiguration _configuration = new();
    /// <summary>
    /// Used as the save path until LoadConfiguration records another one.
    /// </summary>
    private string _configFilePath = "LORVOLIA.json";

    public LorvoLiaConfiguration Configuration => _configuration;
    public string ConfigurationFilePath => _configFilePath;

    public LorvoLiaConfiguration LoadConfiguration(string filePath)
    {
        // The path is kept even when the file is missing, so a later save creates the file there.
        _configFilePath = filePath;

        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Configuration file not found: {FilePath}. Using default configuration.", filePath);
            _configuration = new LorvoLiaConfiguration();
            return _configuration;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            // A file holding the JSON literal null deserializes to null and falls back to
            // defaults; a parse error lands in the catch below.
            _configuration = JsonSerializer.Deserialize<LorvoLiaConfiguration>(json, _jsonOptions) ?? new LorvoLiaConfiguration();
            ValidateConfiguration(_configuration);
            _logger.LogInformation("Configuration loaded from {FilePath} with {GroupCount} group(s)", filePath, _configuration.Groups.Count);
            return _configuration;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading configuration from {FilePath}. Using default configuration.", filePath);
            _configuration = new LorvoLiaConfiguration();
            return _configuration;
        }
    }

    public void ReloadConfiguration() => LoadConfiguration(_configFilePath);

    /// <summary>
    /// Mutates the loaded object in place. Any exception here is logged and swallowed, so steps
    /// that already ran keep their changes and the later ones are skipped.
    /// </summary>
    private void ValidateConfiguration(LorvoLiaConfiguration config)
    {
        try
        {
            foreach (var group in config.Groups)
            {
                if (group.Authentication is not null)
                {
                    // A blank or whitespace-only password becomes null, and authentication is then
                    // switched off for that group.
                    group.Authentication.Password = string.IsNullOrWhiteSpace(group.Authentication.Password)
                        ? null : group.Authentication.Password;
                    if (group.Authentication.Password is null)
                        group.Authentication.Enabled = false;
                }

                foreach (var radio in group.Radios)
                {
                    // Only values above 180 are clamped, so 300 becomes 180; null and smaller
                    // values, including zero or negatives, pass unchanged.
                    if (radio.TxTimeoutSeconds is { } txTimeout && txTimeout > 180)
                    {
                        _logger.LogWarning("Radio '{RadioId}' in group '{GroupId}' has TxTimeoutSeconds {Value} exceeding the Icom CI-V hardware cap ({Cap}) — clamping to the cap", radio.Id, group.Id, txTimeout, 180);
                        radio.TxTimeoutSeconds = 180;
                    }
                }
            }

            TciLegacyAudioDevices.Strip(config, _logger);

            // Raised to at least 2000 ms: 500 becomes 2000, while 2500 is kept.
            if (config.Hub.OwnershipCooldownMs < 2000)
            {
                _logger.LogWarning("Hub.OwnershipCooldownMs={Cooldown}ms is below the radio hardware timeout window ({Minimum}ms) — clamping to minimum", config.Hub.OwnershipCooldownMs, 2000);
                config.Hub.OwnershipCooldownMs = 2000;
            }

            config.Hub.ManagementPassword = string.IsNullOrWhiteSpace(config.Hub.ManagementPassword)
                ? null : config.Hub.ManagementPassword;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during configuration validation — continuing with default values");
        }
    }

    public async Task SaveConfigurationAsync(LorvoLiaConfiguration configuration, CancellationToken ct = default)
    {
        try
        {
            // A failed backup is only logged; the save still goes ahead and overwrites the
            // original file.
            if (File.Exists(_configFilePath))
            {
                var backup = _configFilePath + ".bak";
                try
                {
                    File.Copy(_configFilePath, backup, overwrite: true);
                    _logger.LogDebug("Configuration backed up to {BackupPath}", backup);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to create configuration backup — continuing with save");
                }
            }

            var json = JsonSerializer.Serialize(configuration, _jsonOptions);
            await File.WriteAllTextAsync(_configFilePath, json, ct);
            // The in-memory copy is swapped only after the write completes, so a failed write
            // leaves Configuration as it was, and the error is logged and rethrown. A saved object
            // is not passed through ValidateConfiguration.
            _configuration = configuration;
            _logger.LogInformation("Configuration saved to {FilePath}", _configFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving configuration to {FilePath}", _configFilePath);
            throw;
        }
    }

    public Task SaveConfigurationAsync(CancellationToken ct = default) => SaveConfigurationAsync(_configuration, ct);

    /// <summary>
    /// Matches ids exactly and case-sensitively; the first of any duplicate ids wins, and null
    /// means no group has that id.
    /// </summary>
    public GroupConfiguration? GetGroup(string groupId) => _configuration.Groups.FirstOrDefault(g => g.Id == groupId);
}
