/*
 * Turns one RadioState snapshot, plus permission and sensor flags, into keyed TCI statement lines
 * and a list of diagnostic strings. Project always emits radio_status first and stops there when
 * the radio is not connected. Otherwise it keeps at most the first two VFO ids and passes them to
 * the helpers in a fixed order, so message order is stable between calls. Delta compares two
 * projections by key and returns only the messages that are new or changed, so a caller can send
 * just the changes.
 */
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Emulation.Tci;

public readonly record struct TciProjectionInput(
    RadioState State,
    bool TxAllowed,
    bool PttOriginatedLocally,
    bool RxSensorsEnabled,
    bool TxSensorsEnabled);

public static class TciStateProjector
{
    public static TciProjection Project(TciProjectionInput input)
    {
        var messages = new List<TciProjectedMessage>();
        var diagnostics = new List<string>();
        var state = input.State;
        // A null state gives an empty projection, without even a radio_status line.
        if (state is null)
            return new TciProjection(messages, diagnostics);

        var operational = state.ConnectionStatus == RadioConnectionStatus.Connected;
        // Sent even when disconnected, for example "radio_status:0", so a client still learns the
        // radio is down.
        messages.Add(Message("radio_status", TciCommandCodec.Format("radio_status", operational ? 1 : 0)));
        if (!operational) return new TciProjection(messages, diagnostics);

        // The position of a VFO id in astro becomes its TCI receiver index, used in both message
        // keys and arguments.
        var astro = ProjectVfos(state, diagnostics);
        ProjectFrequencies(messages, astro, state);
        ProjectModes(messages, diagnostics, astro, state);
        ProjectReceiver(messages, astro, state);
        ProjectSharedState(messages, state);
        ProjectPttAndTx(messages, state, input);
        ProjectTxDuplex(messages, diagnostics, state);
        ProjectCw(messages, state);
        ProjectRuntimeReadings(messages, diagnostics, astro, input);
        return new TciProjection(messages, diagnostics);
    }

    public static IReadOnlyList<TciProjectedMessage> Delta(TciProjection? previous, TciProjection? current)
    {
        if (current is null) return [];
        // With no earlier projection, every current message counts as changed.
        if (previous is null) return current.Messages;

        var previousLines = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var message in previous.Messages) previousLines[message.Key] = message.Line;
        // Keeps the current order; keys that appear only in the previous projection produce
        // nothing.
        return current.Messages.Where(message =>
                !previousLines.TryGetValue(message.Key, out var line)
                || !string.Equals(line, message.Line, StringComparison.Ordinal))
            .ToList();
    }

    private static TciProjectedMessage Message(string key, string line) => new(key, line);

    /// <summary>
    /// Project the contract VFO order as TCI's VFO distribution; only the first
    /// two VFOs are projected.
    /// </summary>
    private static IReadOnlyList<string> ProjectVfos(RadioState state, List<string> diagnostics)
    {
        var available = state.AvailableVfos ?? [];
        // Extra VFOs are only reported in diagnostics, never projected.
        if (available.Count > 2)
            diagnostics.Add($"TCI exposes VFO indices 0-1 for v0.9.5; ignoring VFO index 2 of {available.Count} ({string.Join(',', available)})");
        return available.Take(2).ToList();
    }

    private static int VfoIndex(IReadOnlyList<string> astro, string guid)
    {
        // The id match ignores case; -1 means the id is not among the projected VFOs, for example
        // a third VFO.
        for (var i = 0; i < astro.Count; i++)
            if (string.Equals(astro[i], guid, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static VfoState? Vfo(RadioState state, string? guid)
        => guid is not null && state.Vfos is not null && state.Vfos.TryGetValue(guid, out var vfo) ? vfo : null;

    private static void ProjectFrequencies(List<TciProjectedMessage> messages, IReadOnlyList<string> astro, RadioState state)
    {
        for (var index = 0; index < astro.Count; index++)
        {
            var vfo = Vfo(state, astro[index]);
            // A VFO with zero or negative frequency is skipped; for index 1 at 7074000 the key is
            // "vfo:1" and the line is "vfo:0,1,7074000", the leading 0 being the transceiver
            // index.
            if (vfo is { Frequency: > 0 })
                messages.Add(Message($"vfo:{index}", TciCommandCodec.Format("vfo", 0, index, vfo.Frequency)));
        }
    }

    private static void ProjectModes(
        List<TciProjectedMessage> messages,
        List<string> diagnostics,
        IReadOnlyList<string> astro,
        RadioState state)
    {
        // TCI has one shared modulation, so only the first VFO's mode drives it, and nothing is
        // sent when it has no mode.
        if (astro.Count == 0) return;
        var primary = Vfo(state, astro[0]);
        if (primary is null || string.IsNullOrWhiteSpace(primary.Mode)) return;

        if (astro.Count > 1)
        {
            var secondary = Vfo(state, astro[1]);
            // A differing second mode only adds a diagnostic; the first VFO's mode still wins.
            if (secondary is not null && !string.IsNullOrWhiteSpace(secondary.Mode)
                && !string.Equals(secondary.Mode, primary.Mode, StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(
                    $"Using the first VFO ({astro[0]} mode={primary.Mode}) for TCI's shared modulation; "
                    + $"secondary VFO {astro[1]} mode={secondary.Mode} is not projected per-VFO; modulation stays {primary.Mode}");
            }
        }

        // When TciModeMap.TryToTci fails, the modulation line is left out and only a diagnostic
        // remains.
        if (!TciModeMap.TryToTci(primary.Mode, out var tciMode))
        {
            diagnostics.Add($"Cannot project unknown shared-mode source \"{primary.Mode}\" for TCI modulation");
            return;
        }
        messages.Add(Message("modulation:0", TciCommandCodec.Format("modulation", 0, tciMode)));
    }

    private static void ProjectReceiver(List<TciProjectedMessage> messages, IReadOnlyList<string> astro, RadioState state)
    {
        // Needs a second VFO; rx_enable is true only when that VFO's id appears in RxVfos, and
        // false when RxVfos is null.
        if (astro.Count <= 1) return;
        var enabled = state.RxVfos?.Any(vfo => string.Equals(vfo, astro[1], StringComparison.OrdinalIgnoreCase)) == true;
        messages.Add(Message("rx_enable:1", TciCommandCodec.Format("rx_enable", 0, 1, enabled)));
    }

    private static void ProjectSharedState(List<TciProjectedMessage> messages, RadioState state)
    {
        messages.Add(Message("split_enable", TciCommandCodec.Format("split_enable", 0, state.Split)));
        // A missing Rit or Xit falls back to a new RitXitState, so all four RIT/XIT lines are sent
        // on every projection.
        var rit = state.Rit ?? new RitXitState();
        messages.Add(Message("rit_enable", TciCommandCodec.Format("rit_enable", 0, rit.Enabled)));
        messages.Add(Message("rit_offset", TciCommandCodec.Format("rit_offset", 0, rit.Offset)));
        var xit = state.Xit ?? new RitXitState();
        messages.Add(Message("xit_enable", TciCommandCodec.Format("xit_enable", 0, xit.Enabled)));
        messages.Add(Message("xit_offset", TciCommandCodec.Format("xit_offset", 0, xit.Offset)));
    }

    private static void ProjectPttAndTx(List<TciProjectedMessage> messages, RadioState state, TciProjectionInput input)
    {
        messages.Add(Message("trx", TciCommandCodec.Format("trx", 0, state.Ptt)));
        // True only while transmitting when PTT did not originate locally.
        messages.Add(Message("mon_in_trx", TciCommandCodec.Format("mon_in_trx", 0, state.Ptt && !input.PttOriginatedLocally)));
        messages.Add(Message("tx_enable", TciCommandCodec.Format("tx_enable", 0, input.TxAllowed)));
    }

    private static void ProjectTxDuplex(List<TciProjectedMessage> messages, List<string> diagnostics, RadioState state)
    {
        var tx = Vfo(state, state.TxVfo);
        // No tx_frequency line when TxVfo does not resolve to a VFO or its frequency is not
        // positive.
        if (tx is null || tx.Frequency <= 0) return;
        var xit = state.Xit ?? new RitXitState();
        if (xit.Enabled && xit.Offset == 0)
            diagnostics.Add("TCI XIT is armed by a positive offset; enabled zero XIT is projected as its transmit frequency");
        // The offset counts only when XIT is enabled; for example 14074000 with an enabled offset
        // of 500 gives "tx_frequency:14074500", and a disabled offset leaves 14074000.
        var txFrequency = tx.Frequency + (xit.Enabled ? xit.Offset : 0);
        messages.Add(Message("tx_frequency", TciCommandCodec.Format("tx_frequency", txFrequency)));
    }

    private static void ProjectCw(List<TciProjectedMessage> messages, RadioState state)
    {
        // No line when CwWpm is null, zero or negative.
        if (state.CwWpm is > 0)
            messages.Add(Message("cw_macros_speed", TciCommandCodec.Format("cw_macros_speed", state.CwWpm.Value)));
    }

    private static void ProjectRuntimeReadings(List<TciProjectedMessage> messages, List<string> diagnostics,
        IReadOnlyList<string> astro, TciProjectionInput input)
    {
        var state = input.State;
        var metering = state.Metering;
        if (input.RxSensorsEnabled && metering is not null)
        {
            // Readings are keyed by the active VFO's receiver index; an active VFO outside astro
            // gets index -1, and no reading is sent.
            var index = VfoIndex(astro, state.ActiveVfo);
            if (metering.SignalDbm is { } dbm)
            {
                if (index >= 0)
                {
                    messages.Add(Message($"rx_sensors_dbm:{index}",
                        TciCommandCodec.Format("rx_sensors_dbm", 0, index, dbm, 1)));
                    // rx_sensors takes the dBm value rounded to a whole number, for example -73.6
                    // becomes -74.
                    messages.Add(Message($"rx_sensors:{index}",
                        TciCommandCodec.Format("rx_sensors", 0, index, (long)Math.Round(dbm))));
                }
            }
            else if (metering.SMeter > 0)
            {
                diagnostics.Add("TCI rx_sensors_dbm has no S9 basis (POLICY-04 metering.signal_dbm is absent)");
            }
        }
        // Transmit sensors never produce a message, only a diagnostic.
        if (input.TxSensorsEnabled)
            diagnostics.Add("TCI tx_sensors_dbm is rejected: no LORVOLIA-wide forward-power contract exists");
    }
}
