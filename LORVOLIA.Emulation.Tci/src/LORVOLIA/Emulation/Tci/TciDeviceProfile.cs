namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// Static characteristics of the emulated device: a model name, whether it
/// only receives, and which VFOs, modes and frequency groups it offers.
/// </summary>
public readonly record struct TciDeviceProfile(
    string DeviceName,
    bool ReceiveOnly,
    IReadOnlyList<string> AvailableVfos,
    IReadOnlyList<string> SupportedModes,
    IReadOnlyCollection<string> FrequencyGroups);
