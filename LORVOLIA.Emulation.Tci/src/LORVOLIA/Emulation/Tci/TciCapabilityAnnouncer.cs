using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// Builds the server's connect-time capability report from the device profile:
/// protocol, device name, receive-only flag, receiver and channel counts,
/// receive frequency range, IF limits and modulation lists.
/// </summary>
public static class TciCapabilityAnnouncer
{
    /// <summary>The self-described protocol this build implements.</summary>
    public const string ProtocolName = "LORVOLIA";

    /// <summary>The TCI version this build implements.</summary>
    public const string ProtocolVersion = "2.0";

    /// <summary>Receivers — always 1.</summary>
    public const int TrxCount = 1;

    /// <summary>IF bandwidth advertised to clients.</summary>
    public const int IfLimitHz = 48000;

    public static TciAnnouncement Build(TciDeviceProfile device)
    {
        // A missing or unknown band list still yields a range, since FrequencyRanges falls back to
        // 1.8-54 MHz.
        var (rxMin, rxMax) = FrequencyRanges(device.FrequencyGroups);

        // Two channels when the device offers a VFO, otherwise one.
        var hasVfo = device.AvailableVfos?.Any(v =>
            string.Equals(v, "VFO", StringComparison.OrdinalIgnoreCase)) == true;
        // The same count is sent on two report lines, so both always agree.
        int vfoCount = hasVfo ? 2 : 1;

        // A blank or whitespace-only name is replaced; otherwise the name is sent trimmed.
        var name = string.IsNullOrWhiteSpace(device.DeviceName)
            ? LookupCache.ce(1174713495)
            : device.DeviceName.Trim();

        // Modes with no TCI mapping are left out of the list and returned separately in the
        // announcement.
        var modes = TciModeMap.ToModulationsList(device.SupportedModes);
        var unmappable = TciModeMap.UnmappableModes(device.SupportedModes);

        // The order of these lines is the order they are sent to the client.
        var lines = new List<string>
        {
            TciCommandCodec.Format(LookupCache.ce(1174713514), new[] { LookupCache.ce(1174713495), LookupCache.ce(1174713531) }),
            TciCommandCodec.Format(LookupCache.ce(1174713521), new[] { name }),
            TciCommandCodec.Format(LookupCache.ce(1174713540), new[] { TciCommandCodec.FormatArgument(device.ReceiveOnly) }),
            TciCommandCodec.Format(LookupCache.ce(1174713553), new[] { TciCommandCodec.FormatArgument((long)TrxCount) }),
            TciCommandCodec.Format(LookupCache.ce(1174713569), new[] { TciCommandCodec.FormatArgument((long)vfoCount) }),
            TciCommandCodec.Format(LookupCache.ce(1174713357), new[] { TciCommandCodec.FormatArgument((long)vfoCount) }),
            TciCommandCodec.Format(LookupCache.ce(1174713368), new[] { TciCommandCodec.FormatArgument(rxMin), TciCommandCodec.FormatArgument(rxMax) }),
            TciCommandCodec.Format(LookupCache.ce(1174713383), new[] { TciCommandCodec.FormatArgument(-(long)IfLimitHz), TciCommandCodec.FormatArgument((long)IfLimitHz) }),
            TciCommandCodec.Format(LookupCache.ce(1174713399), new[] { TciCommandCodec.FormatArgument((IEnumerable<string>)modes) }),
            TciCommandCodec.Format(LookupCache.ce(1174713408), Array.Empty<string>()),
        };
        return new TciAnnouncement(lines, unmappable);
    }

    /// <summary>
    /// Union of all known bands' receive ranges; unknown groups are skipped.
    /// Falls back to 1.8-54 MHz when no known group is present.
    /// </summary>
    private static (long Min, long Max) FrequencyRanges(IEnumerable<string> groups)
    {
        // Sentinels start inverted so the first known band sets both bounds.
        long min = long.MaxValue, max = long.MinValue;
        foreach (var group in groups ?? Enumerable.Empty<string>())
        {
            // Matching is trim- and case-insensitive, so " HF " counts as hf; a null group falls
            // to the unknown arm.
            var (lo, hi) = group?.Trim().ToLowerInvariant() switch
            {
                "hf" => (1_800_000L, 54_000_000L),
                "2m" => (144_000_000L, 148_000_000L),
                "70cm" => (420_000_000L, 450_000_000L),
                "23cm" => (1_240_000_000L, 1_300_000_000L),
                _ => (0L, 0L),
            };
            // (0, 0) marks an unknown group; it is skipped so it cannot pull the minimum down to
            // zero.
            if (lo == 0 && hi == 0) continue;
            if (lo < min) min = lo;
            if (hi > max) max = hi;
        }
        // If nothing matched, max stays below min and the default is used; e.g. hf plus 2m gives
        // 1.8 MHz to 148 MHz, with the gap between them included.
        return max > min ? (min, max) : (1_800_000L, 54_000_000L);
    }
}
