using System.Globalization;

namespace LORVOLIA.Emulation.Hamlib;

public static partial class RigctlProtocol
{
    /// <summary>Hamlib's name for upper sideband, the mode reported when the radio's mode has no Hamlib name.</summary>
    public const string ModeUsb = "USB";

    /// <summary>Hamlib's VFO names.</summary>
    public const string VfoA = "VFOA";
    public const string VfoB = "VFOB";

    /// <summary>Hamlib has no name for both VFOs; dual watch is reported as the main receiver.</summary>
    public const string VfoDw = "Main";

    /// <summary>The Hamlib mode names that the <c>dump_state</c> mode mask knows.</summary>
    internal static IEnumerable<string> ModeNames => HamlibModeBits.Keys;

    /// <summary>
    /// One <c>dump_state</c> frequency-range line as Hamlib reads it: start and end in Hz, the mode mask (hex),
    /// low and high power in mW (-1: none given), the VFO mask and the antenna mask (hex).
    /// </summary>
    private static string FormatRange(long minHz, long maxHz, long modesMask, long vfoMask) =>
        string.Format(CultureInfo.InvariantCulture, "{0} {1} 0x{2:x} -1 -1 0x{3:x} 0x0\n", minHz, maxHz, modesMask, vfoMask);

    /// <summary>A transmit range: the rig's power limits are not known, so it reads like a receive range.</summary>
    private static string FormatTxRange(long minHz, long maxHz, long modesMask, long vfoMask) => FormatRange(minHz, maxHz, modesMask, vfoMask);
}
