using System.Text.RegularExpressions;

namespace LORVOLIA.Audio.Alsa;

/// <summary>Resolves a resolved sysfs device path to its USB topology position. A single container
/// serves all devices connected to the same point of the USB topology, regardless of per-device serial
/// numbers.</summary>
public static partial class UsbTopology
{
    private const string RootDirectory = UnixPath.RootDirectory;
    private const string VendorFileName = "/idVendor";
    private const string ProductFileName = "/idProduct";
    private const string InterfaceNumberFileName = "/bInterfaceNumber";

    /// <summary>Location prefix for a USB host that is not a PCI device (an SoC "platform" controller).</summary>
    private const string StoreDiscriminator = "PLATFORM";

    /// <summary>Walks towards the root from a resolved sysfs device path until the USB device owning it
    /// is found.</summary>
    public static UsbDeviceInfo? FindUsbDevice(ILinuxFileSystem fileSystem, string realDevicePath)
    {
        var current = UnixPath.Normalize(realDevicePath);
        string? childDirectory = null;

        // Stops at the root or after 32 levels, so a path with no vendor file anywhere above it
        // yields null.
        for (var step = 0; step < 32 && current != RootDirectory; step++, current = UnixPath.Parent(current))
        {
            var vendorId = fileSystem.TryReadText(current + VendorFileName)?.Trim();
            if (string.IsNullOrEmpty(vendorId))
            {
                // Remembers the directory just below the USB device, which is the interface
                // directory when walking up from a port.
                childDirectory = current;
                continue;
            }

            var productId = fileSystem.TryReadText(current + ProductFileName)?.Trim();
            var locationId = BuildLocationId(current);
            if (string.IsNullOrEmpty(productId) || locationId == null)
            {
                // A directory with a vendor file but no product or location is treated as no match
                // instead of continuing towards the root.
                return null;
            }

            string? interfaceNumber = null;
            // Interface directories are named with a colon, for example "1-3.2:1.0"; only then is
            // an interface number read.
            if (childDirectory != null && UnixPath.FileName(childDirectory).Contains(':'))
            {
                interfaceNumber = fileSystem.TryReadText(childDirectory + InterfaceNumberFileName)?.Trim();
                if (string.IsNullOrEmpty(interfaceNumber))
                {
                    interfaceNumber = null;
                }
            }

            return new UsbDeviceInfo(current, vendorId, productId, interfaceNumber, locationId);
        }

        return null;
    }

    /// <summary>Builds the canonical USB topology location for a USB device sysfs directory. Returns null
    /// when the path is not a USB device (for example a platform device like "platform/serial8250").</summary>
    /// <remarks>
    /// Kernel naming: the root hub directory is named "usbN" (the N being the bus number) and sits below
    /// its host controller, connected devices are named "N-&lt;port path&gt;" with dot separated ports
    /// (for example "1-3.2"). The port path therefore already is the USB topology of the device,
    /// independent of any per-device serial number.
    /// </remarks>
    public static string? BuildLocationId(string usbDevicePath)
    {
        var components = UnixPath.Normalize(usbDevicePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var lastIndex = Array.FindLastIndex(components, component => RootHubNameRegex().IsMatch(component));
        // Requires a root hub with a parent directory above it and a device directory below it;
        // the root hub itself has no port path.
        if (lastIndex < 1 || lastIndex == components.Length - 1)
        {
            return null;
        }

        var hostOrBus = components[lastIndex - 1];
        var topology = components[^1];
        var separator = topology.IndexOf('-');
        // Rejects names without a port path such as "1-" and interface directories containing ':'.
        if (separator < 0 || separator == topology.Length - 1 || topology.Contains(':'))
        {
            return null;
        }

        var ports = topology[(separator + 1)..];
        // For example ".../0000:00:14.0/usb1/1-3.2" gives "PCI-0000:00:14.0-3.2"; non-PCI hosts
        // use the other store prefix.
        var store = PciAddressNameRegex().IsMatch(hostOrBus) ? "PCI" : StoreDiscriminator;
        return $"{store}-{hostOrBus}-{ports}";
    }

    /// <summary>
    /// Root hub directory names, for example "usb1".
    /// </summary>
    [GeneratedRegex(@"^usb[0-9]+$")]
    private static partial Regex RootHubNameRegex();

    /// <summary>
    /// PCI address form domain:bus:device.function, for example "0000:00:14.0".
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{4}:[0-9a-fA-F]{2}:[0-9a-fA-F]{2}\.[0-9a-fA-F]$")]
    private static partial Regex PciAddressNameRegex();
}
