/*
 * Maps a serial port name such as /dev/ttyACM0 to a USB topology location string. It resolves the
 * port's sysfs device symlink through the injected file system and walks up to the owning USB
 * device. Blank or non-ACM names, unresolvable links and any thrown exception all yield null.
 */
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio.Alsa;

/// <summary>Linux implementation of <see cref="ISerialPortContainerResolver"/>. Resolves a /dev/ttyACMn
/// port to the USB device it belongs to by walking the /sys/class/tty/&lt;port&gt;/device symlink chain.</summary>
public sealed partial class SysfsSerialPortContainerResolver : ISerialPortContainerResolver
{
    private const string SysClassTty = "/sys/class/tty/";
    private const string DeviceLink = "/device";

    private readonly ILogger<SysfsSerialPortContainerResolver> _logger;
    private readonly ILinuxFileSystem _fileSystem;

    public SysfsSerialPortContainerResolver(ILogger<SysfsSerialPortContainerResolver> logger,
        ILinuxFileSystem? fileSystem = null)
    {
        _logger = logger;
        _fileSystem = fileSystem ?? PhysicalLinuxFileSystem.Instance;
    }

    public string? TryGetContainerId(string portName)
    {
        try
        {
            // Only handle the ttyACMn family.
            if (string.IsNullOrWhiteSpace(portName))
            {
                return null;
            }

            // Trimming and taking the last component makes "/dev/ttyACM0" and "ttyACM0" both give
            // "ttyACM0".
            var fileName = UnixPath.FileName(portName.Trim());
            if (!fileName.StartsWith(KnownDevNames.TtyAcmPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            // RealPath returns null after more than 40 links.
            var realSysPath = UnixPath.RealPath(_fileSystem, SysClassTty + fileName + DeviceLink);
            // For example, a device directory ".../0000:00:14.0/usb1/1-3.2" yields
            // "PCI-0000:00:14.0-3.2".
            return realSysPath == null ? null : UsbTopology.FindUsbDevice(_fileSystem, realSysPath)?.LocationId;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not resolve the USB container of serial port {PortName}", portName);
            return null;
        }
    }
}
