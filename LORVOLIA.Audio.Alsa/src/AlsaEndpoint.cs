using LORVOLIA.Core.Audio;

namespace LORVOLIA.Audio.Alsa;

/// <summary>
/// A device a listener can drive, paired with the ALSA card index and device number that
/// address it.
/// </summary>
public sealed record AlsaEndpoint(
    AudioDeviceDescriptor Descriptor,
    int CardIndex,
    int Device);
