namespace LORVOLIA;

/// <summary>
/// STAND-IN for the hidden string store read as <c>IxterexRuntimes.Kn[key].GetString()</c>. The real
/// text is not in this repository; this class decodes nothing and returns the key as text.
/// </summary>
public static class IxterexRuntimes
{
    public static readonly KeyedText Kn = new();

    public sealed class KeyedText
    {
        public Entry this[int key] => new(key);
    }

    public readonly record struct Entry(int Key)
    {
        public string GetString() => Strings.us(Key);
    }
}
