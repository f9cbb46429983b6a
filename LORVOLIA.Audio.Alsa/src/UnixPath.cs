namespace LORVOLIA.Audio.Alsa;

/// <summary>Pure lexical POSIX path logic.</summary>
public static partial class UnixPath
{
    /// <summary>Maximum number of symbolic links followed before giving up — same limit the Linux kernel uses.</summary>
    public const int MaxLinksFollowed = 40;

    public const string RootDirectory = "/";
    public const string Current = ".";
    public const string ParentDirectory = "..";

    /// <summary>Collapses slashes, '.' and '..' into the canonical absolute form (no trailing slash).</summary>
    public static string Normalize(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Leading and trailing slashes become empty entries and are dropped, so "//a/./b/"
            // normalizes to "/a/b".
            if (part == Current)
                continue;

            if (part == ParentDirectory)
            {
                // A ".." at the root is discarded, matching POSIX where "/.." is "/".
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
            }
            else
            {
                parts.Add(part);
            }
        }

        return RootDirectory + string.Join('/', parts);
    }

    /// <summary>The parent directory of an absolute path ("/" is its own parent).</summary>
    public static string Parent(string path)
    {
        var normalized = Normalize(path);
        var separator = normalized.LastIndexOf('/');
        // A separator at index 0 means the parent is the root, for example "/sys" gives "/".
        return separator <= 0 ? RootDirectory : normalized[..separator];
    }

    /// <summary>The final component of a path.</summary>
    public static string FileName(string path)
    {
        var trimmed = path.TrimEnd('/');
        var separator = trimmed.LastIndexOf('/');
        // Trailing slashes are trimmed first, so "/dev/ttyACM0/" still yields "ttyACM0".
        return separator < 0 ? trimmed : trimmed[(separator + 1)..];
    }

    /// <summary>Resolves <paramref name="path"/> to its canonical, absolute path, following symbolic
    /// links. Returns null when too many links are followed.</summary>
    public static string? RealPath(ILinuxFileSystem fileSystem, string path)
    {
        var pending = new LinkedList<string>(path.Split('/', StringSplitOptions.RemoveEmptyEntries));
        var resolved = RootDirectory;
        var linksFollowed = 0;

        while (pending.Count > 0)
        {
            var component = pending.First!.Value;
            pending.RemoveFirst();

            if (component == Current)
                continue;

            if (component == ParentDirectory)
            {
                // ".." is applied to the already resolved path, after earlier links have been
                // followed, not lexically to the input.
                resolved = Parent(resolved);
                continue;
            }

            // Avoids a double slash when appending to the root.
            var candidate = resolved == RootDirectory ? RootDirectory + component : resolved + RootDirectory + component;
            var target = fileSystem.TryReadLink(candidate);
            if (target == null)
            {
                resolved = candidate;
                continue;
            }

            // Caps link loops; the 41st link followed aborts resolution with null.
            if (++linksFollowed > MaxLinksFollowed)
            {
                return null;
            }

            // An absolute target restarts resolution from the root directory.
            if (target.StartsWith('/'))
            {
                resolved = RootDirectory;
            }

            // Pushed in reverse so the target's components are processed in their original order
            // before the remaining input; a relative target resolves against the link's directory.
            foreach (var component2 in Enumerable.Reverse(target.Split('/', StringSplitOptions.RemoveEmptyEntries)))
            {
                pending.AddFirst(component2);
            }
        }

        return resolved;
    }
}
