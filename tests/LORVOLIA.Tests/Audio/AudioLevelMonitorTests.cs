using LORVOLIA.Audio.Alsa;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Tests.Hub;
using Microsoft.Extensions.Logging.Abstractions;

namespace LORVOLIA.Tests.Audio;

/// <summary>
/// The management server's audio actions on the ALSA backend, joined as Program.Main joins them:
/// the card comes from a fake /proc/asound, its samples from the real libasound reading a FIFO
/// (<see cref="AlsaFifoInput"/>).
/// </summary>
[Collection(nameof(AlsaCaptureTests))]
public sealed class AudioLevelMonitorTests
{
    [Fact]
    public async Task GetAudioDevices_lists_the_card_and_audioCaptureStart_sends_its_peak_level()
    {
        // 100 ms of mono 48 kHz square wave at a quarter of full scale.
        var tone = Enumerable.Range(0, 4800).SelectMany(i => BitConverter.GetBytes((short)(i % 48 < 24 ? 8192 : -8192))).ToArray();
        using var alsa = new AlsaFifoInput();
        var devices = new AlsaDeviceEnumerator(NullLogger<AlsaDeviceEnumerator>.Instance, NullLoggerFactory.Instance,
            FakeLinuxFileSystem.OneCard(0, "Test", "Test Card"));
        await using var rig = await ServiceRig.StartAsync(new LorvoLiaConfiguration(), audioDevices: devices);
        await using var client = await WsClient.ConnectAsync(rig.Management.Port, WsClient.Hello());
        await client.ReceiveTypeAsync("welcome");

        var listed = (await client.RequestAsync("getAudioDevices")).GetProperty("result").GetProperty("devices").EnumerateArray();
        var input = Assert.Single(listed, d => d.GetProperty("direction").GetString() == "input");
        var deviceId = input.GetProperty("id").GetString()!;
        Assert.Equal("alsa:cardTest:dev0c", deviceId);
        Assert.Equal("active", input.GetProperty("state").GetString());

        // The capture waits on the empty FIFO until the tone is written; once the FIFO is closed it
        // runs on unclocked, so it is closed only to stop.
        using (var fifo = alsa.OpenWriter())
        {
            var started = await client.RequestAsync("audioCaptureStart", new() { ["deviceId"] = deviceId });
            Assert.True(started.GetProperty("success").GetBoolean(), started.ToString());
            Assert.Equal(48_000, started.GetProperty("result").GetProperty("sampleRate").GetInt32());
            fifo.Write(tone);
            fifo.Flush();

            var level = await client.ReceiveTypeAsync("audioLevel");
            Assert.Equal(deviceId, level.GetProperty("deviceId").GetString());
            Assert.True(level.GetProperty("active").GetBoolean());
            Assert.Equal(0.25, level.GetProperty("peakLevel").GetDouble());

            // A clipped tone reaches -32768, the one sample whose magnitude does not fit a short.
            fifo.Write(Enumerable.Range(0, 4800).SelectMany(i => BitConverter.GetBytes(i % 48 < 24 ? short.MaxValue : short.MinValue)).ToArray());
            fifo.Flush();
            await client.ReceiveAsync(f => f.GetProperty("type").GetString() == "audioLevel" && f.GetProperty("peakLevel").GetDouble() == 1.0);
        }

        var stop = new RequestMessage { Action = "audioCaptureStop" };
        await client.SendAsync(stop);
        var ended = await client.ReceiveAsync(f => f.GetProperty("type").GetString() == "audioLevel" && !f.GetProperty("active").GetBoolean());
        Assert.Equal("closed", ended.GetProperty("reason").GetString());
        var stopped = await client.ReceiveAsync(f => f.GetProperty("type").GetString() == "response" && f.GetProperty("id").GetString() == stop.Id);
        Assert.True(stopped.GetProperty("success").GetBoolean());
    }
}
