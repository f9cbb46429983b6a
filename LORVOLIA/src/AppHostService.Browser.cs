using System;

public sealed partial class AppHostService
{
    /// <summary>
    /// A browser can be opened on a desktop: always on Windows and macOS, on Linux only in a
    /// graphical session (DISPLAY or WAYLAND_DISPLAY set).
    /// </summary>
    private static bool CanOpenBrowser() =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
}
