/*
 * Defines the contract for one radio connection: its identity and configuration, current state and
 * connection status, and change events. It also covers connect and disconnect, and control
 * commands that each return a CommandResult. Read commands return a ReadCommandResult, and
 * diagnostics can be run and cancelled. The diagnostics runner uses SetVfoAsync,
 * SetFrequencyAsync, ReadCommandOnceAsync and CurrentState to carry out its frequency round trip.
 */
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Audio;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Derives from IAsyncDisposable, so handlers are disposed asynchronously.
/// </summary>
public interface IRadioHandler : IAsyncDisposable
{
    string RadioId { get; }
    string RadioName { get; }
    /// <summary>
    /// The diagnostics runner reads this after a delay to see pushed frequency changes. It looks up
    /// VFOs by name in Vfos.
    /// </summary>
    RadioState CurrentState { get; }
    ConnectionState ConnectionState { get; }
    RadioConfiguration Configuration { get; }
    RadioAudioHub Audio { get; }

    /// <summary>
    /// Reports the flag last changed through SetSignalReading.
    /// </summary>
    bool SignalReading { get; }
    void SetSignalReading(bool enabled);

    event EventHandler<RadioStateChangedEventArgs>? StateChanged;
    event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

    Task<bool> ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>
    /// vfo is optional. The diagnostics runner always passes a name, both to set the test frequency
    /// and to restore the first one.
    /// </summary>
    Task<CommandResult> SetFrequencyAsync(long frequencyHz, string? vfo = null, CancellationToken ct = default);
    Task<CommandResult> SetModeAsync(string mode, int? filterWidth = null, string? vfo = null, CancellationToken ct = default);
    /// <summary>
    /// Returns a CommandResult whose Success flag the diagnostics runner checks before going on.
    /// </summary>
    Task<CommandResult> SetVfoAsync(string vfo, CancellationToken ct = default);
    Task<CommandResult> SetPttAsync(bool enabled, CancellationToken ct = default);
    Task<CommandResult> TuneAsync(CancellationToken ct = default);
    Task<CommandResult> SetSplitAsync(bool enabled, string? txVfo = null, CancellationToken ct = default);
    Task<CommandResult> SetRitAsync(bool enabled, int? offsetHz = null, CancellationToken ct = default);
    Task<CommandResult> SetXitAsync(bool enabled, int? offsetHz = null, CancellationToken ct = default);
    Task<CommandResult> SetRitOffsetAsync(int offsetHz, CancellationToken ct = default);
    Task<CommandResult> SetXitOffsetAsync(int offsetHz, CancellationToken ct = default);
    Task<CommandResult> ClearRitAsync(CancellationToken ct = default);

    Task<CommandResult> SetPowerAsync(int power, CancellationToken ct = default);
    Task<CommandResult> SetFilterAsync(int lowHz, int highHz, string? vfo = null, CancellationToken ct = default);
    Task<CommandResult> VfoAtoBAsync(CancellationToken ct = default);
    Task<CommandResult> VfoBtoAAsync(CancellationToken ct = default);
    Task<CommandResult> VfoEqualizeAsync(CancellationToken ct = default);
    Task<CommandResult> VfoSwapAsync(CancellationToken ct = default);
    Task<CommandResult> SetRxVfoAsync(string vfo, bool enabled, CancellationToken ct = default);
    /// <summary>
    /// Takes the command as raw bytes. The companion method below takes the same input.
    /// </summary>
    Task<CommandResult> SendRawCommandAsync(byte[] command, CancellationToken ct = default);
    Task<CommandResult> SendRawCmdFireAndForgetAsync(byte[] command, CancellationToken ct = default);
    Task<CommandResult> SendCwAsync(string text, int? wpm = null, bool append = false, CancellationToken ct = default);
    Task<CommandResult> StopCwAsync(CancellationToken ct = default);
    Task<CommandResult> SetCwSpeedAsync(int wpm, CancellationToken ct = default);
    Task<CommandResult> CwKeyDownAsync(bool enabled, CancellationToken ct = default);
    Task<CommandResult> ForceStopTransmissionAsync(CancellationToken ct = default);
    Task<CommandResult> PowerOnAsync(CancellationToken ct = default);
    Task<CommandResult> PowerOffAsync(CancellationToken ct = default);
    /// <summary>
    /// Runs a named read command once and gives back a status, a Success flag and ParsedValues
    /// keyed by field name.
    /// </summary>
    Task<ReadCommandResult> ReadCommandOnceAsync(string commandName, CancellationToken ct = default);
    /// <summary>
    /// The applyToState flag selects whether the reply is applied to the handler's state. The
    /// diagnostics runner calls the overload without it.
    /// </summary>
    Task<ReadCommandResult> ReadCommandOnceAsync(string commandName, bool applyToState, CancellationToken ct = default);

    /// <summary>
    /// A default interface member: implementers inherit it. It passes CurrentState to the selector
    /// and returns what the selector gives.
    /// </summary>
    public TResult ReadState<TResult>(Func<RadioState, TResult> selector) => selector(CurrentState);
    Task<DiagnosticsReport> RunDiagnosticsAsync(CancellationToken ct = default);
    /// <summary>
    /// Paired with RunDiagnosticsAsync; the runner rethrows OperationCanceledException instead of
    /// recording it.
    /// </summary>
    void CancelDiagnostics();
    void RadioLog(string kind, string message);
}
