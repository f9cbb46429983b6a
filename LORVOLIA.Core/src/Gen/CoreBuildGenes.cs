using System.Reflection;

namespace LORVOLIA.Core.Gen;

/// <summary>
/// Facts stamped into the build: the version is the assembly's informational version (the build's
/// <c>Version</c> property), without any source-revision suffix.
/// </summary>
public static class CoreBuildGenes
{
    public static string Version { get; } =
        (typeof(CoreBuildGenes).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(CoreBuildGenes).Assembly.GetName().Version?.ToString()
            ?? "0.0.0").Split('+')[0];
}
