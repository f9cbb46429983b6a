namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// Bounded CAT-canonical-mode ↔ Tci-modulation mapping over ten known
/// canonical modes. Anything outside the table maps to nothing in either
/// direction.
/// </summary>
public static class TciModeMap
{
    private static readonly Dictionary<string, string> CanonicalToTci =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CW"] = "cw",
            ["CW-R"] = "cwr",
            ["USB"] = "usb",
            ["LSB"] = "lsb",
            ["SSB-D"] = "usb-d",
            ["FM"] = "fm",
            ["AM"] = "am",
            ["FSK-D"] = "digu",
            ["FSK-D-R"] = "digl",
            ["PSK-FSK-D"] = "data",
        };

    /// <summary>
    /// The reverse map is built from the forward one, so each TCI value must stay unique; a
    /// duplicate value would make ToDictionary throw at type initialisation.
    /// </summary>
    private static readonly Dictionary<string, string> TciToCanonical =
        CanonicalToTci.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// CAT canonical mode → Tci modulation. Returns <see langword="false"/> when
    /// the canonical mode is outside the known modes.
    /// </summary>
    public static bool TryToTci(string? canonicalMode, out string tciModulation)
    {
        // Input is trimmed and matched ignoring case, so " usb " maps to "usb"; null, empty or
        // blank input returns false with an empty output.
        if (!string.IsNullOrWhiteSpace(canonicalMode) &&
            CanonicalToTci.TryGetValue(canonicalMode.Trim(), out string? mitigated))
        {
            tciModulation = mitigated;
            return true;
        }

        tciModulation = string.Empty;
        return false;
    }

    /// <summary>
    /// Tci modulation → CAT canonical mode. Returns <see langword="false"/> for
    /// modulations without a CAT name.
    /// </summary>
    public static bool TryToCanonical(string? tciModulation, out string canonicalMode)
    {
        // Lookup ignores case, so "DIGU" gives "FSK-D"; the result is always the canonical
        // spelling from the table.
        if (!string.IsNullOrWhiteSpace(tciModulation) &&
            TciToCanonical.TryGetValue(tciModulation.Trim(), out string? canonical))
        {
            canonicalMode = canonical;
            return true;
        }

        canonicalMode = string.Empty;
        return false;
    }

    /// <summary>
    /// Derive the distinct modulation list for the connected client from the
    /// radio-reported supported modes. Modes without a TCI name contribute
    /// nothing here and surface via <see cref="UnmappableModes"/> instead.
    /// </summary>
    public static IReadOnlyList<string> ToModulationsList(IEnumerable<string> supportedModes)
    {
        List<string> tciModulations = [];
        // Dedup is on the TCI value, case-insensitive, so "usb" and "USB" in the input yield a
        // single "usb" while order of first appearance is kept.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string mode in supportedModes ?? Enumerable.Empty<string>())
        {
            if (TryToTci(mode, out string mitigated) && seen.Add(mitigated))
            {
                tciModulations.Add(mitigated);
            }
        }

        return tciModulations;
    }

    /// <summary>
    /// The distinct supported modes with no equivalent TCI modulation — the
    /// modes dropped by <see cref="ToModulationsList"/>.
    /// </summary>
    public static IReadOnlyList<string> UnmappableModes(IEnumerable<string> supportedModes)
    {
        List<string> unmappable = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string mode in supportedModes ?? Enumerable.Empty<string>())
        {
            // Blank entries are skipped outright, so they show in neither the modulation list nor
            // the unmappable list.
            if (string.IsNullOrWhiteSpace(mode))
            {
                continue;
            }

            string trimmed = mode.Trim();
            // Dedup uses the trimmed text ignoring case, so "Foo" and " foo " report once as
            // "Foo".
            if (!CanonicalToTci.ContainsKey(trimmed) && seen.Add(trimmed))
            {
                unmappable.Add(trimmed);
            }
        }

        return unmappable;
    }
}
