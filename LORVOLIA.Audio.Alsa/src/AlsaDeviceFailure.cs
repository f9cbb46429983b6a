using LORVOLIA.Core.Audio;

namespace LORVOLIA.Audio.Alsa;

/// <summary>
/// Maps the negative errno results returned by ALSA to recovery decisions and to typed
/// audio-device exceptions.
/// </summary>
public static class AlsaDeviceFailure
{
    public const int EPerm = 1;
    public const int ENoEnt = 2;
    public const int EIntr = 4;
    public const int EIo = 5;
    public const int ENxio = 6;
    public const int EAgain = 11;
    public const int EAcces = 13;
    public const int EBusy = 16;
    public const int ENoDev = 19;
    public const int EInval = 22;
    public const int EPipe = 32;
    public const int EBadFd = 77;
    public const int EStrPipe = 86;

    /// <summary>
    /// Interrupted calls (EINTR), over-/under-runs (EPIPE) and suspends (ESTRPIPE) can be
    /// recovered.
    /// </summary>
    public static bool IsRecoverable(int error) => -error is EIntr or EPipe or EStrPipe;

    /// <summary>
    /// The kernel removed the device node. Caller maps this to the open/stream terminal
    /// state (gone).
    /// </summary>
    public static bool MeansDeviceIsGone(int error) => -error is ENoEnt or ENxio or ENoDev;

    /// <summary>
    /// Translates a failed open stage into a typed exception: a vanished device becomes
    /// not-present, EBUSY becomes Busy, EPERM/EACCES becomes Denied and EINVAL from
    /// <c>snd_pcm_open</c> becomes Faulted.
    /// </summary>
    public static Exception ForFailedOpen(string deviceId, int error, string alsaText, string stage, string userName)
    {
        var message = $"{stage} '{deviceId}' failed: {alsaText} (error {error}).";
        // Gone-device codes are checked first so they map to not-present whatever the stage.
        if (MeansDeviceIsGone(error))
        {
            return new AudioDeviceNotPresentException(deviceId, "Device disappeared between enumeration and open.", new InvalidOperationException(message));
        }

        return -error switch
        {
            EBusy => new AudioDeviceOpenException(deviceId, AudioDeviceOpenFailure.Busy, "Device is busy that lock is the host's permission", new InvalidOperationException(message)),
            EPerm or EAcces => new AudioDeviceOpenException(deviceId, AudioDeviceOpenFailure.AccessDenied,
                $"Permission denied. Add \"{userName}\" to the group \u2018audio\u2019 which the host grants ALSA node access.", new InvalidOperationException(message)),
            EInval when stage == "snd_pcm_open" => new AudioDeviceOpenException(deviceId, AudioDeviceOpenFailure.Faulted,
                "The device rejected this node (unsupported endpoint type).", new InvalidOperationException(message)),
            _ => new InvalidOperationException(message),
        };
    }

    /// <summary>Translates a failed stream operation into gone-vs-faulted.</summary>
    public static Exception ForStreamFailure(string deviceId, int error, string alsaText)
    {
        var message = $"ALSA stream operation for '{deviceId}' failed: {alsaText} (error {error}).";
        // Streaming failures have only two outcomes: a vanished device, or a plain
        // InvalidOperationException.
        return MeansDeviceIsGone(error)
            ? new AudioDeviceNotPresentException(deviceId, "Device disappeared during streaming.", new InvalidOperationException(message))
            : new InvalidOperationException(message);
    }
}
