/*
 * Merges several optional group-bridge factories into one factory that, for each group, calls
 * every factory in the given order and keeps the first non-null bridge. Null entries are dropped
 * up front. Factory exceptions are logged and skipped. Any later bridge that also claims the group
 * is disposed without waiting, so a group ends up with at most one bridge.
 */
using LORVOLIA.Contracts.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// Composition helpers for independent group-bridge plugins.
/// </summary>
public static class GroupBridgeFactories
{
    /// <summary>
    /// Combine bridge factories in priority order. Later factories may either
    /// return null or fail without preventing earlier bridge types from owning
    /// their configured groups.
    /// </summary>
    public static GroupBridgeFactory? Combine(params GroupBridgeFactory?[] factories)
    {
        if (factories is null) return null;
        var active = new List<GroupBridgeFactory>();
        foreach (var factory in factories)
            if (factory is not null)
                active.Add(factory);

        if (active.Count == 0) return null;
        // A lone factory is returned unwrapped, so its exceptions reach the caller instead of
        // being logged here.
        if (active.Count == 1) return active[0];

        // The lambda captures the filtered copy, so later edits to the caller's array do not
        // change which factories run.
        return (owner, group, ourIp, ipcPath, logger) =>
            CreateFirst(active, owner, group, ourIp, ipcPath, logger);
    }

    private static IGroupBridge? CreateFirst(
        IReadOnlyList<GroupBridgeFactory> factories,
        IExclusiveControlHost owner,
        GroupConfiguration group,
        IPAddress ourIp,
        string ipcPath,
        ILogger logger)
    {
        IGroupBridge? selected = null;
        foreach (var factory in factories)
        {
            IGroupBridge? bridge;
            try
            {
                bridge = factory(owner, group, ourIp, ipcPath, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Group bridge creation for {GroupId} failed in one backend; trying the next factory",
                    group.Id);
                continue;
            }

            if (bridge is null) continue;
            // First non-null result wins. For example, if A returns null and B and C both return
            // bridges, B is kept and C is disposed.
            if (selected is null)
            {
                selected = bridge;
                continue;
            }

            logger.LogWarning(
                "Two group bridge factories claimed {GroupId} ({BridgeProfile}); keeping the first and disposing the later bridge to avoid duplicate Auto Check ownership",
                group.Id,
                group.BridgeProfile);
            DisposeDuplicate(bridge, logger);
        }

        return selected;
    }

    private static void DisposeDuplicate(IGroupBridge bridge, ILogger logger)
    {
        try
        {
            var disposal = bridge.DisposeAsync();
            // A disposal that already finished needs no fault logging.
            if (disposal.IsCompletedSuccessfully) return;
#pragma warning disable CA2016
            // Disposal is not awaited, so creation returns immediately. The continuation runs only
            // on a fault and just logs it.
            _ = disposal.AsTask().ContinueWith(task =>
                    logger.LogDebug(task.Exception, "Duplicate bridge disposal faulted"),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
#pragma warning restore CA2016
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Duplicate bridge disposal threw synchronously");
        }
    }
}
