namespace LORVOLIA.Contracts.Radio;

/// <summary>
/// Tuner state names carried in <see cref="RadioState.Tuner"/>.
/// </summary>
public static class TunerConstants
{
    public const string TunerStateOff = "off";
}
