namespace LORVOLIA;

/// <summary>
/// STAND-IN for the hidden log prefixes (<c>LogIcons.TEST</c>, <c>OK</c>, <c>ERR</c>). Their text is not
/// in this repository; each returns its own name as a key.
/// </summary>
public static class LogIcons
{
    public const string TEST = "#TEST ";
    public const string OK = "#OK ";
    public const string ERR = "#ERR ";
}
