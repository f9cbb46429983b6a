namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// Formats dBm signal strength as a classic S-unit string.
    /// S9 corresponds to -73 dBm; below it each S-unit is a 6 dB step, clamped to S0–S9.
    /// Above S9 the value is shown as "S9+NN" rounded to the nearest 10 dB.
    /// </summary>
    public static class SignalStrengthFormatter
    {
        /// <summary>
        /// Converts a raw dBm value to an S-unit display string (e.g. "S9", "S9+20").
        /// </summary>
        public static string ToSUnit(double dbm)
        {
            // For example, -73 dBm returns S9 through the lower branch, and -50 dBm gives 2.3,
            // which rounds to 2, shown as S9+20.
            if (dbm > -73.0)
            {
                int overDb = (int)Math.Round((dbm + 73.0) / 10.0, MidpointRounding.AwayFromZero) * 10;
                // Guards against values just above -73, such as -70, which round to +0 and would
                // otherwise show as S9+0.
                if (overDb <= 0)
                {
                    return "S9";
                }
                return $"S9+{overDb}";
            }

            // Each S-unit below S9 is 6 dB: -79 dBm gives S8, and -130 dBm gives about -0.5, which
            // is clamped to S0.
            var sUnit = (int)Math.Round(9.0 + ((dbm + 73.0) / 6.0), MidpointRounding.AwayFromZero);
            return $"S{Math.Clamp(sUnit, 0, 9)}";
        }

        /// <summary>
        /// The reading on a meter scale from S0 (-127 dBm, 0.0) to S9 (-73 dBm, 1.0), by the same
        /// 6 dB steps; stronger signals give more than 1.0.
        /// </summary>
        public static double ToNormalized(double dbm) => (dbm + 127.0) / 54.0;
    }
}
