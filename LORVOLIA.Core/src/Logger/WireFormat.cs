/*
 * Renders raw bytes as text for wire logs, either as an escaped ASCII view or as a spaced hex
 * dump; both return an empty string for null or empty input.
 */
using System;
using System.Text;

namespace LORVOLIA.Core.Logger
{
    /// <summary>
    /// Formats raw serial-transport bytes for wire diagnostics so they read
    /// consistently across radio classes.
    /// </summary>
    internal static class WireFormat
    {
        public static string ToAsciiSafe(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            var sb = new StringBuilder(data.Length);
            foreach (var b in data)
            {
                // Printable ASCII passes through, CR and LF become literal \r and \n, and any
                // other byte becomes <0xNN>, e.g. 0x1B gives <0x1B>.
                if (b >= 0x20 && b < 0x7F)
                    sb.Append((char)b);
                else if (b == '\r')
                    sb.Append("\\r");
                else if (b == '\n')
                    sb.Append("\\n");
                else
                    sb.Append($"<0x{b:X2}>");
            }
            return sb.ToString();
        }

        public static string ToHex(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // BitConverter yields "0A-FF"; swapping dashes for spaces gives "0A FF".
            return BitConverter.ToString(data).Replace('-', ' ');
        }
    }
}
