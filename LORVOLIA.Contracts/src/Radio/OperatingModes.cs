namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// Backend-agnostic operating mode constants.
    /// </summary>
    public static class OperatingModes
    {
        /// <summary>Mode could not be determined</summary>
        public const string Unknown = "UNKNOWN";
        /// <summary>Lower Sideband - phone ops below 10 MHz</summary>
        public const string LSB = "LSB";
        /// <summary>Upper Sideband - phone ops above 10 MHz</summary>
        public const string USB = "USB";
        /// <summary>Continuous Wave (Morse code)</summary>
        public const string CW = "CW";
        /// <summary>Continuous Wave Reverse</summary>
        public const string CW_R = "CW-R";
        /// <summary>Amplitude Modulation</summary>
        public const string AM = "AM";
        /// <summary>AM Narrow</summary>
        public const string AM_N = "AM-N";
        /// <summary>Frequency Modulation</summary>
        public const string FM = "FM";
        /// <summary>FM Narrow</summary>
        public const string FM_N = "FM-N";
        /// <summary>Radio Teletype (FSK)</summary>
        public const string RTTY = "RTTY";
        /// <summary>RTTY Reverse</summary>
        public const string RTTY_R = "RTTY-R";
        /// <summary>RTTY on Lower Sideband</summary>
        public const string RTTY_LSB = "RTTY-LSB";
        /// <summary>RTTY on Upper Sideband</summary>
        public const string RTTY_USB = "RTTY-USB";
        /// <summary>Phase Shift Keying (generic)</summary>
        public const string PSK = "PSK";
        /// <summary>FT8 digital mode</summary>
        public const string FT8 = "FT8";
        /// <summary>FT4 digital mode</summary>
        public const string FT4 = "FT4";
        /// <summary>Digital data mode on Upper Sideband (PKTUSB)</summary>
        public const string DATA_USB = "DATA-USB";
        /// <summary>Digital data mode on Lower Sideband (PKTLSB)</summary>
        public const string DATA_LSB = "DATA-LSB";
        /// <summary>Digital data mode on FM (PKTFM)</summary>
        public const string DATA_FM = "DATA-FM";
        /// <summary>Digital data mode on narrow FM (PKTFM-N)</summary>
        public const string DATA_FM_N = "DATA-FM-N";
        /// <summary>Digital data mode on AM (PKTAM)</summary>
        public const string DATA_AM = "DATA-AM";
        /// <summary>C4FM digital voice mode</summary>
        public const string C4FM = "C4FM";
        /// <summary>DV digital voice mode</summary>
        public const string DV = "DV";

        /// <summary>All supported canonical modes in a flat list</summary>
        public static readonly string[] AllModes = [
            Unknown, LSB, USB, CW, CW_R, AM, AM_N, FM, FM_N,
            RTTY, RTTY_R, RTTY_LSB, RTTY_USB, PSK, FT8, FT4,
            DATA_USB, DATA_LSB, DATA_FM, DATA_FM_N, DATA_AM,
            C4FM, DV
        ];

        /// <summary>
        /// Resolve a user-typed mode string to the canonical OperatingModes constant.
        /// Accepts alternative spellings (e.g. CWR, AMN, FMN, PKTUSB) and is case-insensitive.
        /// Returns Unknown for null or empty input; unrecognized input is returned upper-cased.
        /// </summary>
        public static string Normalize(string? mode)
        {
            // Only null and "" map to Unknown.
            if (string.IsNullOrEmpty(mode)) return Unknown;
            // Upper-casing before Trim; whitespace-only input is not caught above and comes back
            // as an empty string from the default arm.
            var upper = mode!.ToUpperInvariant().Trim();
            // Alias patterns are compared after upper-casing, so they must be written in upper
            // case; "cw-rev" becomes "CW-REV" and maps to CW-R. Inner spaces are kept, so "CW R"
            // and "CWR" each need their own entry.
            return upper switch
            {
                "CWR" or "CW R" or "CW-REV" => CW_R,
                "AMN" or "AM N" or "AM-NAR" => AM_N,
                "FMN" or "NFM" or "FM N" or "FM-NAR" => FM_N,
                "RTTYR" or "RTTY R" or "RTTY-REV" => RTTY_R,
                "RTTYL" or "RTTY L" => RTTY_LSB,
                "RTTYU" or "RTTY U" => RTTY_USB,
                "PKTUSB" or "DIGU" or "PKT-U" or "DIG-U" or "D-USB" => DATA_USB,
                "PKTLSB" or "DIGL" or "PKT-L" or "DIG-L" or "D-LSB" => DATA_LSB,
                "PKT" or "PACKET" => DATA_USB,
                "PKTFM" or "PKT-FM" or "DIG-FM" => DATA_FM,
                "DSTAR" or "D-STAR" => DV,
                "YSF" or "FUSION" => C4FM,
                _ => upper,
            };
        }

        public static bool IsValid(string? mode)
        {
            // Null or empty input returns false before normalization, so Normalize's Unknown
            // result for those inputs is never reached here.
            if (string.IsNullOrEmpty(mode))
                return false;
            var normalized = Normalize(mode);
            return Array.Exists(AllModes, m => m == normalized) && normalized != Unknown;
        }
    }
}
