using LORVOLIA.Core.Adapters;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Picks the right <see cref="IRadioSyncStrategy"/> for an
/// <see cref="IPushHost"/>'s routed adapter. Push-based handbook
/// → <see cref="PushSyncStrategy"/>; otherwise fall back to
/// <see cref="PollingSyncStrategy"/>.
/// </summary>
internal static class RadioSyncStrategyFactory
{
    /// <summary>
    /// Build the sync strategy for this radio. Protocol selects the
    /// fallback <see cref="IPushComputedHandler"/> (TCI / Flex today);
    /// the handbook's <c>push_notifications:</c> block drives
    /// <see cref="PushMessageProcessor"/>.
    /// </summary>
    public static IRadioSyncStrategy? Create(
        IPushHost pushHost,
        IPollHost pollHost,
        IInterfaceAdapter adapter,
        ILogger logger,
        int trxIndex = 0,
        string? slicePair = null)
    {
        // A push-based handbook with an adapter that cannot push returns null rather than falling
        // back to polling; callers must handle null.
        if (pushHost.Handbook.IsPushBased)
        {
            if (adapter is not IPushMessageSource source)
            {
                logger.LogError(
                    "[{Id}] push-based handbook but adapter '{Type}' is not IPushMessageSource",
                    pushHost.RadioId, adapter.AdapterType);
                return null;
            }

            var processor = new PushMessageProcessor(pushHost);
            var computed = CreateComputedHandler(pushHost, slicePair);
            return new PushSyncStrategy(source, processor, computed, logger, pushHost.RadioId, trxIndex);
        }

        return new PollingSyncStrategy(pollHost, logger);
    }

    private static IPushComputedHandler? CreateComputedHandler(IPushHost host, string? slicePair)
    {
        // Protocol names are matched case-insensitively; any other protocol gets no computed
        // handler, and unknown commands are then dropped.
        if (string.Equals(host.Handbook.Protocol, "TCI", StringComparison.OrdinalIgnoreCase))
        {
            return new TciPushHandler(host);
        }
        if (string.Equals(host.Handbook.Protocol, "Flex", StringComparison.OrdinalIgnoreCase))
        {
            // Without a slice pair the Flex handler defaults to "A".
            return new FlexStatusHandler(host, slicePair ?? "A");
        }
        return null;
    }
}
