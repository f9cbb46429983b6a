using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVOLIA.Emulation.Hamlib;

/// <summary>Pure helpers for the rigctld text protocol: request parsing, reply codes and the <c>dump_state</c> body.</summary>
public static partial class RigctlProtocol
{
    /// <summary>Hamlib's <c>RIG_OK</c>. Emitted on every successful reply via <see cref="FormatReport"/>.</summary>
    public const int Ok = 0;
    /// <summary>Hamlib's <c>RIG_EINVAL</c>. Caller passed an unparseable / out-of-range argument.</summary>
    public const int InvalidParam = -1;
    /// <summary>Hamlib's <c>RIG_EIO</c>. The transport has been shut down or the device has faulted past a retry budget.</summary>
    public const int IoError = -6;
    /// <summary>Hamlib's <c>RIG_ETIMEOUT</c>. The expected reply did not arrive before the per-command deadline.</summary>
    public const int Timeout = -8;
    /// <summary>Hamlib's <c>RIG_ENIMPL</c>. The rig (or the emulator) does not implement this command/feature.</summary>
    public const int NotAvailable = -11;

    /// <summary>Hamlib mode-name → bit-value mapping for the <c>dump_state</c> mode mask.</summary>
    private static readonly IReadOnlyDictionary<string, long> HamlibModeBits =
        new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["AM"] = 0x00000001L,
            ["CW"] = 0x00000002L,
            ["USB"] = 0x00000004L,
            ["LSB"] = 0x00000008L,
            ["RTTY"] = 0x00000010L,
            ["FM"] = 0x00000020L,
            ["WFM"] = 0x00000040L,
            ["ECSSUSB"] = 0x00002000L,
            ["ECSSLSB"] = 0x00004000L,
            ["CWR"] = 0x00000080L,
            ["RTTYR"] = 0x00000100L,
        };

    /// <summary>Splits a request line into its verb and arguments. A leading extended-mode char (<c>+</c> <c>,</c>
    /// <c>;</c> <c>|</c>) is stripped and recorded separately; the rest is split on whitespace.</summary>
    public static RigctlRequest Parse(string line)
    {
        var trimmed = (line ?? string.Empty).Trim();
        char? separator = null;

        // Only one leading extended-mode char is stripped; a second one stays as part of the verb.
        if (trimmed.Length > 0 && trimmed[0] is '+' or ',' or ';' or '|')
        {
            separator = trimmed[0];
            trimmed = trimmed[1..].TrimStart();
        }

        if (trimmed.Length == 0)
        {
            // A blank line, or one holding only the extended-mode char, gives an empty verb, so
            // callers must not index Args or assume a verb is present.
            return new RigctlRequest(string.Empty, System.Array.Empty<string>(), line ?? string.Empty, separator);
        }

        // Splitting on a null separator array splits on any whitespace, and dropping empty entries
        // collapses runs of spaces and tabs, so "F  14074000" still yields two tokens.
        var parts = trimmed.Split(default(char[]?), System.StringSplitOptions.RemoveEmptyEntries);
        var verb = parts[0];
        var args = parts.Length > 1 ? parts[1..] : System.Array.Empty<string>();
        return new RigctlRequest(verb, args, line ?? string.Empty, separator);
    }

    /// <summary>Wraps a numeric code in the standard <c>RPRT</c> envelope.</summary>
    /// <param name="code">Numeric code; see <see cref="Ok"/>, <see cref="IoError"/> etc.</param>
    public static string FormatReport(int code) => "RPRT " + code.ToString(CultureInfo.InvariantCulture);

    /// <summary>Normalises a caller-supplied VFO token to the canonical uppercase form (<c>VFOA</c>/<c>VFOB</c>/<c>VFOC</c>).
    /// Returns false and <c>VFOA</c> for a null or unknown token.</summary>
    public static bool TryParseVfoToken(string? token, out string vfo)
    {
        // Matching is case-insensitive because the token is upper-cased with the invariant culture
        // first; a null token falls to the default branch.
        switch (token?.ToUpperInvariant())
        {
            // The memory tokens map asymmetrically: RIG_VFO_MEM becomes VFOA while MEM becomes
            // VFOB.
            case "VFOA" or "RIG_VFO_A" or "A" or "RIG_VFO_MEM":
                vfo = "VFOA";
                return true;
            case "VFOB" or "RIG_VFO_B" or "B" or "MEM":
                vfo = "VFOB";
                return true;
            case "VFOC" or "RIG_VFO_C" or "C":
                vfo = "VFOC";
                return true;
            default:
                // VFOA is written even on failure so the out value is always usable, but callers
                // must check the return value before trusting it.
                vfo = "VFOA";
                return false;
        }
    }

    /// <summary>Encode a numeric value for emission. Format provider hardcoded to invariant for wire
    /// determinism.</summary>
    public static string Value(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Encode a string response (mode, vfo, split state). Returned verbatim.</summary>
    public static string Value(string value) => value;

    /// <summary>Build the body of a <c>dump_state</c> response from the rig's capabilities.</summary>
    public static string BuildDumpState(RigCapabilities caps, bool includeExtended = false)
    {
        var modesMask = ModesBitmask(caps.HamlibModes);
        // Bit 0x01 stands for VFO A alone; 0x03 adds VFO B. For example, a rig with HasVfoB gets 3
        // in every range line.
        var vfoMask = caps.HasVfoB ? 0x03L : 0x01L;

        var body = new StringBuilder();
        // The first line of the body depends on includeExtended: it is 1 when the extended block
        // is appended and 0 otherwise.
        body.Append(includeExtended ? "1\n" : "0\n");

        body.Append("0\n");
        body.Append("0\n");

        body.Append(FormatRange(caps.RxMinHz, caps.RxMaxHz, modesMask, vfoMask));
        // The all-zero line closes each range list, so the RX list ends before the TX list starts.
        body.Append("0 0 0 0 0 0 0\n");

        body.Append(FormatTxRange(caps.TxMinHz, caps.TxMaxHz, modesMask, vfoMask));
        body.Append("0 0 0 0 0 0 0\n");

        // The tuning-step entry pairs the mode mask with a fixed VFO field of 1 instead of
        // vfoMask.
        body.Append(FormatZeroMask(modesMask, 1L));
        body.Append("0 0\n");
        body.Append("0 0\n");

        body.Append("1\n");
        body.Append("1\n");
        body.Append("1\n");
        body.Append("1\n");
        body.Append('\n');
        body.Append('\n');
        body.Append("1\n");
        body.Append("1\n");

        // X8 pads to at least eight hex digits but does not cut off; the meter bits at 1<<32 and
        // 1<<39 give longer values, for example 0x8000000000.
        body.Append(string.Format(CultureInfo.InvariantCulture, "0x{0:X8}\n", LevelsBitmask(caps)));
        body.Append("1\n");
        body.Append("1\n");
        body.Append("1\n");

        if (includeExtended)
        {
            AppendExtended(body, caps);
        }

        return body.ToString();
    }

    private static void AppendExtended(StringBuilder body, RigCapabilities caps)
    {
        long tm = 0;
        if (caps.TargetableFrequency) tm |= 0x1L;
        if (caps.TargetableMode) tm |= 0x2L;

        long hasTune = caps.SupportsTune ? 0x800L : 0L;
        // has_tune reports only one bit, 0x800, or zero; no other tune capability is encoded.
        body.Append(string.Format(CultureInfo.InvariantCulture, "has_tune=0x{0:X8}\n", hasTune));
        body.Append(string.Format(CultureInfo.InvariantCulture, "targetable_mask=0x{0:X8}\n", tm));
        body.Append("vers=lorvolia emulator 0.1\n");
        body.Append("vfodev=0\n");
        // Selecting and reading the VFO is offered where there is a second VFO to select.
        var hasVfo = caps.HasVfoB ? 1 : 0;
        body.Append($"has_set_vfo=0x{hasVfo}\n");
        body.Append($"has_get_vfo=0x{hasVfo}\n");
        // The done line ends the extended block, so any new extended fields must be added before
        // it.
        body.Append("done\n");
    }

    private static string FormatZeroMask(long modesMask, long vfoMask)
    {
        return string.Format(CultureInfo.InvariantCulture, "0x{0:x} {1}\n", modesMask, vfoMask);
    }

    /// <summary>Deterministic set_level bitmask derived from <see cref="RigCapabilities"/>'s SupportsXxxLevel
    /// properties.</summary>
    public static long LevelsBitmask(RigCapabilities caps)
    {
        long bits = 0;
        if (caps.SupportsStrengthLevel) bits |= 1L << 30; // RIG_LEVEL_STRENGTH = 0x40000000
        if (caps.SupportsSwrLevel) bits |= 1L << 28; // RIG_LEVEL_SWR = 0x10000000
        if (caps.SupportsRfPowerLevel) bits |= 1L << 12; // RIG_LEVEL_RFPOWER = 0x00001000
        if (caps.SupportsRfPowerMeterLevel) bits |= 1L << 32; // RIG_LEVEL_RFPOWER_METER = 0x100000000
        if (caps.SupportsRfPowerMeterWattsLevel) bits |= 1L << 39; // RIG_LEVEL_RFPOWER_METER_WATTS = 0x8000000000
        return bits;
    }

    /// <summary>The Hamlib mode bitmask for the strings the rig advertises. Unknown mode names are silently
    /// dropped.</summary>
    public static long ModesBitmask(IEnumerable<string> hamlibModes)
    {
        long mask = 0;
        // A null sequence yields an empty mask of 0, not an exception.
        foreach (var mode in hamlibModes ?? Enumerable.Empty<string>())
        {
            // Lookup ignores case, so "usb" and "USB" set the same bit; duplicate names just set
            // the same bit again.
            if (mode is not null && HamlibModeBits.TryGetValue(mode, out var bit))
            {
                mask |= bit;
            }
        }
        return mask;
    }
}
