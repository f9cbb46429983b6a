/*
 * Lists sound endpoints by rescanning /proc/asound on every call, and opens capture or playback
 * streams against them. AllEndpoints walks the card list, looks up each card's USB identity
 * through sysfs, and turns each PCM directory into an endpoint whose descriptor carries the parsed
 * stream format. A card that throws is logged and skipped, and an unreadable card list yields no
 * endpoints. Resolve checks a device id against the requested direction and the current scan.
 * OpenSource and OpenSink call it once up front, then give the stream a callback that repeats the
 * lookup.
 */
using LORVOLIA.Core;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Audio.Alsa;

/// <summary>
/// Enumerates the host's sound adapters from <c>/proc/asound</c> and opens ALSA capture and
/// playback streams against them.
///
/// Device ids here are <see cref="AlsaEndpointId" /> strings built from the card, the PCM
/// device and its USB identity; no endpoint is reported as the default, so sound adapters
/// are always selected explicitly.
/// </summary>
public sealed class AlsaDeviceEnumerator : IAudioDeviceEnumerator
{
    private readonly ILogger<AlsaDeviceEnumerator> logger;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILinuxFileSystem fileSystem;

    public AlsaDeviceEnumerator(ILogger<AlsaDeviceEnumerator> logger, ILoggerFactory loggerFactory, ILinuxFileSystem? fileSystem = null)
    {
        this.logger = logger;
        this.loggerFactory = loggerFactory;
        // A null argument falls back to the shared physical file system; any other
        // ILinuxFileSystem can be injected.
        this.fileSystem = fileSystem ?? PhysicalLinuxFileSystem.Instance;
    }

    /// <summary>
    /// The token is not observed: the whole scan runs synchronously and an already completed task
    /// is returned.
    /// </summary>
    public Task<IReadOnlyList<AudioDeviceDescriptor>> EnumerateCaptureDevicesAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AudioDeviceDescriptor>>(
            AllEndpoints().Where(static endpoint => endpoint.Descriptor.Direction == AudioDeviceDirection.Capture)
                          .Select(static endpoint => endpoint.Descriptor).ToList());

    public Task<IReadOnlyList<AudioDeviceDescriptor>> EnumerateRenderDevicesAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AudioDeviceDescriptor>>(
            AllEndpoints().Where(static endpoint => endpoint.Descriptor.Direction == AudioDeviceDirection.Render)
                          .Select(static endpoint => endpoint.Descriptor).ToList());

    public IAudioSource OpenSource(string deviceId, int? requestedSampleRateHz = null)
    {
        // Throws here, before any stream object exists, when the id has the other direction or is
        // no longer listed.
        Resolve(deviceId, AudioDeviceDirection.Capture);
        return new AlsaAudioSource(deviceId, requestedSampleRateHz, () => Resolve(deviceId, AudioDeviceDirection.Capture),
            fileSystem, loggerFactory.CreateLogger<AlsaAudioSource>());
    }

    public IAudioSink OpenSink(string deviceId, int? requestedSampleRateHz = null)
    {
        Resolve(deviceId, AudioDeviceDirection.Render);
        return new AlsaAudioSink(deviceId, requestedSampleRateHz, () => Resolve(deviceId, AudioDeviceDirection.Render),
            fileSystem, loggerFactory.CreateLogger<AlsaAudioSink>());
    }

    public AlsaEndpoint Resolve(string deviceId, AudioDeviceDirection expected)
    {
        // An id that encodes no direction gives null here, so only the exact-id lookup below
        // applies.
        var encodedDirection = AlsaEndpointId.TryGetDirection(deviceId);
        if (encodedDirection is not null && encodedDirection != expected)
        {
            throw new InvalidOperationException($"Sound-adapter id '{deviceId}' is a {encodedDirection} endpoint, not the requested {expected} endpoint.");
        }

        // Rescans every card, so a device unplugged since enumeration ends in
        // AudioDeviceNotPresentException instead of a stale endpoint.
        var endpoint = AllEndpoints().FirstOrDefault(candidate => candidate.Descriptor.Id == deviceId);
        if (endpoint is null)
        {
            throw new AudioDeviceNotPresentException(deviceId, $"Sound adapter '{deviceId}' is no longer enumerable in /proc/asound.");
        }

        return endpoint;
    }

    private List<AlsaEndpoint> AllEndpoints()
    {
        var endpoints = new List<AlsaEndpoint>();
        IReadOnlyList<AlsaCard> cards;
        try
        {
            cards = AlsaCatalog.ReadCards(fileSystem);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Failed to read {Path}; no sound adapters are reported.", AlsaCatalog.CardsPath);
            return endpoints;
        }

        foreach (var card in cards)
        {
            // An exception skips the rest of this card's PCMs, while endpoints already added for
            // it stay in the list and later cards are still read.
            try
            {
                var usb = ResolveUsb(card);
                foreach (var pcm in AlsaCatalog.ReadPcms(fileSystem, card))
                {
                    endpoints.Add(new AlsaEndpoint(Descriptor(card, pcm, usb), card.Index, pcm.Device));
                }
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Skipping ALSA card {CardIndex} ({CardName}) while enumerating pcm devices.", card.Index, card.Name);
            }
        }

        return endpoints;
    }

    /// <summary>Resolves the card's USB identity, or null for an internal/PCI card.</summary>
    private UsbDeviceInfo? ResolveUsb(AlsaCard card)
    {
        // Follows the sysfs class link to the card's device path; if none resolves, the card gets
        // no USB identity.
        var sysfsCard = UnixPath.RealPath(fileSystem, $"/sys/class/sound/card{card.Index}");
        return sysfsCard is null ? null : UsbTopology.FindUsbDevice(fileSystem, sysfsCard);
    }

    private AudioDeviceDescriptor Descriptor(AlsaCard card, AlsaPcm pcm, UsbDeviceInfo? usb)
    {
        // For example, card "USB Audio" and PCM "Mic" give "USB Audio — Mic"; a blank PCM name
        // leaves just "USB Audio".
        var endpointName = string.IsNullOrWhiteSpace(pcm.Name) ? card.Name : $"{card.Name} — {pcm.Name}";
        // A missing stream file gives null text, so ParseStreamFormat returns null and the
        // descriptor carries no format.
        var format = AlsaCatalog.ParseStreamFormat(fileSystem.TryReadText($"/proc/asound/card{card.Index}/stream{pcm.Device}"), pcm.Direction);
        // Without a USB identity, the location and hardware arguments are null; the location id
        // fills two of the slots.
        return new AudioDeviceDescriptor(
            AlsaEndpointId.Build(card, pcm, usb),
            pcm.Direction,
            endpointName,
            card.Name,
            AudioDeviceState.Active, // an enumerable PCM device node is present and capable
            false,                   // the sound system has no cross-adapter default concept
            format,
            usb?.LocationId,
            usb?.HardwareId,
            usb?.LocationId);
    }
}
