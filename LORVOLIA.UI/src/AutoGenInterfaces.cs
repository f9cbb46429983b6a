/*
 * Declares one native Windows App Runtime entry point and two enums for sync role and device-open
 * outcome.
 */
using System.Runtime.InteropServices;

internal static class WindowsAppRuntimeNative
{
    /// <summary>
    /// ExactSpelling means the export name must match exactly. The int result is returned
    /// unchanged.
    /// </summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int EnsureIsLoaded();
}

public enum SyncRole
{
    Disconnected = 0,
    Slave = 1,
    Master = 2,
}

public enum OpenResult
{
    Opened = 0,
    OpenedOnDefault = 1,
    DeviceMissing = 2,
    AccessDenied = 3,
    DeviceBusy = 4,
    StreamRefused = 5,
    Failed = 6,
}
