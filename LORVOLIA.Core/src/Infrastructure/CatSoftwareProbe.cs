/*
 * Writes one startup log line per known CAT program found among the running processes, or a single
 * line listing what was checked when none is found. Write takes a snapshot of process names and
 * IDs and hands it, with the Known table, to BuildLines. BuildLines does all the matching and text
 * formatting, and Write logs each resulting line as Information. Because BuildLines receives the
 * process list as a parameter, it can run without touching live processes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace LORVOLIA.Core.Infrastructure;

// Logs which radio/BCML programs are running alongside us.
public static class CatSoftwareProbe
{
    /// <summary>
    /// Each entry's first process name is the one shown in the nothing-found line, so every entry
    /// needs at least one process name.
    /// </summary>
    private static readonly IReadOnlyList<CatSoftwareEntry> knownEntries = new CatSoftwareEntry[]
    {
        new("Elecraft", new[] { "Elecraft" }, "Elecraft remote control (cmd 38400)"),
        new("K-Link", new[] { "K-Link" }, "K-Link remote control (cmd 9600)"),
        new("BCML", new[] { "BCML.NET" }, "BCML remote control (cmd 1200)"),
    };

    public static IReadOnlyList<CatSoftwareEntry> Known => knownEntries;

    public static void Write(ILogger logger)
    {
        try
        {
            foreach (var line in BuildLines(
                Known,
                GetRunningProcesses()))
            {
                // The line is passed as the argument, never as the template,
                // so braces inside it stay literal.
                logger.LogInformation(
                    "CAT software probe: {Line}",
                    line);
            }
        }
        catch (Exception ex)
        {
            // Diagnostics are best-effort only — a probe fault must never
            // touch the service it is trying to describe.
            try
            {
                logger.LogWarning(
                    ex,
                    "CAT software probe unavailable");
            }
            catch
            {
            }
        }
    }

    internal static List<string> BuildLines(
        IReadOnlyList<CatSoftwareEntry> known,
        IEnumerable<(string Name, int Pid)> running)
    {
        var lines = new List<string>();
        var list = running.Select(
            p => (Name: p.Name.Length > 0
                    && char.IsUpper(p.Name[0])
                    ? char.ToLowerInvariant(p.Name[0])
                        + p.Name[1..]
                    : p.Name,
                Pid: p.Pid)).ToList();
        foreach (var entry in known)
        {
            // A configured name may end in ".exe", and that suffix is stripped because process
            // names are reported without an extension, so "BCML.NET.exe" and "BCML.NET" both match
            // a running BCML.NET.
            var names = new HashSet<string>(
                entry.ProcessNames.Select(
                    n => n.EndsWith(
                        ".exe",
                        StringComparison.OrdinalIgnoreCase)
                            ? n[..^4]
                            : n),
                StringComparer.OrdinalIgnoreCase);
            // Several instances of one program give one line with the PIDs in ascending order:
            // BCML.NET running as 812 and 40 yields "BCML is running (PID 40, 812, BCML remote
            // control (cmd 1200))."
            var pids = list.Where(p => names.Contains(p.Name))
                .Select(p => p.Pid)
                .OrderBy(p => p)
                .ToList();
            if (pids.Count > 0)
            {
                lines.Add(
                    $"{entry.Name} is running (PID {string.Join(", ", pids)}, {entry.Hint})"
                        + ".");
            }
        }
        if (lines.Count == 0)
        {
            lines.Add("No known CAT software is running (checked: "
                + string.Join(", ", known.Select(
                    e => e.ProcessNames[0]))
                + ").");
        }
        return lines;
    }

    private static List<(string Name, int Pid)> GetRunningProcesses()
    {
        var result = new List<(string Name, int Pid)>();
        // A process can exit between enumeration and the property read, and the read then throws;
        // such a process is skipped, and every Process object is disposed either way.
        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                result.Add((process.ProcessName, process.Id));
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        return result;
    }
}
