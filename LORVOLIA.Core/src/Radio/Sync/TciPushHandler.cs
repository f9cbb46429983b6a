/*
 * Turns TCI push commands that the handbook does not define into radio-state updates. Handle
 * upper-cases the command, checks the argument count and, for most commands, that the first
 * argument names this adapter's TRX (a missing or non-numeric first argument counts as TRX 0). It
 * then parses the numeric fields with the invariant culture and hands a state-update delegate to
 * the host's UpdateState. A message that fails any check is dropped without logging, and an
 * exception thrown while handling one is caught and logged as a warning.
 */
using LORVOLIA.Contracts.Radio;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Protocol-specific push-message processor for TCI-based radios.
/// Called from <see cref="PushSyncStrategy"/> for every arriving command that
/// the handbook's push notifications do not define.
/// </summary>
internal sealed partial class TciPushHandler : IPushComputedHandler
{
    private readonly IPushHost _host;

    public TciPushHandler(IPushHost host) => _host = host;

    // ─────────────────────────────────────────────────────────────
    //  Public dispatch
    // ─────────────────────────────────────────────────────────────

    public void Handle(string command, string[] args, int ourTrx)
    {
        var id = _host.RadioId;
        try
        {
            switch (command.ToUpperInvariant())
            {
                // The channel is looked up by value in the handbook's VFO map, which yields the
                // VFO name. Example: "0,1,14074000" with a map entry B → "1" sets VFO B to
                // 14074000 Hz. A channel with no entry gives no name, and the message is dropped.
                case "VFO":
                    // vfo:trx,channel,frequency tunes the VFO whose handbook code is the channel;
                    // the active VFO stays as it is.
                    if (args.Length >= 3 && ParseTrx(args) == ourTrx && long.TryParse(args[2], out var hz)
                        && _host.Handbook.VfoMap.FirstOrDefault(v => v.Value == args[1]).Key is { } vfoName)
                    {
                        _host.UpdateState(s => s.WithVfo(vfoName, vfo => vfo.Frequency = hz));
                    }
                    break;

                case "MODULATION":
                    if (args.Length >= 2 && ParseTrx(args) == ourTrx)
                    {
                        // MapMode falls back to the raw wire token, so a mode missing from the
                        // reverse map still reaches state unchanged.
                        var mode = MapMode(args[1]);
                        _host.UpdateState(s => ApplyMode(s, mode));
                    }
                    break;

                case "RX_CHANNEL_SENSORS":
                    if (args.Length >= 3 && ParseTrx(args) == ourTrx)
                    {
                        var channel = args[1];
                        if (double.TryParse(args[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var channelDbm))
                        {
                            // Both the raw dBm and the derived 0-255 level are passed on. Example:
                            // -73 dBm gives (-73 + 127) * 2 = 108. Readings at or below -127 dBm
                            // clamp to 0, and readings above 0.5 dBm clamp to 255.
                            var level = DbmToMeterLevel(channelDbm);
                            _host.UpdateState(s => ApplyChannelSignal(s, channel, channelDbm, level));
                        }
                    }
                    break;

                // These two commands share one layout, trx then dBm, and go through the same
                // signal-level update.
                case "RX_SENSORS":
                case "RX_SMETER":
                    if (args.Length >= 2 && ParseTrx(args) == ourTrx
                        && double.TryParse(args[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var dbm))
                    {
                        _host.UpdateState(s => ApplySignalLevel(s, dbm));
                    }
                    break;

                case "TX_SENSORS":
                    // Five arguments are required, but only index 2 (power) and index 4 (SWR) are
                    // read.
                    if (args.Length >= 5 && ParseTrx(args) == ourTrx)
                    {
                        // Power and SWR are parsed independently, so one unparsable value becomes
                        // null without discarding the other.
                        double? power = double.TryParse(args[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedPower)
                            ? parsedPower
                            : null;
                        double? swr = double.TryParse(args[4], NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedSwr)
                            ? parsedSwr
                            : null;
                        // State is updated only when at least one of the two readings parsed.
                        if (power.HasValue || swr.HasValue)
                        {
                            _host.UpdateState(s => ApplyTxSensors(s, power, swr));
                        }
                    }
                    break;

                case "VOLUME":
                    if (args.Length >= 2 && ParseTrx(args) == ourTrx
                        && double.TryParse(args[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var volume))
                    {
                        _host.UpdateState(s => ApplyVolume(s, volume));
                    }
                    break;

                // MONITOR_VOLUME carries no TRX argument, so its value is args[0] and it applies
                // whatever ourTrx is.
                case "MONITOR_VOLUME":
                    if (args.Length >= 1
                        && double.TryParse(args[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var monitorVolume))
                    {
                        _host.UpdateState(s => ApplyMonitorVolume(s, monitorVolume));
                    }
                    break;

                case "DRIVE":
                    if (args.Length >= 2 && ParseTrx(args) == ourTrx
                        && double.TryParse(args[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var drive))
                    {
                        _host.UpdateState(s => ApplyDrive(s, drive));
                    }
                    break;

                case "RX_CHANNEL_ENABLE":
                    if (args.Length >= 3 && ParseTrx(args) == ourTrx)
                    {
                        var enabledChannel = args.Length > 1 ? args[1] : "0";
                        // Only "on", in any letter case, enables the channel; any other token
                        // disables it.
                        var enabled = args[2].Equals("on", StringComparison.OrdinalIgnoreCase);
                        _host.UpdateState(s => ApplyChannelEnabled(s, enabledChannel, enabled));
                    }
                    break;

                case "RX_FILTER_BAND":
                    if (args.Length >= 3 && ParseTrx(args) == ourTrx
                        && int.TryParse(args[1], out var low)
                        && int.TryParse(args[2], out var high))
                    {
                        // Math.Abs makes the width independent of edge order. Example: -2800,-200
                        // and 200,2800 both give 2600.
                        var width = Math.Abs(high - low);
                        _host.UpdateState(s => ApplyFilterWidth(s, width));
                    }
                    break;

                case "CW_MACROS_SPEED":
                    // CW speed has no TRX argument, and zero or negative speeds are ignored.
                    if (args.Length >= 1 && int.TryParse(args[0], out var speed) && speed > 0)
                    {
                        _host.UpdateState(s => ApplyCwSpeed(s, speed));
                    }
                    break;

                // CW macros are consumed here with only a debug log, and no state changes.
                case "CW_MACROS":
                    _host.Logger.LogDebug("[{Id}] TCI CW macros message ignored", id);
                    break;

                case "VFO_LOCK":
                    if (args.Length >= 2 && ParseTrx(args) == ourTrx)
                    {
                        // Only "on", in any letter case, means locked; the raw token is logged
                        // next to the result for comparison.
                        var locked = args[1].Equals("on", StringComparison.OrdinalIgnoreCase);
                        _host.UpdateState(s => ApplyVfoLock(s, locked));
                        _host.Logger.LogDebug(
                            "[{Id}] TCI VFO lock trx={Trx} raw='{Raw}' → {Locked}",
                            id, ourTrx, args[1], locked);
                    }
                    break;

                // READY and START are logged and change no state.
                case "READY":
                case "START":
                    _host.Logger.LogDebug("[{Id}] TCI {Command} received", id, command);
                    break;

                default:
                    // The arguments are joined with commas so the whole message shows in the trace
                    // log.
                    _host.Logger.LogTrace(
                        "[{Id}] TCI push (unknown to handbook handler): '{Command}' args=[{Args}]",
                        id, command, string.Join(",", args));
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception is logged with the command, so a malformed message is skipped without
            // reaching the caller.
            _host.Logger.LogWarning(ex,
                "[{Id}] TCI push handler threw on '{Command}'",
                id, command);
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  Parsing helpers
    // ─────────────────────────────────────────────────────────────

    private static int ParseTrx(string[] args) =>
        args.Length > 0 && int.TryParse(args[0], out var r) ? r : 0;

    /// <summary>
    /// Translate a wire mode token through the handbook's reverse mode map;
    /// unknown tokens pass through unchanged.
    /// </summary>
    private string MapMode(string wireMode) =>
        _host.Handbook.ReverseModeMap.TryGetValue(wireMode, out var mode) ? mode : wireMode;

    /// <summary>
    /// Convert a dBm reading to a 0-255 meter level: (dBm + 127) * 2,
    /// clamped to the range.
    /// </summary>
    private static int DbmToMeterLevel(double dbm) =>
        (int)Math.Max(0, Math.Min(255, (dbm + 127) * 2.0));
}
