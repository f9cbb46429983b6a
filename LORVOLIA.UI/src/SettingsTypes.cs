using System.Reflection;

/// <summary>A local audio input device: its name, its device id, and whether it is present.</summary>
public readonly record struct AudioInputDevice(string Title, string Hint, bool Available);

/// <summary>
/// The service bind addresses that the settings page writes for its network access options, in the
/// forms the service accepts ("Loopback", "Wildcard" or an IP address).
/// </summary>
public static class LorvoLiaServerDefaults
{
    public const string InactiveNetworkAccessAddress = "Loopback";

    public const string AllNetworkAccessAddress = "Wildcard";

    /// <summary>The service has no private-networks-only binding: it stays on loopback until a private address is entered.</summary>
    public const string PlaceholderNetworkAccessAddress = "127.0.0.1";
}

/// <summary>The licence text and release notes shipped beside the program (EULA.txt, CHANGELOG.rtf); empty when absent.</summary>
public static class ReleaseNotes
{
    public static string GetEulaText() => Read("EULA.txt");

    public static string GetChangelogRtf() => Read("CHANGELOG.rtf");

    private static string Read(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name);
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }
}

/// <summary>The client's own version.</summary>
public static class VersionInfo
{
    public static string GetCurrent() =>
        typeof(VersionInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(VersionInfo).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";
}
