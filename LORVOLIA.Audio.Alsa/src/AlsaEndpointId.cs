using LORVOLIA.Core.Audio;

namespace LORVOLIA.Audio.Alsa;

/// <summary>Stable opaque id of an audio device and its direction.</summary>
public static class AlsaEndpointId
{
    /// <summary>
    /// USB devices are identified by hardware id and bus location so the id survives a
    /// replug that only renumbers the card; non-USB devices fall back to the card id.
    /// </summary>
    public static string Build(AlsaCard card, AlsaPcm pcm, UsbDeviceInfo? usb)
    {
        // Example: device 0 capture gives ":dev0c"; the direction letter always ends the id, which
        // TryGetDirection depends on.
        var suffix = $":dev{pcm.Device}{DirectionSuffix(pcm.Direction)}";
        // Non-USB ids use the card id string, not its index, so they stay stable if card numbering
        // changes.
        return usb is null
            ? "alsa:card" + card.Id + suffix
            : $"alsa:usb:{usb.HardwareId}:{usb.LocationId}{suffix}";
    }

    /// <summary>Reads the direction back from an id built by <see cref="Build"/>.</summary>
    public static AudioDeviceDirection? TryGetDirection(string? id)
    {
        if (string.IsNullOrEmpty(id) || !id.StartsWith("alsa:", StringComparison.Ordinal))
        {
            return null;
        }

        // Only the last character is read; an "alsa:" id ending in any other letter gives null.
        return id[^1] switch
        {
            'c' => AudioDeviceDirection.Capture,
            'p' => AudioDeviceDirection.Render,
            _ => null,
        };
    }

    private static char DirectionSuffix(AudioDeviceDirection direction)
    {
        return direction == AudioDeviceDirection.Capture ? 'c' : 'p';
    }
}
