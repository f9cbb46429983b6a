namespace LORVOLIA.Contracts.Radio
{
    /// <summary>
    /// VFO name normalization and validation
    /// </summary>
    public static class Vfo
    {
        public const string A = "A";
        public const string B = "B";
        public const string C = "C";
        public const string Main = "MAIN";
        public const string Sub = "SUB";

        /// <summary>
        /// Check if VFO name is valid (A/B/C/Main/Sub, case-insensitive)
        /// </summary>
        public static bool IsValid(string? vfo)
        {
            if (string.IsNullOrEmpty(vfo))
            {
                return false;
            }

            // The invariant upper-case form matches Main and Sub case-insensitively, so "main" and
            // "Main" are both valid.
            var normalized = vfo.ToUpperInvariant();
            return normalized == A || normalized == B || normalized == C || normalized == Main || normalized == Sub;
        }

        /// <summary>
        /// Normalize VFO name to upper case; an empty name becomes A
        /// </summary>
        public static string Normalize(string? vfo)
        {
            // Null and empty both map to A. Other names are only upper-cased, not checked, so call
            // IsValid separately.
            if (string.IsNullOrEmpty(vfo))
            {
                return A;
            }

            return vfo.ToUpperInvariant();
        }
    }
}
