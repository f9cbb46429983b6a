namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// Direction names of a VFO frequency offset, as ConfigValidator accepts them.
/// </summary>
public static class VfoFrequencyOffsetDirections
{
    public const string ClientPlusRadio = "plus";
    public const string ClientMinusRadio = "minus";
}
