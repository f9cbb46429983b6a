/*
 * Startup pieces: a host lifetime whose start and stop complete at once, a debug-mode flag
 * computed once when StartupFlags is initialized, a single-instance mutex slot and a 30-second
 * refresh interval.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;

internal sealed class NoOpHostLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

internal static partial class StartupFlags
{
    private static readonly bool IsRunningInDebugMode = IsRunningInDebugModeCore();
}

internal static partial class Program
{
    private static Mutex? singleInstanceMutex;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
}
