namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// STAND-IN for the hidden string table of this part (<c>LookupCache.ce</c>). The real text is not
/// in this repository; this class decodes nothing and returns the key as text, e.g. "#1174713495".
/// </summary>
internal static class LookupCache
{
    public static string ce(int key) => "#" + key.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
