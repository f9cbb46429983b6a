/*
 * Defines the two frequency basis strings and checks a value against them ignoring case; null or
 * any other string is invalid.
 */
namespace LORVOLIA.Contracts.Configuration;

public static class FrequencyBasisValues
{
    public const string Radio = "radio";
    public const string Display = "display";

    public static bool IsValid(string? value) =>
        string.Equals(value, Display, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, Radio, StringComparison.OrdinalIgnoreCase);
}
