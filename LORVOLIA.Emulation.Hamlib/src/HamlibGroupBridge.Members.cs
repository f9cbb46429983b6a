using System.Net;

using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Hub;
using LORVOLIA.Emulation.Hamlib;

using Microsoft.Extensions.Logging;

/// <summary>
/// The bridge's factory and the capability checks that <see cref="GetCapabilities"/> reads from the radio's state.
/// </summary>
internal sealed partial class HamlibGroupBridge
{
    /// <summary>Creates the bridge for a group; it listens once <see cref="StartAsync"/> runs.</summary>
    public static IGroupBridge Create(
        IExclusiveControlHost host,
        GroupConfiguration config,
        IPAddress bindAddress,
        string bindAddressPolicy,
        ILogger logger) => new HamlibGroupBridge(host, config, bindAddress, bindAddressPolicy, logger);

    private static bool HasRadioId(RadioConfiguration radio) => !string.IsNullOrWhiteSpace(radio.Id);

    /// <summary>
    /// The tunable range to advertise. Frequency groups name features, not bands, so the range is
    /// LF to 6 m, widened to 10 GHz when the handbook allows transverter frequencies.
    /// </summary>
    private static (long Min, long Max) GetFrequencyRange(IReadOnlyList<string> frequencyGroups) =>
        frequencyGroups.Contains("transverter", StringComparer.OrdinalIgnoreCase)
            ? (30_000L, 10_000_000_000L)
            : (30_000L, 60_000_000L);

    /// <summary>A second VFO that a client can address.</summary>
    private static bool IsVfo(string vfo) => string.Equals(vfo, Vfo.B, StringComparison.OrdinalIgnoreCase);

    /// <summary>A handbook command that switches split.</summary>
    private static bool MatchesCommand(string command) => command.StartsWith("set_split", StringComparison.OrdinalIgnoreCase);

    /// <summary>A handbook command that starts the antenna tuner.</summary>
    private static bool MatchesSecondCommand(string command) => command.Contains("tune", StringComparison.OrdinalIgnoreCase);

    /// <summary>The handbook command that sets RF power.</summary>
    private static bool MatchesThirdCommand(string command) => command == EmulatorCommands.Power;

    /// <summary>A command that the handbook scopes to the active VFO only, so it cannot target another VFO.</summary>
    private static bool IsRestricted(RadioState state, string command) =>
        state.CommandVfoScopes.TryGetValue(command, out var scope) && string.Equals(scope, "active", StringComparison.OrdinalIgnoreCase);

    private static bool SupportsCommand(RadioState state, string command) =>
        state.AvailableCommands.Contains(command, StringComparer.OrdinalIgnoreCase);
}
