/*
 * Declares P/Invoke bindings into the native asound library for opening, configuring, starting,
 * waiting on, reading, writing, recovering and closing PCM streams, and for building a
 * configuration tree from memory. DescribeError turns any negative return code from these calls
 * into readable text.
 */
using System.Runtime.InteropServices;

/// <summary>Native bindings to the ALSA library.</summary>
internal static class AlsaInterop
{
    /// <summary>
    /// The name is passed as null-terminated UTF-8. The call returns 0 with the handle in pcm, or a
    /// negative error code.
    /// </summary>
    [DllImport("asound", EntryPoint = "snd_pcm_open")]
    public static extern int snd_pcm_open(out nint pcm, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int stream, int mode);

    /// <summary>
    /// Resolves the device name against localConfig, a tree built with snd_config_top and
    /// snd_config_load, instead of the global configuration.
    /// </summary>
    [DllImport("asound", EntryPoint = "snd_pcm_open_lconf")]
    public static extern int snd_pcm_open_lconf(out nint pcm, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int stream, int mode, nint localConfig);

    [DllImport("asound", EntryPoint = "snd_pcm_close")]
    public static extern int snd_pcm_close(nint pcm);

    /// <summary>
    /// latency is in microseconds, and a nonzero softResample allows ALSA to resample.
    /// </summary>
    [DllImport("asound", EntryPoint = "snd_pcm_set_params")]
    public static extern int snd_pcm_set_params(nint pcm, int format, int access, uint channels, uint rate, int softResample, uint latency);

    [DllImport("asound", EntryPoint = "snd_pcm_get_params")]
    public static extern int snd_pcm_get_params(nint pcm, out nuint bufferSize, out nuint periodSize);

    [DllImport("asound", EntryPoint = "snd_pcm_start")]
    public static extern int snd_pcm_start(nint pcm);

    [DllImport("asound", EntryPoint = "snd_pcm_wait")]
    public static extern int snd_pcm_wait(nint pcm, int timeout);

    /// <summary>
    /// frames counts frames, not bytes, so buffer must hold frames × channels × sample size bytes.
    /// The nint result is either the number of frames read or a negative error.
    /// </summary>
    [DllImport("asound", EntryPoint = "snd_pcm_readi")]
    public static extern unsafe nint snd_pcm_readi(nint pcm, byte* buffer, nuint frames);

    [DllImport("asound", EntryPoint = "snd_pcm_writei")]
    public static extern unsafe nint snd_pcm_writei(nint pcm, byte* buffer, nuint frames);

    /// <summary>
    /// Given a negative result from readi or writei, this tries to recover from an overrun,
    /// underrun or suspend. It returns 0 on success, otherwise the error.
    /// </summary>
    [DllImport("asound", EntryPoint = "snd_pcm_recover")]
    public static extern int snd_pcm_recover(nint pcm, int error, int silent);

    [DllImport("asound", EntryPoint = "snd_strerror")]
    public static extern nint snd_strerror(int error);

    [DllImport("asound", EntryPoint = "snd_config_top")]
    public static extern int snd_config_top(out nint config);

    /// <summary>
    /// Wraps size bytes of memory as an input that snd_config_load parses, to be released with
    /// snd_input_close.
    /// </summary>
    [DllImport("asound", EntryPoint = "snd_input_buffer_open")]
    public static extern unsafe int snd_input_buffer_open(out nint input, byte* buffer, nint size);

    [DllImport("asound", EntryPoint = "snd_config_load")]
    public static extern int snd_config_load(nint config, nint input);

    [DllImport("asound", EntryPoint = "snd_input_close")]
    public static extern int snd_input_close(nint input);

    [DllImport("asound", EntryPoint = "snd_config_delete")]
    public static extern int snd_config_delete(nint config);

    /// <summary>ALSA's text for a negative error code.</summary>
    public static string DescribeError(int error) => Marshal.PtrToStringUTF8(snd_strerror(error)) ?? $"error {error}";
}
