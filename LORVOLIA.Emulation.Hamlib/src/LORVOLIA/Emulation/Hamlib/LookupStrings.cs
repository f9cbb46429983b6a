namespace LORVOLIA.Emulation.Hamlib;

/// <summary>
/// STAND-IN for the Hamlib bridge's hidden string table (<c>LookupStrings.Get</c> and <c>LookupStrings.eg</c>).
/// The real text is not in this repository; this class decodes nothing and returns the key as text,
/// e.g. "#-2093064431".
/// </summary>
internal static class LookupStrings
{
    public static string Get(int key) => "#" + key.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string eg(int key) => Get(key);
}
