using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>
/// Host the Hamlib bridge talks to for radio state, capabilities and owned sessions.
/// </summary>
public interface IHamlibBridgeHost
{
    /// <summary>The host's group id.</summary>
    string GroupId { get; }

    /// <summary>
    /// Returns the state the bridge may expose for the given radio id, which may differ from the
    /// radio's raw state.
    /// </summary>
    RadioState? GetExposedRadioState(string radioId);

    RigCapabilities? GetCapabilities(string radioId);

    /// <summary>
    /// The boolean result reports whether the session was opened; it can be false without throwing.
    /// </summary>
    Task<bool> BeginSessionAsync(string radioId, string sessionId, CancellationToken ct);

    Task EndSessionAsync(string radioId, string sessionId, string reason);

    /// <summary>
    /// Runs the request under the given session's ownership of the radio.
    /// </summary>
    Task<ResponseMessage> ExecuteAsOwnerAsync(string radioId, string sessionId, RequestMessage request, CancellationToken ct);
}
