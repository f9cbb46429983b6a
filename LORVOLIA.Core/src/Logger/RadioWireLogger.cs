using System.IO;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Logger
{
    /// <summary>
    /// Routes wire-format log lines to a dedicated NLog logger ("wire") so they can be
    /// filtered, formatted, and rotated independently of other logging. Each line
    /// carries the radio identifier and the current operation's tag
    /// (<see cref="RadioOpContext"/>) as event properties.
    /// </summary>
    internal static class RadioWireLogger
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetLogger("wire");

        /// <summary>
        /// Ensures the wire-log directory exists.
        /// </summary>
        public static void BeginSession(string? wireLogDirectory, string? radioIdentifier)
        {
            // With no directory configured, nothing is created and logging still proceeds.
            if (string.IsNullOrWhiteSpace(wireLogDirectory)) return;
            try
            {
                Directory.CreateDirectory(wireLogDirectory);
            }
            catch
            {
                // Logging infrastructure must never throw into business logic.
            }
        }

        public static void Write(string? radioIdentifier, LogLevel level, string kind, string? transactionId, string message)
        {
            var nlogLevel = ToNLogLevel(level);
            // Checked before building the event so disabled levels cost no allocation or
            // sanitising.
            if (!Logger.IsEnabled(nlogLevel)) return;

            // Custom properties must be explicitly referenced in the layout
            // (e.g. ${event-properties:item=radio}), otherwise they're stored on the
            // event but invisible in the rendered output.
            var evt = new NLog.LogEventInfo(nlogLevel, Logger.Name, message ?? string.Empty);
            // The "direction" property carries the raw radio identifier, unsanitised, with "NA"
            // standing in when it is blank.
            evt.Properties["direction"] = string.IsNullOrWhiteSpace(radioIdentifier) ? "NA" : radioIdentifier!;
            // Sanitised copy for use in file-name layouts; a radio id with path characters becomes
            // underscores rather than a bad path.
            evt.Properties["radio"] = SanitizeFileName(radioIdentifier);
            evt.Properties["tag"] = RadioOpContext.TagOrEmpty;
            // With a transaction id, kind renders as e.g. "Result<42>"; without one, kind stands
            // alone.
            evt.Properties["kind"] = string.IsNullOrWhiteSpace(transactionId)
                ? kind
                : kind + "<" + transactionId + ">";
            Logger.Log(evt);
        }

        /// <summary>
        /// Order matters: exact matches win before the prefix checks, so plain "Result" uses the
        /// tag-based rule, not the "Result" prefix rule.
        /// </summary>
        public static LogLevel DetermineLevel(string kind) => kind switch
        {
            "Warning" => LogLevel.Warning,
            "Error" => LogLevel.Error,
            "Fail" or "Info" => LogLevel.Information,
            "Debug" => LogLevel.Debug,
            "Result" => RadioOpContext.TagOrEmpty.Contains("Result") ? LogLevel.Trace : LogLevel.Debug,
            _ when kind.StartsWith("Wait") => LogLevel.Information,
            _ when kind.StartsWith("Result") => LogLevel.Trace,
            _ => LogLevel.Debug
        };

        /// <summary>
        /// Unknown or None levels fall back to Debug rather than being dropped.
        /// </summary>
        private static NLog.LogLevel ToNLogLevel(LogLevel level) => level switch
        {
            LogLevel.Trace => NLog.LogLevel.Trace,
            LogLevel.Debug => NLog.LogLevel.Debug,
            LogLevel.Information => NLog.LogLevel.Info,
            LogLevel.Warning => NLog.LogLevel.Warn,
            LogLevel.Error => NLog.LogLevel.Error,
            LogLevel.Critical => NLog.LogLevel.Fatal,
            _ => NLog.LogLevel.Debug
        };

        private static string SanitizeFileName(string? value)
        {
            var sanitized = string.IsNullOrWhiteSpace(value) ? "NA" : value.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                sanitized = sanitized.Replace(invalid, '_');
            }

            // Re-checked because trimming can leave nothing; the result is never empty.
            return string.IsNullOrWhiteSpace(sanitized) ? "NA" : sanitized;
        }
    }
}
