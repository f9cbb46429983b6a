/*
 * Turns a parsed TCI statement into a resolution for the runtime: a device write, a readback, a
 * rejection or an unknown result. Resolve first checks the unsupported table, then dispatches on
 * the exact command name to one writer. Each writer follows the same pattern: check that the
 * receiver argument is 0, treat a missing value as a Read on a reply channel, parse the value,
 * then build a Write through the shared helpers. The class holds no mutable state; the only static
 * field is a lookup table that is filled once and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// The TCI command translation layer: maps each incoming command to the device
/// command handed to the runtime. Commands in the unsupported table are rejected
/// with their reason; unrecognised commands resolve as unknown.
/// </summary>
public static class TciCommandMap
{
    /// <summary>
    /// Lookup here ignores case, while the dispatch in Resolve compares with ==, which is ordinal
    /// and case-sensitive. A command in this table is rejected whatever its casing; other commands
    /// must match their exact casing to reach a writer. Several keys share one reason string.
    /// </summary>
    private static readonly Dictionary<string, string> Unsupported =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [LookupCache.ce(1174700631)] = LookupCache.ce(1174700653),
            [LookupCache.ce(1174700966)] = LookupCache.ce(1174700989),
            [LookupCache.ce(1174701046)] = LookupCache.ce(1174700807),
            [LookupCache.ce(1174700857)] = LookupCache.ce(1174700807),
            [LookupCache.ce(1174700875)] = LookupCache.ce(1174700807),
            [LookupCache.ce(1174700887)] = LookupCache.ce(1174700908),
            [LookupCache.ce(1174700189)] = LookupCache.ce(1174700908),
            [LookupCache.ce(1174700203)] = LookupCache.ce(1174700908),
            [LookupCache.ce(1174700218)] = LookupCache.ce(1174700238),
            [LookupCache.ce(1174700276)] = LookupCache.ce(1174700238),
        };

    /// <summary>
    /// Resolves a plain-text command against the receiver's channel list.
    /// </summary>
    public static TciCommandResolution Resolve(TciStatement statement, IReadOnlyList<string> channels,
        bool txAudioAvailable = false)
    {
        // With an empty channel list, TryChannel fails for every index, so channel commands are
        // rejected.
        channels ??= Array.Empty<string>();
        // Null arguments become an empty list, so writers that expect a receiver argument reject,
        // and PositiveValueWrite treats the statement as a readback.
        var args = statement.Arguments ?? Array.Empty<string>();

        // This check runs before the dispatch, so a command listed here is rejected even if a
        // writer below handles the same name.
        if (Unsupported.TryGetValue(statement.Command, out var reason))
            return Reject(reason);

        var command = statement.Command;
        if (command == LookupCache.ce(1174708354))
            return VfoWrite(args, channels);
        if (command == LookupCache.ce(1174700035))
            return ModeWrite(args);
        if (command == LookupCache.ce(1174715143))
            return TrxWrite(args, txAudioAvailable);
        if (command == LookupCache.ce(1174700142))
            return TuneWrite(args);
        // The three enable commands share EnableWrite and differ only in the device command. Each
        // reply channel is the incoming command name itself.
        if (command == LookupCache.ce(1174707381))
            return EnableWrite(args, LookupCache.ce(1174700478), LookupCache.ce(1174707381));
        if (command == LookupCache.ce(1174700050))
            return EnableWrite(args, LookupCache.ce(1174700495), LookupCache.ce(1174700050));
        if (command == LookupCache.ce(1174700080))
            return EnableWrite(args, LookupCache.ce(1174700482), LookupCache.ce(1174700080));
        // These two offset commands send the same device commands as the second and third enable
        // commands. An offset write therefore also switches that feature on.
        if (command == LookupCache.ce(1174700065))
            return OffsetWrite(args, LookupCache.ce(1174700495), LookupCache.ce(1174700065));
        if (command == LookupCache.ce(1174700127))
            return OffsetWrite(args, LookupCache.ce(1174700482), LookupCache.ce(1174700127));
        if (command == LookupCache.ce(1174700152))
            return ChannelEnableWrite(args, channels);
        if (command == LookupCache.ce(1174700416))
            return PositiveValueWrite(args);
        // These two commands are always rejected with one shared reason, whatever their arguments.
        if (command == LookupCache.ce(1174700458) || command == LookupCache.ce(1174700131))
            return Reject(LookupCache.ce(1174700501));

        // Unknown carries no device command and no reply channel. Its fixed message goes in the
        // reason slot.
        return new TciCommandResolution(TciCommandOutcome.Unknown, null, null, null, LookupCache.ce(1174700326), false);
    }

    // ---- writers -----------------------------------------------------------

    private static TciCommandResolution TuneWrite(IReadOnlyList<string> args)
    {
        if (!IsReceiverZero(args, 0))
            return Reject(LookupCache.ce(1174712574));
        if (args.Count < 2)
            return Reject(LookupCache.ce(1174700374));
        if (!TryBool(args[1], out var on))
            return Reject(LookupCache.ce(1174712360) + args[1] + LookupCache.ce(1174701701));
        // Uses the same device command, parameter key and reply channel as an ordinary transmit
        // write in TrxWrite. Clients therefore see the tune result on the transmit reply channel.
        return Write(LookupCache.ce(1174715165),
            new Dictionary<string, object> { [LookupCache.ce(1174715152)] = on },
            LookupCache.ce(1174715143), false);
    }

    /// <summary>
    /// Frequency write on a channel: <c>&lt;receiver&gt;,&lt;channel&gt;[,&lt;hz&gt;]</c>;
    /// without a frequency it is a readback of that channel.
    /// </summary>
    private static TciCommandResolution VfoWrite(IReadOnlyList<string> args, IReadOnlyList<string> channels)
    {
        // A bad receiver, a missing channel or an out-of-range channel index all give the same
        // rejection reason.
        if (!IsReceiverZero(args, 0) || args.Count < 2 || !TryChannel(args[1], channels, out var index, out var channel))
            return Reject(LookupCache.ce(1174701759));

        // The reply channel is a prefix followed by the channel index, so channel 1 replies on
        // prefix + "1".
        if (args.Count < 3)
            return new TciCommandResolution(TciCommandOutcome.Read, null, null,
                $"{LookupCache.ce(1174701793)}{index}", null, false);

        // The frequency is parsed as a long, so values above int.MaxValue are accepted. Zero and
        // negative values are rejected: "0" or "-5" fail, "14074000" passes.
        if (!long.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hz) || hz <= 0)
            return Reject(LookupCache.ce(1174712360) + args[2] + LookupCache.ce(1174701814));

        // The channel is passed by its name from the channel list, not by its index.
        return Write(LookupCache.ce(1174701588),
            new Dictionary<string, object>
            {
                [LookupCache.ce(1174701601)] = hz,
                [LookupCache.ce(1174708354)] = channel,
            },
            $"{LookupCache.ce(1174701793)}{index}", false);
    }

    private static TciCommandResolution ModeWrite(IReadOnlyList<string> args)
    {
        if (!IsReceiverZero(args, 0))
            return Reject(LookupCache.ce(1174712574));
        if (args.Count < 2)
            return new TciCommandResolution(TciCommandOutcome.Read, null, null, LookupCache.ce(1174700035), null, false);
        // The client's mode string is converted to canonical form through TciModeMap. Only that
        // canonical value reaches the device.
        if (!TciModeMap.TryToCanonical(args[1], out var canonical))
            return Reject(LookupCache.ce(1174712360) + args[1] + LookupCache.ce(1174701617));
        return Write(LookupCache.ce(1174715381),
            new Dictionary<string, object> { [LookupCache.ce(1174701666)] = canonical },
            LookupCache.ce(1174700035), false);
    }

    /// <summary>
    /// Transmit on/off; a transmit request that asks for streamed audio needs an
    /// available transmit-audio device.
    /// </summary>
    private static TciCommandResolution TrxWrite(IReadOnlyList<string> args, bool txAudioAvailable)
    {
        if (!IsReceiverZero(args, 0))
            return Reject(LookupCache.ce(1174712574));
        if (args.Count < 2)
            return new TciCommandResolution(TciCommandOutcome.Read, null, null, LookupCache.ce(1174715143), null, false);
        if (!TryBool(args[1], out var on))
            return Reject(LookupCache.ce(1174712360) + args[1] + LookupCache.ce(1174701687));

        // The streamed-audio branch is taken only when transmit is on and a third argument matches
        // the audio token, ignoring case. Transmit-off with extra arguments falls through to the
        // plain write below.
        if (on && args.Count > 2 &&
            string.Equals(args[2], LookupCache.ce(1174713481), StringComparison.OrdinalIgnoreCase))
        {
            // A streamed-audio transmit request with no transmit-audio device is rejected instead
            // of being downgraded to plain transmit.
            if (!txAudioAvailable)
                return Reject(LookupCache.ce(1174701975));
            // This is the only place in the class that sets the txAudio flag of a resolution to
            // true.
            return Write(LookupCache.ce(1174715165),
                new Dictionary<string, object> { [LookupCache.ce(1174715152)] = true },
                LookupCache.ce(1174715143), true);
        }

        return Write(LookupCache.ce(1174715165),
            new Dictionary<string, object> { [LookupCache.ce(1174715152)] = on },
            LookupCache.ce(1174715143), false);
    }

    /// <summary>
    /// A boolean enable write: either a lone <c>&lt;value&gt;</c> or
    /// <c>&lt;receiver&gt;[,&lt;value&gt;]</c>; without a value it is a readback.
    /// </summary>
    private static TciCommandResolution EnableWrite(IReadOnlyList<string> args, string catCommand, string replyChannel)
    {
        // If the single argument is a boolean token, it is taken as the value. Otherwise it is
        // read as a receiver index below, so a lone receiver 0 becomes a readback.
        if (args.Count == 1 && TryBool(args[0], out var lone))
            return Write(catCommand,
                new Dictionary<string, object> { [LookupCache.ce(1174715152)] = lone },
                replyChannel, false);

        if (!IsReceiverZero(args, 0))
            return Reject(LookupCache.ce(1174712574));
        if (args.Count < 2)
            return new TciCommandResolution(TciCommandOutcome.Read, null, null, replyChannel, null, false);
        if (!TryBool(args[1], out var on))
            return Reject(LookupCache.ce(1174712360) + args[1] + LookupCache.ce(1174701915));
        return Write(catCommand,
            new Dictionary<string, object> { [LookupCache.ce(1174715152)] = on },
            replyChannel, false);
    }

    /// <summary>
    /// An offset write <c>&lt;receiver&gt;[,&lt;hz&gt;]</c>: enables the feature and sets its offset.
    /// </summary>
    private static TciCommandResolution OffsetWrite(IReadOnlyList<string> args, string catCommand, string replyChannel)
    {
        if (!IsReceiverZero(args, 0))
            return Reject(LookupCache.ce(1174712574));
        if (args.Count < 2)
            return new TciCommandResolution(TciCommandOutcome.Read, null, null, replyChannel, null, false);
        // Unlike the frequency in VfoWrite, the offset is an int that may be zero or negative.
        if (!int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset))
            return Reject(LookupCache.ce(1174712360) + args[1] + LookupCache.ce(1174701945));
        // The enable flag is always sent as true next to the offset, so writing an offset switches
        // the feature on.
        return Write(catCommand,
            new Dictionary<string, object>
            {
                [LookupCache.ce(1174715152)] = true,
                [LookupCache.ce(1174701210)] = offset,
            },
            replyChannel, false);
    }

    /// <summary>
    /// Enables a secondary channel (<c>&lt;receiver&gt;,&lt;channel&gt;[,&lt;enable&gt;]</c>);
    /// disabling falls back to the first channel. Channel 0 cannot be toggled.
    /// </summary>
    private static TciCommandResolution ChannelEnableWrite(IReadOnlyList<string> args, IReadOnlyList<string> channels)
    {
        if (!IsReceiverZero(args, 0) || args.Count < 2 || !TryChannel(args[1], channels, out var index, out var channel))
            return Reject(LookupCache.ce(1174701759));
        // Channel 0 is rejected before the readback check, so reading channel 0 is refused too.
        if (index == 0)
            return Reject(LookupCache.ce(1174701229));

        if (args.Count < 3)
            return new TciCommandResolution(TciCommandOutcome.Read, null, null,
                $"{LookupCache.ce(1174701289)}{index}", null, false);

        if (!TryBool(args[2], out var enabled))
            return Reject(LookupCache.ce(1174712360) + args[2] + LookupCache.ce(1174701915));

        // Disabling selects channels[0]. Because TryChannel accepted an index above 0, the list
        // has at least two entries, so this index is in range.
        return Write(LookupCache.ce(1174708480),
            new Dictionary<string, object> { [LookupCache.ce(1174708354)] = enabled ? channel : channels[0] },
            $"{LookupCache.ce(1174701289)}{index}", false);
    }

    /// <summary>A single positive integer write; without a value it is a readback.</summary>
    private static TciCommandResolution PositiveValueWrite(IReadOnlyList<string> args)
    {
        // Takes no receiver argument. Both a missing argument and an empty first argument count as
        // a readback.
        if (args.Count < 1 || args[0].Length == 0)
            return new TciCommandResolution(TciCommandOutcome.Read, null, null, LookupCache.ce(1174700416), null, false);
        // Zero and negative values are rejected, for example "0" or "-3"; "2" is accepted.
        if (!int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value <= 0)
            return Reject(LookupCache.ce(1174712360) + args[0] + LookupCache.ce(1174701296));
        return Write(LookupCache.ce(1174701100),
            new Dictionary<string, object> { [LookupCache.ce(1174701115)] = value },
            LookupCache.ce(1174700416), false);
    }

    // ---- helpers -----------------------------------------------------------

    private static TciCommandResolution Write(string catCommand, Dictionary<string, object> parameters,
        string replyChannel, bool txAudio) =>
        new(TciCommandOutcome.Write, catCommand, parameters, replyChannel, null, txAudio);

    /// <summary>
    /// A rejection carries only the reason. It has no device command, no parameters, no reply
    /// channel and txAudio set to false.
    /// </summary>
    private static TciCommandResolution Reject(string reason) =>
        new(TciCommandOutcome.Rejected, null, null, null, reason, false);

    /// <summary>
    /// Returns false when the argument is absent. Because NumberStyles.Integer allows surrounding
    /// whitespace and a leading sign, " 0", "+0" and "00" all count as receiver 0.
    /// </summary>
    private static bool IsReceiverZero(IReadOnlyList<string> args, int position) =>
        args.Count > position
        && int.TryParse(args[position], NumberStyles.Integer, CultureInfo.InvariantCulture, out var receiver)
        && receiver == 0;

    private static bool TryChannel(string arg, IReadOnlyList<string> channels, out int index, out string channel)
    {
        // The out parameter must be set before the early return; callers read channel only when
        // the method returns true.
        channel = string.Empty;
        // An index equal to channels.Count is out of range: with two channels, only 0 and 1 pass.
        if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
            || index < 0 || index >= channels.Count)
            return false;
        channel = channels[index];
        return true;
    }

    /// <summary>
    /// Matches exactly two tokens, ignoring case. Any other input, including an empty string,
    /// returns false with value set to false.
    /// </summary>
    private static bool TryBool(string arg, out bool value)
    {
        if (string.Equals(arg, LookupCache.ce(1174708072), StringComparison.OrdinalIgnoreCase))
        {
            value = true;
            return true;
        }
        if (string.Equals(arg, LookupCache.ce(1174701105), StringComparison.OrdinalIgnoreCase))
        {
            value = false;
            return true;
        }
        value = false;
        return false;
    }
}
