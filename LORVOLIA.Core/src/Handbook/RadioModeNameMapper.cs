using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Handbook;

/// <summary>
/// Maps a mode name from a handbook or a client onto its canonical <see cref="OperatingModes"/>
/// spelling, so aliases such as "usb", "PKTUSB" and "DATA-USB" compare equal.
/// </summary>
public static class RadioModeNameMapper
{
    public static string MapMode(string mode) => OperatingModes.Normalize(mode);
}
