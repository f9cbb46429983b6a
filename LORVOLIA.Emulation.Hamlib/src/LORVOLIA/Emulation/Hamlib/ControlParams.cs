namespace LORVOLIA.Emulation.Hamlib;

/// <summary>
/// Parameter names of the group's control actions, as RadioGroup reads them. The session's own
/// names for them are hidden text, so its requests point here (as they point at ControlActions).
/// </summary>
internal static class ControlParams
{
    public const string Frequency = "frequency";
    public const string Mode = "mode";
    public const string Enabled = "enabled";
    public const string Vfo = "vfo";
}
