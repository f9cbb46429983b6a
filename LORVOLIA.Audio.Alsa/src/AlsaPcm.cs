using LORVOLIA.Core.Audio;

namespace LORVOLIA.Audio.Alsa;

/// <summary>One <c>pcmC&lt;card&gt;D&lt;device&gt;&lt;p|c&gt;</c> node directory.</summary>
public sealed record AlsaPcm(
    int CardIndex,
    int Device,
    AudioDeviceDirection Direction,
    string Name);
