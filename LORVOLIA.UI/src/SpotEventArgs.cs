/// <summary>
/// Event data carrying a string, a flag, five ints and a long, each stored once by the constructor
/// in a read-only private field.
/// </summary>
public sealed class SpotEventArgs : EventArgs
{
    private readonly string _text;
    private readonly bool _flag;
    private readonly int _value1;
    private readonly int _value2;
    private readonly int _value3;
    private readonly int _value4;
    private readonly int _value5;
    private readonly long _longValue;

    /// <summary>
    /// No argument is checked, so a null text is stored as is.
    /// </summary>
    public SpotEventArgs(string text, bool flag, int value1, int value2, int value3, int value4, int value5, long longValue)
    {
        _text = text;
        _flag = flag;
        _value1 = value1;
        _value2 = value2;
        _value3 = value3;
        _value4 = value4;
        _value5 = value5;
        _longValue = longValue;
    }
}
