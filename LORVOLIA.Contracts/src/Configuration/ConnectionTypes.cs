namespace LORVOLIA.Contracts.Configuration;

/// <summary>
///     Stable radio connection type values shared by the server and clients.
/// </summary>
public static class ConnectionTypes
{
    public const string Serial = "serial";
    public const string Tci = "tci";
    public const string Udp = "udp";

    /// <summary>
    ///     Connection type used for Flex-6000/SmartSDR rigs.
    /// </summary>
    public const string Flex = "flex";

    /// <summary>
    ///     Native Icom LAN/WLAN connection.
    /// </summary>
    public const string IcomNetwork = "icom-network";

    public static IReadOnlyCollection<string> All { get; } =
    [
        Serial,
        Tci,
        Udp,
        Flex,
        IcomNetwork,
    ];

    /// <summary>
    /// Lookup keyed by the letters and digits of each value, upper-cased, so "icom-network" is
    /// stored under "ICOMNETWORK".
    /// </summary>
    private static readonly Dictionary<string, string> CanonicalByKey =
        All.ToDictionary(NormalizeKey, value => value, StringComparer.Ordinal);

    /// <summary>
    /// Null maps to an empty key, which matches no canonical value.
    /// </summary>
    private static string NormalizeKey(string? value) =>
        value is null
            ? string.Empty
            : new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    ///     Maps a value to its canonical connection type, ignoring letter case and
    ///     every character that is not a letter or digit.
    /// </summary>
    public static string? Normalize(string? value)
    {
        // Lenient input such as "Icom_Network" or " TCI " resolves to the canonical lower-case
        // constant; unknown values give null.
        return CanonicalByKey.TryGetValue(NormalizeKey(value), out var canonical) ? canonical : null;
    }

    public static bool Matches(string? value, string canonical)
    {
        var normalized = Normalize(value);
        // The canonical argument is compared ordinally, so it must be one of the constants
        // exactly, not a loose spelling.
        return normalized is not null && string.Equals(normalized, canonical, StringComparison.Ordinal);
    }

    public static bool IsSupported(string? value) => Normalize(value) is not null;
}
