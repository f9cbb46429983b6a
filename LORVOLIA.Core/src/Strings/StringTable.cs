namespace LORVOLIA;

/// <summary>
/// STAND-IN for the hidden string table read through <c>StringTable.Get</c>. The real text is not in
/// this repository; this class decodes nothing and returns the key as text.
/// </summary>
public static class StringTable
{
    public static string Get(int key) => Strings.us(key);
}
