using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System.Runtime.Versioning;

namespace LORVOLIA.Audio.Wasapi;

/// <summary>
/// Lists the WASAPI capture and render endpoints and opens shared-mode streams on them. Ids are
/// the endpoint ids Windows reports; ContainerId is the endpoint's PnP container, the same value
/// <see cref="RegistrySerialPortContainerResolver"/> reads for a serial port.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WasapiDeviceEnumerator : IAudioDeviceEnumerator
{
    /// <summary>PKEY_Device_ContainerId, which NAudio does not name.</summary>
    private static readonly PropertyKey ContainerIdKey = new(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);

    private readonly ILoggerFactory _loggerFactory;

    public WasapiDeviceEnumerator(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public Task<IReadOnlyList<AudioDeviceDescriptor>> EnumerateCaptureDevicesAsync(CancellationToken ct) =>
        Task.FromResult(List(DataFlow.Capture));

    public Task<IReadOnlyList<AudioDeviceDescriptor>> EnumerateRenderDevicesAsync(CancellationToken ct) =>
        Task.FromResult(List(DataFlow.Render));

    /// <summary>The device is looked up and checked when the source starts.</summary>
    public IAudioSource OpenSource(string deviceId, int? requestedSampleRateHz = null) =>
        new WasapiAudioSource(deviceId, requestedSampleRateHz, _loggerFactory.CreateLogger<WasapiAudioSource>());

    public IAudioSink OpenSink(string deviceId, int? requestedSampleRateHz = null) =>
        new WasapiAudioSink(deviceId, requestedSampleRateHz, _loggerFactory.CreateLogger<WasapiAudioSink>());

    private static IReadOnlyList<AudioDeviceDescriptor> List(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        if (enumerator.HasDefaultAudioEndpoint(flow, Role.Console))
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, Role.Console);
            defaultId = defaultDevice.ID;
        }

        var devices = new List<AudioDeviceDescriptor>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged))
        {
            using (device)
            {
                // Only an active endpoint has an audio engine to report a mix format; each
                // AudioClient access makes a new client, so this one is released here.
                AudioFormat? mix = null;
                if (device.State == DeviceState.Active)
                {
                    using var client = device.AudioClient;
                    mix = new AudioFormat(client.MixFormat.SampleRate, client.MixFormat.Channels);
                }

                devices.Add(new AudioDeviceDescriptor(
                    device.ID,
                    flow == DataFlow.Capture ? AudioDeviceDirection.Capture : AudioDeviceDirection.Render,
                    device.FriendlyName,
                    device.DeviceFriendlyName,
                    device.State switch
                    {
                        DeviceState.Active => AudioDeviceState.Active,
                        DeviceState.Disabled => AudioDeviceState.Disabled,
                        DeviceState.Unplugged => AudioDeviceState.Unplugged,
                        _ => AudioDeviceState.NotPresent,
                    },
                    device.ID == defaultId,
                    mix,
                    device.Properties.Contains(ContainerIdKey) && device.Properties[ContainerIdKey].Value is Guid container
                        ? container.ToString("B")
                        : null));
            }
        }

        return devices;
    }
}
