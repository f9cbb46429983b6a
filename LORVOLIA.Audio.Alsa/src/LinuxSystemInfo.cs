/*
 * Reads host facts from text files through ILinuxFileSystem: the OS pretty name from os-release,
 * the process uid and group ids from /proc/self/status, and sound servers from per-user runtime
 * files. ReadStatusIds is the shared status parser, and the uid it yields is what
 * DetectSoundServers expects. An absent file reads as null or empty, so these methods return null
 * or an empty list instead of throwing.
 */
using System.Globalization;

namespace LORVOLIA.Audio.Alsa;

/// <summary>Reads host facts (OS release, runtime uid/groups, sound servers) off a Linux host.</summary>
public static class LinuxSystemInfo
{
    public static string? ReadOsPrettyName(ILinuxFileSystem fileSystem)
    {
        var text = fileSystem.TryReadText("/etc/os-release");
        if (text is null)
        {
            return null;
        }

        foreach (var line in text.Split('\n'))
        {
            if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
            {
                // Skips the 12-character prefix, trims whitespace (including a trailing '\r'),
                // then quotes, so PRETTY_NAME="Example Linux" gives Example Linux.
                return line.Substring(12).Trim().Trim('"');
            }
        }

        return null;
    }

    public static int? ReadProcessUid(ILinuxFileSystem fileSystem)
    {
        // The Uid line lists real, effective, saved and filesystem uids; only the first, the real
        // uid, is taken, or null if none parsed.
        return ReadStatusIds(fileSystem, "Uid:").Select(uid => (int?)uid).FirstOrDefault();
    }

    public static IReadOnlyList<string> ReadProcessGroupNames(ILinuxFileSystem fileSystem)
    {
        var groupIds = ReadStatusIds(fileSystem, "Gid:");
        // Primary gid first, then supplementary ones; repeats are removed after names are
        // resolved.
        groupIds.AddRange(ReadStatusIds(fileSystem, "Groups:"));
        if (groupIds.Count == 0)
        {
            return Array.Empty<string>();
        }

        var groupNames = new Dictionary<int, string>();
        // A missing /etc/group leaves the map empty, so every id is shown as a number.
        foreach (var line in (fileSystem.TryReadText("/etc/group") ?? string.Empty).Split('\n'))
        {
            var parts = line.Split(':');
            if (parts.Length >= 3 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var gid))
            {
                // TryAdd keeps the first entry when a gid appears twice.
                groupNames.TryAdd(gid, parts[0]);
            }
        }

        // "Gid: 1000 1000 1000 1000" plus "Groups: 29 1000" yields two entries: the name for 1000,
        // then the name for 29.
        return groupIds.Select(gid => groupNames.TryGetValue(gid, out var name) ? name : gid.ToString(CultureInfo.InvariantCulture))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Detects running sound servers by checking for their per-user files through the
    /// injected file system.
    /// </summary>
    public static IReadOnlyList<string> DetectSoundServers(ILinuxFileSystem fileSystem, int? uid)
    {
        var servers = new List<string>();
        // Without a uid the per-user paths cannot be formed, so no checks are made.
        if (uid is not { } value)
        {
            return servers;
        }

        if (fileSystem.FileExists($"/var/run/user/{value}/pulse/pid"))
        {
            servers.Add("PulseAudio");
        }

        if (fileSystem.FileExists($"/var/run/user/{value}/pipewire-0.lock"))
        {
            servers.Add("PipeWire");
        }

        return servers;
    }

    private static List<int> ReadStatusIds(ILinuxFileSystem fileSystem, string fieldName)
    {
        var ids = new List<int>();
        var status = fileSystem.TryReadText("/proc/self/status") ?? string.Empty;

        foreach (var line in status.Split('\n'))
        {
            if (!line.StartsWith(fieldName, StringComparison.Ordinal))
            {
                continue;
            }

            // Cuts off the field prefix and splits on spaces and tabs; tokens that are not
            // integers are skipped.
            foreach (var raw in line[fieldName.Length..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                {
                    ids.Add(id);
                }
            }

            // Only the first line with the field is used.
            break;
        }

        return ids;
    }
}
