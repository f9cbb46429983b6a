/*
 * Exposes one radio of a group to rigctld-style TCP clients by running a RigctldListener and
 * answering its callbacks through the exclusive-control host. The constructor picks the first
 * configured radio that passes HasRadioId; if there is none, StartAsync does nothing and the
 * bridge stays inert. The listener is given this bridge as its host, so it calls back into
 * GetCapabilities, BeginSessionAsync, ExecuteAsOwnerAsync and EndSessionAsync. A session starts
 * with a claim on the radio. Any later failure in BeginSessionAsync gives the claim back. The
 * _listener field is shared by StartAsync and StopAsync, and null there means no listener is
 * running.
 */
using System.Net;

using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Radio;
using LORVOLIA.Emulation.Hamlib;

using Microsoft.Extensions.Logging;

/// <summary>
/// Group bridge that exposes one radio of a group through a rigctld-compatible listener.
/// </summary>
internal sealed partial class HamlibGroupBridge : IGroupBridge, IAsyncDisposable, IHamlibBridgeHost
{
    /// <summary>
    /// Upper bound for WaitForPttReleaseAsync. It polls every 50 ms, so this allows roughly 60
    /// checks before it gives up.
    /// </summary>
    private const int PttReleaseTimeoutSeconds = 3;

    private readonly IExclusiveControlHost _host;
    private readonly string? _radioId;
    private readonly int _port;
    private readonly IPAddress _bindAddress;
    private readonly string _bindAddressPolicy;
    private readonly ILogger _logger;
    private RigctldListener? _listener;

    private HamlibGroupBridge(
        IExclusiveControlHost host,
        GroupConfiguration config,
        IPAddress bindAddress,
        string bindAddressPolicy,
        ILogger logger)
    {
        _host = host;
        _logger = logger;
        _port = config.TcpPort;
        _bindAddress = bindAddress;
        _bindAddressPolicy = bindAddressPolicy;

        // A null Radios list or no matching radio both leave _radioId null, which StartAsync
        // treats as nothing to expose.
        var radio = config.Radios?.FirstOrDefault(HasRadioId);
        if (radio is null)
        {
            _logger.LogWarning(LookupStrings.Get(-2093069334), config.Id);
            return;
        }

        _radioId = radio.Id;
    }

    /// <summary>
    /// Taken from the running listener. It is null before a start, after a failed start and after
    /// StopAsync.
    /// </summary>
    public int? Port => _listener?.Port;

    public string ProfileName => LookupStrings.Get(-2093069502);

    public string GroupId => _host.GroupId;

    public async Task StartAsync()
    {
        if (_radioId == null)
        {
            return;
        }

        try
        {
            // Passing this lets the listener call back into the session and capability methods. If
            // the start throws, the catch resets _listener, so Port stays null and StopAsync
            // returns early.
            _listener = new RigctldListener(_logger, _port, _bindAddress, _bindAddressPolicy, this, _radioId);
            await _listener.StartAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, LookupStrings.Get(-2093069188), _host.GroupId, _port);
            _listener = null;
        }
    }

    public async Task StopAsync()
    {
        if (_listener == null)
        {
            return;
        }

        try
        {
            await _listener.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, LookupStrings.Get(-2093069267), _host.GroupId);
        }
        finally
        {
            // Runs even when the stop throws, so a later StopAsync or DisposeAsync finds null and
            // does nothing.
            _listener = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    public RadioState? GetExposedRadioState(string radioId) => _host.GetProjectedState(radioId);

    /// <summary>
    /// Returns null unless the radio exists and is Connected. The flags come from the radio's
    /// current state, and a push-based state counts as supporting optionC, optionD and optionF even
    /// without the matching command.
    /// </summary>
    public RigCapabilities? GetCapabilities(string radioId)
    {
        var radio = _host.FindRadio(radioId);
        if (radio is null || radio.ConnectionState != ConnectionState.Connected)
        {
            return null;
        }

        var state = radio.CurrentState;
        var modes = HamlibModeMap.SupportedHamlibModes(state.SupportedModes);
        var (minFrequency, maxFrequency) = GetFrequencyRange(state.FrequencyGroups);
        var hasVfos = state.AvailableVfos.Any(IsVfo);
        var hasCommand = state.AvailableCommands.Any(MatchesCommand);
        var vfoOptionA = hasVfos && !IsRestricted(state, LookupStrings.Get(-2093069449));
        var vfoOptionB = hasVfos && !IsRestricted(state, LookupStrings.Get(-2093069470));
        var hasSecondCommand = state.AvailableCommands.Any(MatchesSecondCommand);
        var optionC = SupportsCommand(state, LookupStrings.Get(-2093069548)) || state.IsPushBased;
        var optionD = SupportsCommand(state, LookupStrings.Get(-2093069564)) || state.IsPushBased;
        var hasThirdCommand = state.AvailableCommands.Any(MatchesThirdCommand);
        var optionE = SupportsCommand(state, LookupStrings.Get(-2093069510));
        var optionF = SupportsCommand(state, LookupStrings.Get(-2093069525)) || state.IsPushBased;

        // The single frequency range from GetFrequencyRange fills both pairs of frequency limits.
        return new RigCapabilities(
            modes,
            minFrequency,
            maxFrequency,
            minFrequency,
            maxFrequency,
            hasVfos,
            hasCommand,
            vfoOptionA,
            vfoOptionB,
            hasSecondCommand,
            optionC,
            optionD,
            hasThirdCommand,
            optionE,
            optionF);
    }

    /// <summary>
    /// The claim is taken first. Every failure path after it releases the claim and returns false.
    /// Cancellation also releases it, then rethrows so the caller sees the cancellation.
    /// </summary>
    public async Task<bool> BeginSessionAsync(string radioId, string clientId, CancellationToken token)
    {
        if (!_host.Claims.TryClaim(radioId, clientId))
        {
            _logger.LogWarning(LookupStrings.Get(-2093068308), clientId, radioId, GroupId);
            return false;
        }

        try
        {
            var radio = _host.FindRadio(radioId);
            if (radio is null)
            {
                _logger.LogWarning(LookupStrings.Get(-2093068472), clientId, radioId, GroupId);
                _host.Claims.Release(radioId, clientId);
                return false;
            }

            // A keyed radio is unkeyed before the session is granted. If unkeying throws, or PTT
            // is still on after PttReleaseTimeoutSeconds, the claim is dropped.
            if (radio.CurrentState.Ptt)
            {
                _logger.LogWarning(LookupStrings.Get(-2093068491), radioId, GroupId);
                try
                {
                    await radio.SetPttAsync(false, token);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, LookupStrings.Get(-2093068658), radioId, GroupId);
                    _host.Claims.Release(radioId, clientId);
                    return false;
                }

                if (!await WaitForPttReleaseAsync(radio, token))
                {
                    _logger.LogWarning(LookupStrings.Get(-2093068732), radioId, PttReleaseTimeoutSeconds);
                    _host.Claims.Release(radioId, clientId);
                    return false;
                }
            }

            _logger.LogInformation(LookupStrings.Get(-2093068754), clientId, radioId, GroupId);
            radio.RadioLog(LookupStrings.Get(-2093068827), LookupStrings.Get(-2093068904) + clientId + LookupStrings.Get(-2093068877));
            // Other observers are notified only after the session is fully granted.
            _host.NotifyStateChanged(radioId);
            return true;
        }
        catch (OperationCanceledException)
        {
            _host.Claims.Release(radioId, clientId);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, LookupStrings.Get(-2093068885), clientId, radioId, GroupId);
            _host.Claims.Release(radioId, clientId);
            return false;
        }
    }

    public async Task EndSessionAsync(string radioId, string clientId, string sessionId)
    {
        try
        {
            // The host decides whether this client and session actually held the radio. The
            // release is logged only when it reports true. Errors are logged, not thrown.
            if (await _host.ReleaseExclusiveAsync(radioId, clientId, sessionId))
            {
                _logger.LogInformation(LookupStrings.Get(-2093069036), clientId, radioId, GroupId);
                _host.FindRadio(radioId)?.RadioLog(LookupStrings.Get(-2093068827), LookupStrings.Get(-2093069109) + clientId + LookupStrings.Get(-2093068877));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, LookupStrings.Get(-2093069170), clientId, radioId, GroupId);
        }
    }

    /// <summary>
    /// Ownership checks are left entirely to the host.
    /// </summary>
    public Task<ResponseMessage> ExecuteAsOwnerAsync(string radioId, string clientId, RequestMessage request, CancellationToken token)
        => _host.ProcessAsOwnerAsync(radioId, clientId, request, token);

    /// <summary>
    /// Checks every 50 ms until the deadline. The final check catches a release that happened
    /// during the last delay. A cancelled token makes Task.Delay throw, and BeginSessionAsync
    /// handles that.
    /// </summary>
    private static async Task<bool> WaitForPttReleaseAsync(IRadioHandler radio, CancellationToken token)
    {
        var deadline = DateTime.UtcNow.AddSeconds(PttReleaseTimeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            if (!radio.CurrentState.Ptt)
            {
                return true;
            }

            await Task.Delay(50, token);
        }

        return !radio.CurrentState.Ptt;
    }
}
