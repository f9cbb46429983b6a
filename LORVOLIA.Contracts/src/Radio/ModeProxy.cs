/*
 * Maps an operating-mode constant to an ordered array of mode names, always starting with the
 * requested mode and then listing fallbacks such as the matching data mode or base sideband.
 * Matching is exact and case-sensitive against the OperatingModes constants, so spellings that
 * have not been normalized fall through to the default arm.
 */
namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// Resolves canonical mode names to ordered lists of mode strings
    /// for fallback attempts.
    /// </summary>
    public static class ModeProxy
    {
        /// <summary>
        /// Resolves a canonical mode name to the ordered list of candidate
        /// names to try.
        /// </summary>
        public static string[] ResolveCandidates(string canonicalMode)
        {
            // Each arm builds a new array. For example, FT8 yields FT8, DATA-USB, USB, and CW-R
            // yields CW-R, CW, LSB. Modes without an arm, including DATA-FM-N, UNKNOWN and a
            // lowercase "ft8", yield a one-element array holding the input. A null argument
            // matches no constant and yields an array holding null.
            return canonicalMode switch
            {
                OperatingModes.USB => [OperatingModes.USB],
                OperatingModes.LSB => [OperatingModes.LSB],
                OperatingModes.CW => [OperatingModes.CW, OperatingModes.USB],
                OperatingModes.CW_R => [OperatingModes.CW_R, OperatingModes.CW, OperatingModes.LSB],
                OperatingModes.AM => [OperatingModes.AM, OperatingModes.AM_N],
                OperatingModes.AM_N => [OperatingModes.AM_N, OperatingModes.AM],
                OperatingModes.FM => [OperatingModes.FM, OperatingModes.FM_N],
                OperatingModes.FM_N => [OperatingModes.FM_N, OperatingModes.FM],
                OperatingModes.RTTY => [OperatingModes.RTTY, OperatingModes.LSB],
                OperatingModes.RTTY_R => [OperatingModes.RTTY_R, OperatingModes.LSB],
                OperatingModes.RTTY_LSB => [OperatingModes.RTTY_LSB, OperatingModes.LSB],
                OperatingModes.RTTY_USB => [OperatingModes.RTTY_USB, OperatingModes.USB],
                OperatingModes.PSK => [OperatingModes.PSK, OperatingModes.DATA_USB, OperatingModes.USB],
                OperatingModes.C4FM => [OperatingModes.C4FM, OperatingModes.FM],
                OperatingModes.DV => [OperatingModes.DV, OperatingModes.FM],
                OperatingModes.FT8 => [OperatingModes.FT8, OperatingModes.DATA_USB, OperatingModes.USB],
                OperatingModes.FT4 => [OperatingModes.FT4, OperatingModes.DATA_USB, OperatingModes.USB],
                OperatingModes.DATA_USB => [OperatingModes.DATA_USB, OperatingModes.USB],
                OperatingModes.DATA_LSB => [OperatingModes.DATA_LSB, OperatingModes.LSB],
                OperatingModes.DATA_FM => [OperatingModes.DATA_FM, OperatingModes.FM],
                OperatingModes.DATA_AM => [OperatingModes.DATA_AM, OperatingModes.AM],
                _ => [canonicalMode],
            };
        }
    }
}
