namespace LORVOLIA.Audio.Alsa;

/// <summary>Identity and location of a USB device found in sysfs.</summary>
public partial record UsbDeviceInfo(string DevicePath, string VendorId, string ProductId, string? InterfaceNumber, string LocationId)
{
    private const string UsbPrefix = @"USB\VID_";
    private const string VidPidSeparator = "&PID_";
    private const string InterfaceSeparator = "&MI_";

    /// <summary>The trimmed ALSA card id, or null when it is blank.</summary>
    public static string? NormalizeAlsaSerial(string? id) => string.IsNullOrWhiteSpace(id) ? null : id.Trim();

    /// <summary>Matches Windows <c>Win32_PnPEntity.DeviceID</c> conventions.</summary>
    public string HardwareId => InterfaceNumber == null
        ? UsbPrefix + VendorId.ToUpperInvariant() + VidPidSeparator + ProductId.ToUpperInvariant()
        : UsbPrefix + VendorId.ToUpperInvariant() + VidPidSeparator + ProductId.ToUpperInvariant() + InterfaceSeparator + InterfaceNumber.ToUpperInvariant();
}
