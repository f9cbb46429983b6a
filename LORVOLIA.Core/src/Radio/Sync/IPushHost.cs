using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using LORVOLIA.Core.Handbook;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Capabilities push-side handlers consume from <c>RadioHandler</c>: state reads,
/// state mutation via an updater delegate, the logger, the radio id, and the
/// command handbook.
/// </summary>
internal interface IPushHost
{
    string RadioId { get; }

    RadioHandbook Handbook { get; }

    RadioState CurrentState { get; }

    /// <summary>
    /// The default applies the selector to whatever CurrentState returns at the moment of the call.
    /// </summary>
    TResult ReadState<TResult>(System.Func<RadioState, TResult> selector) => selector(CurrentState);

    ILogger Logger { get; }

    string NormalizeVfoToken(object? token, RadioState state);

    void ApplyParsedValues(Dictionary<string, object> values, string source);

    /// <summary>
    /// Push handlers change state only through this updater, passing a small delegate that sets a
    /// field on the given RadioState.
    /// </summary>
    void UpdateState(System.Action<RadioState> updater);
}
