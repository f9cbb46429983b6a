namespace LORVOLIA.Core.Radio;

/// <summary>
/// STAND-IN for the hidden localized log messages (<c>LocalizedMessage.BuildKey(LocalizedMessageCatalog.X)</c>).
/// Their text is not in this repository; this class decodes nothing and returns the key as text.
/// </summary>
internal static class LocalizedMessage
{
    public static string BuildKey(string catalogKey) => "#" + catalogKey;
}

/// <summary>
/// Keys of the hidden localized log messages.
/// </summary>
internal static class LocalizedMessageCatalog
{
    public const string RadioSignalVfoMissingFromAvailableVfos = nameof(RadioSignalVfoMissingFromAvailableVfos);
}
