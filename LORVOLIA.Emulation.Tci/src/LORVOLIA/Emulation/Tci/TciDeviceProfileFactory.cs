using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Emulation.Tci;

/// <summary>
/// Builds the <see cref="TciDeviceProfile"/> from the radio state.
/// </summary>
public static class TciDeviceProfileFactory
{
    /// <summary>
    /// Builds the profile from a <see cref="RadioState"/>.
    /// <paramref name="configuredName"/> wins over the reported
    /// <see cref="RadioState.RadioName"/>, which in turn wins over the model.
    /// </summary>
    public static TciDeviceProfile FromState(RadioState? state, string? configuredName = null)
    {
        // With no state the profile is empty and not receive-only; the configured name is used
        // untrimmed and may itself be blank.
        if (state is null)
        {
            return new TciDeviceProfile(
                DeviceName: configuredName ?? string.Empty,
                ReceiveOnly: false,
                AvailableVfos: Array.Empty<string>(),
                SupportedModes: Array.Empty<string>(),
                FrequencyGroups: Array.Empty<string>());
        }

        // Null lists from the state become empty lists so consumers never see null.
        return new TciDeviceProfile(
            DeviceName: ResolveName(state, configuredName),
            ReceiveOnly: !CanTransmit(state),
            AvailableVfos: state.AvailableVfos ?? new List<string>(),
            SupportedModes: state.SupportedModes ?? new List<string>(),
            FrequencyGroups: state.FrequencyGroups ?? new List<string>());
    }

    private static string ResolveName(RadioState state, string? configuredName)
    {
        // Whitespace-only names fall through, so " " configured still lets the reported radio name
        // win.
        if (!string.IsNullOrWhiteSpace(configuredName))
        {
            return configuredName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(state.RadioName))
        {
            return state.RadioName.Trim();
        }

        // A missing model yields an empty name rather than null.
        return state.Model?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Whether the radio advertises a transmit command. Without a command
    /// list the device is treated as receive-only.
    /// </summary>
    private static bool CanTransmit(RadioState state)
    {
        // No command list at all counts as no transmit, so the profile reports receive-only.
        if (state.AvailableCommands is null)
        {
            return false;
        }

        // Either "ptt" or "ptt_state" in any letter case is enough to allow transmit.
        return state.AvailableCommands.Any(static c =>
            c.Equals("ptt", StringComparison.OrdinalIgnoreCase) ||
            c.Equals("ptt_state", StringComparison.OrdinalIgnoreCase));
    }
}
