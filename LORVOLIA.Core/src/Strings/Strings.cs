namespace LORVOLIA;

/// <summary>
/// STAND-IN for the project's hidden string table (<c>j.us</c>). The real text is
/// not in this repository; this class decodes nothing and returns the key as text, e.g. "#-1576731758".
/// </summary>
public static class Strings
{
    public static string us(int key) => "#" + key.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
