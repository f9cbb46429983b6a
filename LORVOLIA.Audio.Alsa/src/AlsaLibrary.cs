using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Audio.Alsa;

/// <summary>
/// Loads <c>libasound.so.2</c> by explicit name and resolves this assembly's
/// <c>[DllImport("asound")]</c> calls against it. The outcome is logged and cached.
/// The handle is deliberately never released.
/// </summary>
public static class AlsaLibrary
{
    public const string SoName = "libasound.so.2";

    /// <summary>
    /// Only this name is redirected by the resolver; any other import name falls back to default
    /// probing.
    /// </summary>
    public const string ImportName = "asound";

    private static readonly object s_lock = new object();
    private static bool? s_isLoaded;
    private static nint s_handle;

    public static bool IsLoaded
    {
        get
        {
            lock (s_lock)
            {
                return s_isLoaded == true;
            }
        }
    }

    /// <summary>
    /// Returns false off Linux without logging, so non-Linux hosts stay quiet.
    /// </summary>
    public static bool TryLoad(ILogger logger)
    {
        lock (s_lock)
        {
            // The first outcome, success or failure, is final: later calls never retry, even with
            // a different logger.
            if (s_isLoaded is { } cached)
            {
                return cached;
            }

            try
            {
                if (!OperatingSystem.IsLinux())
                {
                    s_isLoaded = false;
                    return false;
                }

                // On failure the handle stays zero, so the resolver is never installed and nothing
                // resolves to a null handle.
                if (!NativeLibrary.TryLoad(SoName, out s_handle))
                {
                    logger.LogWarning("ALSA library {Library} is not loadable; the audio interface is disabled", SoName);
                    s_isLoaded = false;
                    return false;
                }

                try
                {
                    // Resolve only this library's own call-throughs; unrelated assemblies keep
                    // their default resolution.
                    NativeLibrary.SetDllImportResolver(
                        typeof(AlsaLibrary).Assembly,
                        Resolve);
                }
                catch (InvalidOperationException)
                {
                    // A resolver was already installed for this assembly — keep it.
                }

                logger.LogInformation("ALSA library {Library} is available", SoName);
                s_isLoaded = true;
                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "ALSA library {Library} could not be loaded; the audio interface is disabled", SoName);
                s_isLoaded = false;
                return false;
            }
        }
    }

    private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero lets the runtime continue with its usual search for other library names.
        return libraryName == ImportName ? s_handle : nint.Zero;
    }
}
