using System.Globalization;
using System.Text.RegularExpressions;
using LORVOLIA.Core;
using LORVOLIA.Core.Audio;

namespace LORVOLIA.Audio.Alsa;

/// <summary>
/// Pure parsers for the ALSA device inventory exposed under <c>/proc/asound</c>.
/// Keeping these free of marshalling means they run identically on x64 and ARM64.
/// </summary>
public static partial class AlsaCatalog
{
    public const string CardsPath = "/proc/asound/cards";

    public static IReadOnlyList<AlsaCard> ReadCards(ILinuxFileSystem fileSystem) =>
        ParseCards(fileSystem.TryReadText(CardsPath)).Select(card =>
            card with { StableId = UsbDeviceInfo.NormalizeAlsaSerial(card.Id) ?? card.Id }).ToList();

    /// <summary>
    /// Matches lines like " 0 [Device   ]: USB-Audio - Name"; the lazy driver group stops at the
    /// first " - ", so a name that itself contains " - " stays whole.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<index>\d+)\s+\[(?<id>[^\]]*)\]:\s*(?<driver>.*?)\s+-\s+(?<name>.+?)\s*$")]
    private static partial Regex CardLine();

    public static IReadOnlyList<AlsaCard> ParseCards(string? text)
    {
        var cards = new List<AlsaCard>();
        if (string.IsNullOrEmpty(text))
        {
            return cards;
        }

        // Lines that don't match, such as the indented second line of each card entry, are
        // skipped, so empty or unreadable input yields an empty list.
        foreach (var line in text.Split('\n'))
        {
            var match = CardLine().Match(line);
            if (match.Success)
            {
                cards.Add(new AlsaCard(
                    int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture),
                    match.Groups["id"].Value.Trim(),
                    match.Groups["name"].Value.Trim()));
            }
        }

        return cards;
    }

    [GeneratedRegex(@"^pcm(?<device>[0-9]+)(?<dir>[cp])$")]
    private static partial Regex PcmDirectory();

    public static IReadOnlyList<AlsaPcm> ReadPcms(ILinuxFileSystem fileSystem, AlsaCard card)
    {
        var pcms = new List<AlsaPcm>();
        // Only directories named pcm<N>c or pcm<N>p become endpoints; a missing info file still
        // adds the PCM, with an empty name.
        var cardDirectory = $"/proc/asound/card{card.Index}";

        foreach (var entry in fileSystem.ListDirectoryNames(cardDirectory))
        {
            var match = PcmDirectory().Match(entry);
            if (!match.Success)
            {
                continue; // ignores control files, oss_mixer and the bare `stream0` index
            }

            var device = int.Parse(match.Groups["device"].Value, CultureInfo.InvariantCulture);
            var direction = match.Groups["dir"].Value == "c" ? AudioDeviceDirection.Capture : AudioDeviceDirection.Render;

            var info = fileSystem.TryReadText($"{cardDirectory}/{entry}/info");
            var name = ParseInfoValue(info, "name") ?? string.Empty;
            pcms.Add(new AlsaPcm(card.Index, device, direction, name));
        }

        // Sorting by device then direction keeps enumeration order stable regardless of directory
        // listing order.
        return pcms.OrderBy(pcm => pcm.Device).ThenBy(pcm => pcm.Direction).ToList();
    }

    /// <summary>
    /// Extracts <c>key: value</c> from an ALSA info/stream text file. Nested entries are
    /// two-space indented (<c>  rates: ...</c>) and these keys are unique enough at the top
    /// level; callers that need nested values pass the already-sliced section.
    /// </summary>
    public static string? ParseInfoValue(string? infoText, string key)
    {
        if (string.IsNullOrEmpty(infoText))
        {
            return null;
        }

        foreach (var rawLine in infoText.Split('\n'))
        {
            var separator = rawLine.IndexOf(':');
            // A separator at position 0 has no key, so such lines are skipped along with lines
            // lacking a colon.
            if (separator <= 0)
            {
                continue;
            }

            var candidate = rawLine[..separator].Trim();
            if (candidate == key)
            {
                // Only the first colon splits, so values that themselves contain colons come back
                // intact.
                return rawLine[(separator + 1)..].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the first PCM format/rate set out of an /proc/asound/cardN/streamM file. A PCM
    /// keeps separate capture and playback blocks, so only the requested direction counts.
    ///
    /// We deliberately do NOT default to 48000: a device advertising only 44.1 kHz over ALSA
    /// (or a rate-locked device that refuses 48 kHz) would be mislabelled as supporting 48 kHz
    /// and fail only when actually opened. Returns null when no compatible rate is declared;
    /// the caller then omits DefaultFormat rather than lying.
    /// </summary>
    public static AudioFormat? ParseStreamFormat(string? streamText, AudioDeviceDirection direction)
    {
        if (string.IsNullOrEmpty(streamText))
        {
            return null;
        }

        var directionHeader = direction == AudioDeviceDirection.Capture ? "Capture:" : "Playback:";
        var inTargetBlock = false;
        int? channels = null;
        string? rates = null;

        foreach (var raw in streamText.Split('\n'))
        {
            var trimmed = raw.TrimEnd();
            // Any line starting with a non-space character is a block header; only indented lines
            // belong to the current block.
            if (trimmed.Length > 0 && !char.IsWhiteSpace(trimmed[0]))
            {
                // A new top-level block header (Capture:/Playback:/Status:...).
                if (inTargetBlock && (trimmed == "Capture:" || trimmed == "Playback:"))
                {
                    break;
                }
                inTargetBlock = trimmed == directionHeader;
                continue;
            }

            if (!inTargetBlock)
            {
                continue;
            }

            var line = trimmed.Trim();
            // The first Channels: and Rates: lines win; later alternate settings in the same block
            // are ignored.
            if (!channels.HasValue && line.StartsWith("Channels:", StringComparison.Ordinal)
                && int.TryParse(line[9..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedChannels))
            {
                channels = parsedChannels;
            }
            else if (rates is null && line.StartsWith("Rates:", StringComparison.Ordinal))
            {
                rates = line[6..];
            }
        }

        if (channels is not { } channelCount || channelCount <= 0 || rates is null)
        {
            return null;
        }

        // Every integer in the Rates text counts, so "8000 - 96000 (continuous)" yields 8000 and
        // 96000.
        var rateTokens = RateNumbers().Matches(rates).Select(match => match.Value)
            .Select(static value => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate) ? rate : (int?)null)
            .Where(static rate => rate.HasValue).Select(static rate => rate!.Value).ToList();
        if (rateTokens.Count == 0)
        {
            return null;
        }

        // Prefer 48 kHz, otherwise the device's own highest advertised rate. Never invent one.
        var mayContain48k = rates.Contains("continuous", StringComparison.OrdinalIgnoreCase);
        // Example: discrete "44100, 96000" gives 96000; continuous "8000 - 96000" gives 48000
        // because the range spans it.
        var sampleRate = rateTokens.Contains(48_000)
            || (mayContain48k && rateTokens.Min() <= 48_000 && rateTokens.Max() >= 48_000)
            ? 48_000
            : rateTokens.Max();
        return new AudioFormat(sampleRate, channelCount);
    }

    [GeneratedRegex(@"[0-9]+")]
    private static partial Regex RateNumbers();
}
