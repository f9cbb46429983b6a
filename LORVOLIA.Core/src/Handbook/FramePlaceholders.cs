using System.Globalization;
using System.Text.RegularExpressions;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Replaces frame placeholders with runtime values: {TX} with the transceiver
/// index, {ADDR} with the device's CI-V address. Replacement is case-insensitive.
/// </summary>
public static class FramePlaceholders
{
    /// <summary>
    /// Only uppercase names match, while Apply replaces case-insensitively, so a leftover "{addr}"
    /// is not reported.
    /// </summary>
    private static readonly Regex AnyPlaceholder = new(@"{[A-Z]+}", RegexOptions.Compiled);

    public static string Apply(string frame, string? civAddress, int? trxIndex)
    {
        if (string.IsNullOrEmpty(frame))
        {
            return frame;
        }

        var value = frame;
        // A null or empty address leaves {ADDR} in place so TryFindUnresolved can report it.
        if (!string.IsNullOrEmpty(civAddress))
        {
            value = value.Replace("{ADDR}", civAddress, StringComparison.OrdinalIgnoreCase);
        }

        if (trxIndex.HasValue)
        {
            value = value.Replace("{TX}", trxIndex.Value.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        return value;
    }

    /// <summary>True when the frame still contains a {NAME} placeholder (e.g. {ADDR} without a CI-V address).</summary>
    public static bool TryFindUnresolved(string frame, out string placeholder)
    {
        placeholder = string.Empty;
        if (string.IsNullOrEmpty(frame))
        {
            return false;
        }

        // Only the first leftover placeholder is returned.
        var match = AnyPlaceholder.Match(frame);
        if (!match.Success)
        {
            return false;
        }

        placeholder = match.Value;
        return true;
    }
}
