/*
 * Reads recovery settings and other radios' endpoint claims from the live configuration, and
 * writes an adopted endpoint back onto the matching radio's capture or render fields before
 * saving. Every member catches its own exceptions: a failed read yields false or whatever set was
 * built so far, and a failed save is only logged. A single-permit semaphore makes concurrent
 * persist calls take turns, so field writes and saves never interleave.
 */
using Microsoft.Extensions.Logging;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Services;

namespace LORVOLIA.Core.Audio;

/// <summary>Supplies endpoint recovery settings, endpoint claims and persistence from the configuration.</summary>
public sealed class ConfigurationAudioEndpointRecoveryHost : IAudioEndpointRecoveryHost
{
    private readonly LorvoLiaConfigurationManager _configManager;
    private readonly ILogger _logger;
    /// <summary>
    /// One permit, so only one persist call edits radio fields and saves at a time.
    /// </summary>
    private readonly SemaphoreSlim _persistenceLock = new(1, 1);

    public ConfigurationAudioEndpointRecoveryHost(LorvoLiaConfigurationManager configManager, ILogger logger)
    {
        _configManager = configManager;
        _logger = logger;
    }

    public bool RecoveryAcrossUsbPortsEnabled
    {
        get
        {
            // Any read failure yields false, so cross-port recovery stays off instead of throwing
            // to the caller.
            try { return _configManager.Configuration.Hub.AudioRecoveryAcrossUsbPorts; }
            catch (Exception ex) { _logger.LogWarning(ex, "Audio endpoint cross-port recovery remains disabled because its read failed."); return false; }
        }
    }

    public ISet<string> EndpointsClaimedByOtherRadios(string radioId)
    {
        // Case-insensitive, so ids that differ only in letter case count as one claim.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var radio in _configManager.Configuration.Groups.SelectMany(g => g.Radios))
            {
                // The requesting radio is skipped so its own current endpoints are never reported
                // as taken.
                if (string.Equals(radio.Id, radioId, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceId)) claimed.Add(radio.AudioCaptureDeviceId);
                if (!string.IsNullOrWhiteSpace(radio.AudioRenderDeviceId)) claimed.Add(radio.AudioRenderDeviceId);
            }
        }
        catch (Exception ex)
        {
            // Returns whatever was collected before the failure, possibly an empty set.
            _logger.LogWarning(ex, "Could not snapshot radio audio endpoint claims before recovery for {RadioId}; adoption will remain disabled.", radioId);
        }

        return claimed;
    }

    public async Task PersistRecoveredEndpointAsync(
        string groupId,
        string radioId,
        AudioDeviceDirection direction,
        AudioDeviceDescriptor adopted,
        CancellationToken ct)
    {
        try
        {
            // If the wait is cancelled or fails, the method returns here without persisting; the
            // lock was never taken, so the finally block's Release is not reached.
            await _persistenceLock.WaitAsync(ct);
        }
        catch (Exception)
        {
            return;
        }

        try
        {
            var radio = FindRadio(groupId, radioId);
            if (radio is null)
            {
                _logger.LogWarning("Skipping audio endpoint recovery for {Endpoint} because radio {RadioId} is absent.", adopted.FriendlyName, radioId);
                return;
            }

            // Any direction other than Capture writes the render fields.
            if (direction == AudioDeviceDirection.Capture)
            {
                radio.AudioCaptureDeviceId = adopted.Id;
                radio.AudioCaptureDeviceName = adopted.FriendlyName;
                radio.AudioCaptureDeviceHardwareId = adopted.HardwareId;
                radio.AudioCaptureDeviceLocation = adopted.LocationId;
            }
            else
            {
                radio.AudioRenderDeviceId = adopted.Id;
                radio.AudioRenderDeviceName = adopted.FriendlyName;
                radio.AudioRenderDeviceHardwareId = adopted.HardwareId;
                radio.AudioRenderDeviceLocation = adopted.LocationId;
            }

            // One save covers all four fields just assigned for the chosen direction.
            await _configManager.SaveConfigurationAsync(ct);
            _logger.LogInformation("Auto-recovered {Direction} audio endpoint {Endpoint} ({Id}) for radio {RadioId}.",
                direction == AudioDeviceDirection.Capture ? "microphone" : "speaker",
                adopted.FriendlyName,
                adopted.Id,
                radioId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audio endpoint auto-recovery failed to persist {Endpoint} for radio {RadioId}.", adopted.FriendlyName, radioId);
        }
        finally
        {
            try
            {
                // An ObjectDisposedException from Release is ignored so the finally block never
                // throws.
                _persistenceLock.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private RadioConfiguration? FindRadio(string groupId, string radioId)
    {
        var configuration = _configManager.Configuration;
        // A blank groupId searches every group; otherwise only groups whose id matches exactly,
        // case-sensitively.
        var groups = string.IsNullOrWhiteSpace(groupId)
            ? configuration.Groups
            : configuration.Groups.Where(group => group.Id == groupId).ToList();
        // First radio with an exactly equal id wins, or null if none; unlike the claim check, this
        // match is case-sensitive.
        return groups.SelectMany(g => g.Radios).FirstOrDefault(r => r.Id == radioId);
    }
}
