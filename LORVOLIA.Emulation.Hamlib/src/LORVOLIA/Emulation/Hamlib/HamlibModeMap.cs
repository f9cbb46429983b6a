/*
 * Translates between Hamlib mode names and a radio's own mode names in both directions, ignoring
 * case. HamlibToRadioModes gives, for each Hamlib name, the radio names to try in order of
 * preference. RadioToHamlibModes is its inverse, built once when the type initializes, plus two
 * extra aliases. ToRadioMode returns the first candidate the radio supports. ToHamlibMode tries an
 * exact lookup, then a normalized one, then RigctlProtocol.ModeNames. SupportedHamlibModes filters
 * the Hamlib list down to what the radio offers.
 */
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>
/// Translates between Hamlib mode names and radio operating modes.
/// </summary>
public static partial class HamlibModeMap
{
    /// <summary>
    /// The order of this array sets the order of the list that SupportedHamlibModes returns.
    /// </summary>
    private static readonly string[] HamlibModes =
    {
        LookupStrings.Get(-2093069777),
        LookupStrings.Get(-2093069787),
        LookupStrings.Get(-2093069861),
        LookupStrings.Get(-2093069872),
        LookupStrings.Get(-2093069882),
        LookupStrings.Get(-2093069827),
        LookupStrings.Get(-2093069839),
        LookupStrings.Get(-2093069850),
        LookupStrings.Get(-2093069921),
        LookupStrings.Get(-2093069936),
        LookupStrings.Get(-2093069947),
    };

    /// <summary>
    /// Candidate arrays are in order of preference, and ToRadioMode stops at the first one the
    /// radio supports.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> HamlibToRadioModes =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [LookupStrings.Get(-2093069777)] = new[] { LookupStrings.Get(-2093069777) },
            [LookupStrings.Get(-2093069787)] = new[] { LookupStrings.Get(-2093069787) },
            [LookupStrings.Get(-2093069861)] = new[] { LookupStrings.Get(-2093069861) },
            [LookupStrings.Get(-2093069872)] = new[] { LookupStrings.Get(-2093069895), LookupStrings.Get(-2093069872) },
            [LookupStrings.Get(-2093069882)] = new[] { LookupStrings.Get(-2093069882), LookupStrings.Get(-2093069908), LookupStrings.Get(-2093069985) },
            [LookupStrings.Get(-2093069827)] = new[] { LookupStrings.Get(-2093069995), LookupStrings.Get(-2093070010), LookupStrings.Get(-2093069959) },
            [LookupStrings.Get(-2093069839)] = new[] { LookupStrings.Get(-2093069839) },
            [LookupStrings.Get(-2093069850)] = new[] { LookupStrings.Get(-2093069850) },
            [LookupStrings.Get(-2093069921)] = new[] { LookupStrings.Get(-2093069971), LookupStrings.Get(-2093070052) },
            [LookupStrings.Get(-2093069936)] = new[] { LookupStrings.Get(-2093070064), LookupStrings.Get(-2093070077) },
            [LookupStrings.Get(-2093069947)] = new[] { LookupStrings.Get(-2093070025), LookupStrings.Get(-2093070039) },
        };

    /// <summary>
    /// This must stay declared after HamlibToRadioModes. Static initializers run in textual order,
    /// so moving it above would make the builder read a null dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RadioToHamlibModes = BuildRadioToHamlibModes();

    private static IReadOnlyDictionary<string, string> BuildRadioToHamlibModes()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hamlibMode, radioModes) in HamlibToRadioModes)
        {
            foreach (var radioMode in radioModes)
            {
                // TryAdd keeps the first mapping seen when a radio name appears under several
                // Hamlib names.
                map.TryAdd(radioMode, hamlibMode);
            }
        }

        // These are added after the loop, so they only apply if the loop has not already mapped
        // those radio names.
        map.TryAdd(LookupStrings.Get(-2093070118), LookupStrings.Get(-2093069839));
        map.TryAdd(LookupStrings.Get(-2093070127), LookupStrings.Get(-2093069850));
        return map;
    }

    public static string? ToRadioMode(string? hamlibMode, IEnumerable<string> supportedModes)
    {
        if (string.IsNullOrWhiteSpace(hamlibMode) || supportedModes == null)
        {
            return null;
        }

        // A Hamlib name missing from the table is tried as-is, trimmed, as the only candidate.
        if (!HamlibToRadioModes.TryGetValue(hamlibMode.Trim(), out var candidates))
        {
            candidates = new[] { hamlibMode.Trim() };
        }

        var available = supportedModes.Where(IsUsableMode).ToList();
        foreach (var mode in candidates)
        {
            // Returns the radio's own spelling from supportedModes, not the candidate string.
            var match = available.FirstOrDefault(m => MatchesMode(m, mode));
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    public static string? ToHamlibMode(string? radioMode)
    {
        if (string.IsNullOrWhiteSpace(radioMode))
        {
            return null;
        }

        var trimmed = radioMode.Trim();
        if (RadioToHamlibModes.TryGetValue(trimmed, out var hamlibMode))
        {
            return hamlibMode;
        }

        // Second attempt on the normalized name. If it is still unmapped, this falls back to the
        // first protocol mode name that MatchesMode accepts, or null.
        var normalized = OperatingModes.Normalize(trimmed);
        if (!RadioToHamlibModes.TryGetValue(normalized, out var normalizedMode))
        {
            return RigctlProtocol.ModeNames.FirstOrDefault(name => MatchesMode(normalized, name));
        }

        return normalizedMode;
    }

    public static IReadOnlyList<string> SupportedHamlibModes(IEnumerable<string>? supportedModes)
    {
        // A null input is treated as empty, so the result is an empty list.
        var modes = (supportedModes ?? Enumerable.Empty<string>()).Where(IsSupportedModeName).ToList();
        return HamlibModes.Where(hamlibMode => IsOffered(hamlibMode, modes)).ToList();
    }
}
