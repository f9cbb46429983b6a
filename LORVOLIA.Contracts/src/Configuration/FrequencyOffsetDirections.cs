/*
 * Two lowercase string constants naming an offset direction: add or subtract.
 */
using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration
{
    public static class FrequencyOffsetDirections
    {
        public const string Add = "add";
        public const string Subtract = "subtract";
    }
}
