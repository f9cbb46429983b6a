using System;

namespace LORVOLIA.Core.Infrastructure;

// Runtime paths the service uses. Core never names a default location: the
// caller resolves them and hands concrete values in.
public sealed class CoreRuntimePaths
{
    public CoreRuntimePaths(
        string handbooksPath,
        string logPath,
        string wireLogPath)
    {
        // Each path is checked here so a blank value fails at construction rather than on first
        // file access.
        HandbooksPath = string.IsNullOrWhiteSpace(handbooksPath)
            ? throw new ArgumentException(
                "A handbooks path is required.",
                nameof(handbooksPath))
            : handbooksPath;
        LogPath = string.IsNullOrWhiteSpace(logPath)
            ? throw new ArgumentException(
                "A log path is required.",
                nameof(logPath))
            : logPath;
        WireLogPath = string.IsNullOrWhiteSpace(wireLogPath)
            ? throw new ArgumentException(
                "A wire log path is required.",
                nameof(wireLogPath))
            : wireLogPath;
    }

    public string HandbooksPath { get; }

    public string LogPath { get; }

    public string WireLogPath { get; }
}
