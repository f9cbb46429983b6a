namespace LORVOLIA.Audio.Alsa;

/// <summary>Identity and location of a USB device found in sysfs.</summary>
public partial record UsbDeviceInfo(string DevicePath, string VendorId, string ProductId, string? InterfaceNumber, string LocationId)
{
    /// <summary>Matches Windows <c>Win32_PnPEntity.DeviceID</c> conventions.</summary>
    public string HardwareId => InterfaceNumber == null
        ? UsbPrefix + VendorId.ToUpperInvariant() + VidPidSeparator + ProductId.ToUpperInvariant()
        : UsbPrefix + VendorId.ToUpperInvariant() + VidPidSeparator + ProductId.ToUpperInvariant() + InterfaceSeparator + InterfaceNumber.ToUpperInvariant();
}
