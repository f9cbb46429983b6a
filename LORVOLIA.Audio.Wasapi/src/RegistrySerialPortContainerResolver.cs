using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace LORVOLIA.Audio.Wasapi;

/// <summary>
/// Resolves ContainerId by scanning USB device properties under the USB enumeration tree in the registry.
/// Matches the port name against a value under each instance's Device Parameters, then reads that instance's ContainerID.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistrySerialPortContainerResolver : ISerialPortContainerResolver
{
    private readonly ILogger<RegistrySerialPortContainerResolver> _logger;

    public RegistrySerialPortContainerResolver(ILogger<RegistrySerialPortContainerResolver> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns null for a blank port name, a missing USB key, no matching instance, or any registry
    /// error; lookup failures are only logged at debug level.
    /// </summary>
    public string? TryGetContainerId(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName)) return null;

        try
        {
            using var usbRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            return usbRoot is null ? null : ScanKeyForPort(usbRoot, portName);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ContainerId registry lookup failed for {Port}.", portName);
            return null;
        }
    }

    /// <summary>
    /// Walks two levels below the root and checks each level-two key for a Device Parameters
    /// subkey. The first match by PortName wins and later instances are never examined.
    /// </summary>
    private static string? ScanKeyForPort(RegistryKey key, string portName)
    {
        foreach (string name in key.GetSubKeyNames())
        {
            using var sub = OpenSubKeyOrNull(key, name);
            if (sub is null) continue;

            foreach (string child in sub.GetSubKeyNames())
            {
                using var devKey = OpenSubKeyOrNull(sub, child);
                if (devKey is null) continue;

                using var paramKey = OpenSubKeyOrNull(devKey, "Device Parameters");
                var configuredPort = paramKey?.GetValue("PortName") as string;
                // The comparison ignores case, so "com3" matches "COM3". Instances without
                // Device Parameters or without a string PortName are skipped.
                if (configuredPort is null || !string.Equals(configuredPort, portName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Yields null when the matching instance has no string ContainerID value; the
                // search does not continue past it.
                return devKey.GetValue("ContainerID") as string;
            }
        }

        return null;
    }

    private static RegistryKey? OpenSubKeyOrNull(RegistryKey key, string name)
    {
        // Keys that cannot be opened, for example because access is denied, count as absent so the
        // scan moves on instead of failing.
        try { return key.OpenSubKey(name); } catch { return null; }
    }
}
