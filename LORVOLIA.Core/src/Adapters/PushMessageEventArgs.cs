using System;

namespace LORVOLIA.Core.Adapters
{
    /// <summary>
    /// Rozwijany PushMessageEventArgs dostarczający bogatsze dane kontekstowe
    /// razem z surową linią komunikatu.
    /// </summary>
    public class PushMessageEventArgs : EventArgs
    {
        private readonly string _command;
        private readonly string[] _arguments;
        private readonly string _rawMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="PushMessageEventArgs"/> class.
        /// </summary>
        /// <param name="command">Push command without trailing delimiter.</param>
        /// <param name="arguments">Arguments following the command token.</param>
        /// <param name="rawMessage">Original complete line received from the transceiver.</param>
        public PushMessageEventArgs(string command, string[] arguments, string rawMessage)
        {
            // The arguments array is stored by reference, so later changes by the caller show
            // through Arguments.
            _command = command;
            _arguments = arguments;
            _rawMessage = rawMessage;
        }

        /// <summary>Gets the protocol command token (e.g. "RI0").</summary>
        public string Command => _command;

        /// <summary>Gets all additional arguments encoded after the command.</summary>
        public string[] Arguments => _arguments;

        /// <summary>Gets the complete message as transmitted by the radio.</summary>
        public string RawMessage => _rawMessage;

        /// <summary>
        /// Attempts to parse the first argument as an integer VFO/transceiver index.
        /// </summary>
        /// <param name="defaultValue">Value returned when the argument is missing or invalid.</param>
        /// <returns>Numeric VFO identifier or <paramref name="defaultValue"/>.</returns>
        public int GetTrxIndex(int defaultValue = 0)
        {
            // Arguments must not be null, or the Length read throws. Parsing uses the current
            // culture, so "1" gives 1, while "", "x" or a value beyond int range falls back to
            // defaultValue. The result is not range-checked, so a negative index such as "-1" is
            // returned as is.
            if (Arguments.Length > 0 && int.TryParse(Arguments[0], out int idx))
            {
                return idx;
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the second argument (if present) that typically represents the VFO selector.
        /// </summary>
        public string GetVfo(string defaultValue = "0")
        {
            // The selector is returned verbatim without validation. An empty second argument comes
            // back as "" rather than defaultValue; only a missing one yields the default.
            return Arguments.Length > 1 ? Arguments[1] : defaultValue;
        }
    }
}
