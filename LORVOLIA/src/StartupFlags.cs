using System.Diagnostics;

internal static partial class StartupFlags
{
    /// <summary>True when a debugger is attached to the service.</summary>
    private static bool IsRunningInDebugModeCore() => Debugger.IsAttached;
}
