/// <summary>
/// STAND-IN for the client's hidden string table (<c>ResourceStrings.Get</c> and <c>ResourceStrings.dtm</c>).
/// The real text is not in this repository; this class decodes nothing and returns the key as text,
/// e.g. "#1061418619".
/// </summary>
public static class ResourceStrings
{
    public static string Get(int key) => "#" + key.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string dtm(int key) => Get(key);
}
