/*
 * Builds a list of text lines describing what the ALSA layer sees on the host: sound servers,
 * supplementary groups, the speexrate plugin, each card with its PCMs, and hidraw devices. Every
 * section runs through RunSection, so an exception in one becomes an "unavailable" line and the
 * later sections still run. The card list is filled inside one section and read after it, and
 * every read goes through the injected ILinuxFileSystem.
 */
using LORVOLIA.Core.Audio;

namespace LORVOLIA.Audio.Alsa;

/// <summary>Human-readable dump of what the interface sees, for support.</summary>
public static class AlsaDiagnostics
{
    public static IReadOnlyList<string> Describe(ILinuxFileSystem fileSystem)
    {
        var lines = new List<string>();

        RunSection(lines, () =>
        {
            var servers = LinuxSystemInfo.DetectSoundServers(fileSystem, LinuxSystemInfo.ReadProcessUid(fileSystem));
            lines.Add($"sound servers: {(servers.Count == 0 ? "none" : string.Join(", ", servers))}");
        });

        RunSection(lines, () =>
        {
            var groups = LinuxSystemInfo.ReadProcessGroupNames(fileSystem);
            lines.Add($"supplementary groups: {(groups.Count == 0 ? "none" : string.Join(", ", groups))}");
        });

        // Starts empty so that if the section below throws before assigning, the per-card loop
        // simply runs zero times.
        IReadOnlyList<AlsaCard> cards = Array.Empty<AlsaCard>();
        RunSection(lines, () =>
        {
            // Written before ReadCards, so the plugin line survives even when reading the cards
            // throws.
            lines.Add($"speexrate plugin: {Present(AlsaRateConverters.IsSpeexRateInstalled(fileSystem))}");
            cards = AlsaCatalog.ReadCards(fileSystem);
            lines.Add($"cards: {cards.Count}");
        });

        foreach (var card in cards)
        {
            // One section per card: a failing card adds its own "unavailable" line, keeps any
            // lines it already added, and the remaining cards are still described.
            RunSection(lines, () => DescribeCard(fileSystem, card, lines));
        }

        RunSection(lines, () => DescribeHidraw(fileSystem, lines));

        return lines;
    }

    private static void DescribeCard(ILinuxFileSystem fileSystem, AlsaCard card, List<string> lines)
    {
        // When the sysfs path cannot be resolved, the line shows "unknown" and the USB lookup is
        // skipped, giving usb=none.
        var cardPath = UnixPath.RealPath(fileSystem, $"/sys/class/sound/card{card.Index}/device");
        var usb = cardPath is null ? null : UsbTopology.FindUsbDevice(fileSystem, cardPath);

        lines.Add($"  card {card.Index} id={card.Id} name={card.Name} path={cardPath ?? "unknown"} usb={Describe(usb)}");

        foreach (var pcm in AlsaCatalog.ReadPcms(fileSystem, card))
        {
            // A null format drops the rates and channels text from the line.
            var format = AlsaCatalog.ParseStreamFormat(
                fileSystem.TryReadText($"/proc/asound/card{card.Index}/stream{pcm.Device}"),
                pcm.Direction);

            // Same letter convention as AlsaEndpointId: 'c' for capture, 'p' for anything else.
            var suffix = pcm.Direction == AudioDeviceDirection.Capture ? 'c' : 'p';
            lines.Add(
                $"    pcm {pcm.Device}{suffix} {pcm.Name} id={AlsaEndpointId.Build(card, pcm, usb)}" +
                (format is { } f ? $" rates={f.SampleRateHz} channels={f.Channels}" : string.Empty));
        }
    }

    private static void DescribeHidraw(ILinuxFileSystem fileSystem, List<string> lines)
    {
        // Sorted ordinally so the output order is stable, for example hidraw10 before hidraw2.
        var devices = fileSystem.ListDirectoryNames("/sys/class/hidraw")
            .OrderBy(static name => name, StringComparer.Ordinal)
            .ToList();

        if (devices.Count == 0)
        {
            lines.Add("hidraw devices: none");
            return;
        }

        foreach (var device in devices)
        {
            var path = UnixPath.RealPath(fileSystem, $"/sys/class/hidraw/{device}/device");
            var usb = path is null ? null : UsbTopology.FindUsbDevice(fileSystem, path);
            lines.Add($"hidraw {device}: {path ?? "unknown"} usb={Describe(usb)}");
        }
    }

    private static string Describe(UsbDeviceInfo? device)
    {
        return device is null
            ? "none"
            : $"{device.VendorId}:{device.ProductId} interface={device.InterfaceNumber ?? "unknown"} " +
              $"location={device.LocationId} path={device.DevicePath}";
    }

    /// <summary>
    /// Catches every exception type, producing lines such as "unavailable: IOException:
    /// &lt;message&gt;".
    /// </summary>
    private static void RunSection(List<string> lines, Action capture)
    {
        try
        {
            capture();
        }
        catch (Exception ex)
        {
            lines.Add($"unavailable: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string Present(bool value)
    {
        return value ? "present" : "absent";
    }
}
