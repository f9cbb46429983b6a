/*
 * Clears the audio capture and render device bindings from each radio, in every group, whose
 * connection type normalizes to TCI, and returns how many radios it changed. A radio counts only
 * if at least one of its eight device fields was non-empty; it is left alone otherwise. If an
 * exception occurs during the walk, it is logged as a warning and the count so far is returned,
 * and radios already cleared stay cleared.
 */
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Audio;

public static class TciLegacyAudioDevices {
    public static int Strip(LorvoLiaConfiguration config, ILogger logger) {
        int stripped = 0;
        try {
            foreach (RadioConfiguration r in config.Groups.SelectMany(g => g.Radios)) {
                if (!string.Equals(ConnectionTypes.Normalize(r.Connection?.Type),
                        ConnectionTypes.Tci, StringComparison.Ordinal)) continue;
                bool hadCapture = Has(r.AudioCaptureDeviceId, r.AudioCaptureDeviceName,
                    r.AudioCaptureDeviceHardwareId, r.AudioCaptureDeviceLocation);
                bool hadRender = Has(r.AudioRenderDeviceId, r.AudioRenderDeviceName,
                    r.AudioRenderDeviceHardwareId, r.AudioRenderDeviceLocation);
                if (!hadCapture && !hadRender) continue;
                // The log must come before the clearing below, since it reads the device names and
                // ids that are about to be nulled.
                logger.LogInformation(
                    "Stripping legacy TCI audio device(s) for radio {Id} ({BoundCapture} / {BoundRender})",
                    r.Id, r.AudioCaptureDeviceName ?? r.AudioCaptureDeviceId ?? "unbound",
                    r.AudioRenderDeviceName ?? r.AudioRenderDeviceId ?? "unbound");
                r.AudioCaptureDeviceId = r.AudioCaptureDeviceName = r.AudioCaptureDeviceHardwareId =
                    r.AudioCaptureDeviceLocation = null;
                r.AudioRenderDeviceId = r.AudioRenderDeviceName = r.AudioRenderDeviceHardwareId =
                    r.AudioRenderDeviceLocation = null;
                stripped++;
            }
        } catch (Exception ex) {
            logger.LogWarning(ex, "TCI legacy audio device strip failed");
        }
        return stripped;
    }

    /// <summary>
    /// True when any argument is neither null nor empty.
    /// </summary>
    private static bool Has(params string?[] v) => v.Any(s => !string.IsNullOrEmpty(s));
}
