using System;
using System.Collections.Generic;
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.Logging;
using System.IO.Ports;
using System.Linq;

namespace LORVOLIA.Core.Infrastructure;

// Startup visibility for serial ports.
public static class SerialPortReport
{
    public static void Write(ILogger logger, LorvoLiaConfiguration configuration)
    {
        try
        {
            // Only serial radios (connection type matched as ConnectionTypes does) are checked
            // against the present ports.
            var serialRadios = configuration.Groups
                .SelectMany(g => g.Radios)
                .Where(r => ConnectionTypes.Matches(r.Connection.Type, ConnectionTypes.Serial))
                .Select(r => (Name: r.Name, PortSpec: r.Connection.SerialPort))
                .ToList();

            foreach (var line in BuildLines(
                SerialPort.GetPortNames(),
                serialRadios))
            {
                if (line.IsWarning)
                {
                    // The line is passed as the argument, never as the
                    // template, so braces inside it stay literal.
                    logger.LogWarning(
                        "Serial ports: {Line}",
                        line.Text);
                }
                else
                {
                    logger.LogInformation(
                        "Serial ports: {Line}",
                        line.Text);
                }
            }
        }
        catch (Exception ex)
        {
            // Diagnostics are best-effort only — a logging fault must never
            // touch the service it describes.
            try
            {
                logger.LogWarning(
                    ex,
                    "Serial port inspection unavailable");
            }
            catch
            {
            }
        }
    }

    internal static List<(bool IsWarning, string Text)> BuildLines(
        IEnumerable<string> present,
        IEnumerable<(string Name, string PortSpec)> configured)
    {
        // Ports are sorted case-insensitively so the report order is stable across runs.
        var presentList = present.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        // The summary line is always first and never a warning, even when no ports exist.
        var lines = new List<(bool IsWarning, string Text)>
        {
            (false, presentList.Count == 0
                ? "No serial ports found."
                : "Serial ports present: "
                    + string.Join(", ", presentList)
                    + ".")
        };

        foreach (var radio in configured)
        {
            // Matching is case-insensitive, so "com3" counts as present when "COM3" is listed. A
            // blank port spec never matches and so always warns.
            if (!presentList.Contains(radio.PortSpec, StringComparer.OrdinalIgnoreCase))
            {
                lines.Add((true,
                    $"Radio '{radio.Name}' is configured for {radio.PortSpec}, which is not present."));
            }
        }

        return lines;
    }
}
