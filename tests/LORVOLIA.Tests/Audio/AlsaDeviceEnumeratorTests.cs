/*
 * Checks how the ALSA enumerator builds device entries from a fake /proc/asound and /sys tree. A
 * card linked under a USB device gets a USB-style id and a location, and a card without that link
 * is keyed by its card id.
 */
using LORVOLIA.Audio.Alsa;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Tests.Audio;

/// <summary>The enumerator reads cards, PCMs, formats and USB identity from a fake /proc and /sys tree.</summary>
public sealed class AlsaDeviceEnumeratorTests
{
    /// <summary>
    /// This is the USB device directory that the card's sysfs link below resolves into, and the
    /// vendor, product and interface files are placed under it.
    /// </summary>
    private const string UsbDevice = "/sys/devices/pci0000:00/0000:00:14.0/usb1/1-3/1-3.2";

    [Fact]
    public async Task UsbCard_IsListedPerDirection_WithFormatAndUsbIdentity()
    {
        var fs = FakeLinuxFileSystem.OneCard(1, "CODEC", "USB Audio CODEC");
        // The link is relative, as sysfs gives it, and its target sits inside the interface
        // directory 1-3.2:1.0 under UsbDevice.
        fs.Links["/sys/class/sound/card1"] = "../../devices/pci0000:00/0000:00:14.0/usb1/1-3/1-3.2/1-3.2:1.0/sound/card1";
        fs.Files[UsbDevice + "/idVendor"] = "08bb\n";
        fs.Files[UsbDevice + "/idProduct"] = "2902\n";
        fs.Files[UsbDevice + "/1-3.2:1.0/bInterfaceNumber"] = "00\n";
        var enumerator = new AlsaDeviceEnumerator(NullLogger<AlsaDeviceEnumerator>.Instance, NullLoggerFactory.Instance, fs);

        var capture = Assert.Single(await enumerator.EnumerateCaptureDevicesAsync(default));
        var render = Assert.Single(await enumerator.EnumerateRenderDevicesAsync(default));

        // Vendor and product come from the files above, upper-cased and without their newlines;
        // MI_00 comes from bInterfaceNumber, and dev0c from the pcm0c entry of device 0.
        Assert.Equal(@"alsa:usb:USB\VID_08BB&PID_2902&MI_00:PCI-0000:00:14.0-3.2:dev0c", capture.Id);
        Assert.Equal("USB Audio CODEC — USB Audio", capture.FriendlyName);
        Assert.Equal(new AudioFormat(48_000, 1), capture.MixFormat);
        Assert.Equal("PCI-0000:00:14.0-3.2", capture.LocationId);
        Assert.Equal(AudioDeviceDirection.Render, render.Direction);
        // The playback stream lists 44100 and 48000 with two channels, and the entry is expected
        // to report 48 kHz stereo.
        Assert.Equal(new AudioFormat(48_000, 2), render.MixFormat);
        Assert.Throws<InvalidOperationException>(() => enumerator.Resolve(capture.Id, AudioDeviceDirection.Render));
        // This id is well formed but names a location with no card in the tree.
        Assert.Throws<AudioDeviceNotPresentException>(() => enumerator.OpenSource(capture.Id.Replace("3.2:", "3.3:")));
    }

    [Fact]
    public async Task CardWithoutUsbParent_IsKeyedByCardId()
    {
        var enumerator = new AlsaDeviceEnumerator(NullLogger<AlsaDeviceEnumerator>.Instance, NullLoggerFactory.Instance,
            FakeLinuxFileSystem.OneCard(0, "PCH", "HDA Intel PCH"));

        var capture = Assert.Single(await enumerator.EnumerateCaptureDevicesAsync(default));

        Assert.Equal("alsa:cardPCH:dev0c", capture.Id);
        Assert.Null(capture.HardwareId);
    }
}
