namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// Client-side connection defaults.
/// </summary>
public static class LorvoLiaProtocol
{
    public const string DefaultHost = "127.0.0.1";
}
