using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using LORVOLIA.Contracts;
using LORVOLIA.Core;
using LORVOLIA.Core.Audio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Per-audio-session <see cref="IAudioSource"/> bound to a receiver of the
/// shared <see cref="TciAdapter"/>. Each session registers itself with the
/// adapter, which feeds it the receiver's audio frames.
///
/// <para><b>Lifecycle:</b></para>
/// <list type="bullet">
///   <item><description><see cref="StartAsync"/> — asks the adapter to start
///   RX audio for this session. Calling it again while started is a no-op.</description></item>
///   <item><description>Each incoming audio byte slice surfaces as
///   one <see cref="AudioBuffer"/> via <see cref="AudioCaptured"/>.</description></item>
///   <item><description><see cref="StopAsync"/> — asks the adapter to stop
///   RX audio for this session. Calling it while stopped is a no-op.</description></item>
///   <item><description><see cref="DisposeAsync"/> — StopAsync, once.</description></item>
/// </list>
///
/// <para><b>Error handling:</b> the adapter reports a failed session through
/// <see cref="Fault"/>, which raises <see cref="Faulted"/> at most once.
/// Exceptions thrown by subscribers are swallowed.</para>
/// </summary>
internal sealed class TciSessionAudioSource : IAudioSource, IAsyncDisposable
{
    private readonly TciAdapter _adapter;
    /// <summary>
    /// 1 while started, 0 while stopped; the flags below likewise use 0 and 1 so Interlocked can
    /// swap them.
    /// </summary>
    private int _started;
    private int _faulted;
    private int _disposed;
    private readonly AudioFormat _format;

    internal TciSessionAudioSource(TciAdapter adapter, AudioFormat format)
    {
        _adapter = adapter;
        _format = format;
    }

    public AudioFormat Format => _format;

    public event Action<AudioBuffer>? AudioCaptured;

    public event Action<Exception>? Faulted;

    public async Task StartAsync(CancellationToken ct)
    {
        // Atomic swap makes concurrent StartAsync calls race safely: only the caller that flips 0
        // to 1 registers this session with the adapter.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }
        await _adapter.StartRxAudioAsync(this, ct);
    }

    public async Task StopAsync()
    {
        // Only the caller that flips 1 to 0 unregisters, so a double stop or a stop after dispose
        // never reaches the adapter twice.
        if (Interlocked.Exchange(ref _started, 0) == 0)
        {
            return;
        }
        await _adapter.StopRxAudioAsync(this);
    }

    public async ValueTask DisposeAsync()
    {
        // Guards against repeated disposal; the stop itself is also idempotent through _started.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        await StopAsync();
    }

    /// <summary>Raises <see cref="AudioCaptured"/> with one slice of PCM audio.</summary>
    internal void Deliver(ReadOnlyMemory<byte> pcm)
    {
        // Subscriber exceptions are swallowed so one faulty listener cannot break the adapter's
        // delivery loop for other sessions.
        try
        {
            // Each slice is wrapped with this session's fixed format; the bytes are passed through
            // without being copied here.
            AudioCaptured?.Invoke(new AudioBuffer(Format, pcm));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Raises <see cref="Faulted"/> once with the given reason.</summary>
    internal void Fault(string reason)
    {
        // Interlocked exchange lets exactly one caller win, so Faulted fires at most once even
        // when the adapter reports failures from several threads; later reasons are dropped.
        if (Interlocked.Exchange(ref _faulted, 1) == 1)
        {
            return;
        }
        try
        {
            // The reason string is wrapped as an InvalidOperationException because Faulted carries
            // an Exception.
            Faulted?.Invoke(new InvalidOperationException(reason));
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Outcome of a TCI round-trip.
/// Carries the raw response bytes plus enough metadata for callers to
/// distinguish a real response from a timeout, EOF, or transport error.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description>
///   <see cref="Status"/>: <see cref="TransactStatus.Ok"/> on a clean
///   round-trip. <see cref="TransactStatus.Timeout"/> when the round-trip
///   timed out.
///   </description></item>
///   <item><description>
///   <see cref="IsPartial"/>: <c>true</c> when the response is incomplete.
///   </description></item>
/// </list>
/// </remarks>
public readonly record struct TransactResult(
    TransactStatus Status,
    byte[] Response,
    bool IsPartial,
    int BytesReceived,
    double ElapsedMs,
    string? Error = null)
{
    /// <summary>True when a non-empty response body was received.</summary>
    public bool HasResponse => Response is { Length: > 0 };

    /// <summary>True when the round-trip timed out.</summary>
    public bool TimedOut => Status == TransactStatus.Timeout;

    /// <summary>True on a clean round-trip.</summary>
    public bool IsOk => Status == TransactStatus.Ok;
}
