/*
 * Implements ILinuxFileSystem against the real host, with a shared Instance. Every member swallows
 * any exception and returns null, false or an empty list, so callers cannot tell a failure from an
 * absent path.
 */
namespace LORVOLIA.Audio.Alsa;

/// <summary>Real Linux host access.</summary>
public sealed class PhysicalLinuxFileSystem : ILinuxFileSystem
{
    public static PhysicalLinuxFileSystem Instance { get; } = new();

    public string? TryReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    public bool FileExists(string path)
    {
        try
        {
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    public IReadOnlyList<string> ListDirectoryNames(string path)
    {
        try
        {
            // Lists subdirectory names only, not files, in no guaranteed order.
            return !Directory.Exists(path)
                ? Array.Empty<string>()
                : Directory.EnumerateDirectories(path).Select(Path.GetFileName).ToList()!;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public string? TryReadLink(string path)
    {
        try
        {
            // Returns the link's immediate target, or null when the path is not a link.
            return new FileInfo(path).LinkTarget;
        }
        catch
        {
            return null;
        }
    }
}
