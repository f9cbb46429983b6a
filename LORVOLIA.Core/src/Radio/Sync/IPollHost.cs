/*
 * Defines what the polling code needs from its owning handler: identity, handbook, state, logger,
 * adapter, connection status updates and a command read that returns a ReadCommandResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Capabilities the poll side consumes from <c>RadioHandler</c>.
/// </summary>
internal interface IPollHost
{
    string RadioId { get; }

    RadioHandbook Handbook { get; }

    RadioState CurrentState { get; }

    /// <summary>
    /// By default the selector runs against CurrentState; implementers may override this.
    /// </summary>
    TResult ReadState<TResult>(System.Func<RadioState, TResult> selector) => selector(CurrentState);

    ILogger Logger { get; }

    bool SignalReading { get; }

    IInterfaceAdapter? Adapter { get; }

    void SetConnectionStatus(RadioConnectionStatus status);

    Task<ReadCommandResult> ReadForPollAsync(string commandName, CancellationToken ct);
}
