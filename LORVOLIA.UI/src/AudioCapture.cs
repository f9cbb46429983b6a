using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

/// <summary>
///     Enumerates audio input devices (microphones) using NAudio.
///     Provides selection and audio capture for local mic input.
/// </summary>
public sealed partial class AudioCapture : IDisposable
{
    private readonly ILogger<AudioCapture>? _log;
    private readonly object        _gate = new();

    private WasapiCapture? _capture;
    private MMDevice?      _selectedDevice;
    private int            _subscriberCount;
    private (int, int)     _captureFormat;

    /// <summary>
    /// The logger is optional, so _log may stay null for the life of the instance.
    /// </summary>
    public AudioCapture(ILogger<AudioCapture>? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// Dispose only calls StopCapture_NoLock and does not take _gate here.
    /// </summary>
    public void Dispose() => StopCapture_NoLock();

    // -- Events ------------------------------------------------------------------

    private EventHandler<byte[]>? _audioDataHandler;
}
