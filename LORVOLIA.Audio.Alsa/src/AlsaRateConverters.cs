namespace LORVOLIA.Audio.Alsa;

/// <summary>
/// Sample-rate conversion for ALSA, which has none in the hardware (<c>hw</c>) path: a
/// device that cannot honour a requested rate refuses it rather than resampling.
/// </summary>
public static class AlsaRateConverters
{
    /// <summary>Shared-object name of the SpeexDSP rate-conversion plugin.</summary>
    public const string SpeexPluginFile = "libasound_module_rate_speexrate.so";

    /// <summary>Directories searched for ALSA plugins.</summary>
    public static readonly string[] PluginDirectories =
    {
        "/usr/lib/aarch64-linux-gnu/alsa-lib",
        "/usr/lib/arm-linux-gnueabihf/alsa-lib",
        "/usr/lib/x86_64-linux-gnu/alsa-lib",
        "/usr/lib/i386-linux-gnu/alsa-lib",
        "/usr/lib/alsa-lib",
    };

    public static bool IsSpeexRateInstalled(ILinuxFileSystem fileSystem)
    {
        // True as soon as any listed directory has the plugin; only these fixed paths are
        // searched, not the library's configured path.
        return PluginDirectories.Any(directory => fileSystem.FileExists($"{directory}/{SpeexPluginFile}"));
    }
}
