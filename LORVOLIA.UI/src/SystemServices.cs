/*
 * Holds NAudio WASAPI playback state: the output device, a buffered wave provider and the output
 * player. It also keeps byte counters, a stats tick and a lock object. Disposing runs Shutdown.
 */
using System;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

public sealed partial class SystemServices : IDisposable
{
    private readonly ILogger<SystemServices>? logger;
    private readonly object _gate = new();

    private WasapiOut? _wasapiOut;
    private BufferedWaveProvider? _bufferedProvider;
    private MMDevice? _mmDevice;

    private long _bytesReceived;
    private long _bytesWritten;
    private int _statsTimerTick;

    public SystemServices(ILogger<SystemServices>? logger = null)
    {
        this.logger = logger;
    }

    public void Dispose()
    {
        Shutdown();
    }
}
