/*
 * Talks to a radio over a serial port, opening it from connection parameters and then sending raw
 * bytes or running request/reply exchanges on it. ConnectAsync reads the frame terminator and line
 * settings, opens the port and sets the adapter state. SendAsync, TransactAsync and
 * QuiesceReceiveAsync share one port through a one-slot semaphore, so only one of them touches the
 * line at a time. A reply ends in one of four ways: it reaches a fixed length, it reaches a
 * terminator byte, the line goes idle, or, when the terminator is 0xFD, it is handed to
 * CivResponseAssembler. When an I/O call fails with a device-type fault, the port is closed and
 * the state drops to Disconnected, so the caller has to connect again.
 */
using System.IO.Ports;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Logger;
using Microsoft.Extensions.Logging;
using LORVOLIA.Core.Radio;
using LORVOLIA.Contracts;

namespace LORVOLIA.Core.Adapters
{
    public class SerialAdapter : AdapterBase
    {
        /// <summary>
        /// The open port, or null when disconnected. ClosePortAsync takes it out atomically, so
        /// only one closer gets the instance to close and dispose.
        /// </summary>
        private SerialPort? _port;
        /// <summary>
        /// One-slot lock that serializes send, transact, quiesce and disconnect. ClosePortAsync
        /// does not take it, so code that already holds the lock can close the port without waiting
        /// on itself.
        /// </summary>
        private readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        // Upper bound for waiting on the I/O lock during disconnect and dispose.
        private static readonly TimeSpan IoLockTimeout = TimeSpan.FromSeconds(3);
        // Silence after the last received byte that ends an unterminated reply.
        private const int IdleGapMs = 50;
        /// <summary>
        /// Byte that ends a reply frame when _useTerminator is set. Both fields keep their values
        /// between connects unless a later ConnectAsync is given a "terminator" or "terminatorType"
        /// property.
        /// </summary>
        private byte _terminator = (byte)';';
        private bool _useTerminator = true;

        public SerialAdapter(ILogger<SerialAdapter> logger, CoreRuntimePaths runtimePaths)
            : base(logger, runtimePaths)
        {
        }

        public override string AdapterType => "serial";

        /// <summary>
        /// Whether the requested serial port is currently listed by
        /// <see cref="SerialPort.GetPortNames"/> (case-insensitive). An empty request is not
        /// available; an enumeration fault fails open so the connect attempt still runs.
        /// </summary>
        private static bool IsSerialPortAvailable(string? requestedPort)
        {
            // Whitespace-only names reach this check because ConnectAsync rejects only null or
            // empty names, and here they count as unavailable.
            if (string.IsNullOrWhiteSpace(requestedPort)) return false;
            try
            {
                foreach (var port in SerialPort.GetPortNames())
                    if (string.Equals(port, requestedPort, StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Serial device probe failed for {Port}; allowing connect attempt", requestedPort);
                // Returning true on a probe fault lets the real Open call decide, and
                // ConnectAsync's catch blocks then report that outcome.
                return true;
            }
        }

        /// <summary>
        /// Best-effort teardown used by the connect failure paths. Any exception is logged at debug
        /// level and swallowed, so the original failure is still what gets reported.
        /// </summary>
        private void DetachSerialPortSafely()
        {
            try
            {
                // Wire logging is closed first, so a fault while closing the port cannot leave the
                // log open.
                CloseWireLogging();
                if (_port != null)
                {
                    if (_port.IsOpen) _port.Close();
                    _port.Dispose();
                    _port = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error during serial port detach for {RadioName}", RadioIdentifier);
            }
        }

        public override async Task<bool> ConnectAsync(ConnectionParameters parameters, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(parameters.SerialPortName))
            {
                _logger.LogError("[{RadioName}] Serial port name is required", RadioIdentifier);
                return false;
            }

            // An already open port is reused as it is. The new parameters, including the
            // terminator and line settings, are not applied until the port has been closed.
            if (_port != null && _port.IsOpen)
            {
                _logger.LogDebug("[{RadioName}] Serial port {Port} already open", RadioIdentifier, parameters.SerialPortName);
                State = ConnectionState.Connected;
                return true;
            }

            if (!IsSerialPortAvailable(parameters.SerialPortName))
            {
                // The failure log is keyed by port name, so repeated reconnect attempts against
                // the same missing device can be thinned out; the suppressed count goes into the
                // message.
                if (_repeatedFailureLog.ShouldLog(
                        $"device-unavailable|{parameters.SerialPortName}", out var suppressed))
                    _logger.LogError(
                        "[{RadioName}] Serial port {Port} is no longer available; skipping open{Persistence}",
                        RadioIdentifier, parameters.SerialPortName,
                        RepeatedFailureLog.Describe(suppressed));
                State = ConnectionState.Disconnected;
                RaiseError(
                    new IOException($"Serial port {parameters.SerialPortName} is not connected"),
                    $"Radio not reachable on {parameters.SerialPortName} (device not present)",
                    isFatal: false);
                return false;
            }
            try
            {
                State = ConnectionState.Connecting;
                ConfigureWireLogging();

                // "terminator": blank or "none" disables framing; a two-digit hex value or a
                // single character sets the frame terminator byte.
                if (parameters.ExtendedProperties.TryGetValue("terminator", out var termObj) && termObj is string ts)
                {
                    // Example: "" or "NONE" turns off framing; "FD" parses as hex to 0xFD; ";"
                    // gives 0x3B. A two-character value made only of hex digits, such as "0A", is
                    // always read as hex. Any other value uses just its first character, so "AB"
                    // becomes 0xAB, while "XY" becomes 'X'.
                    if (string.IsNullOrWhiteSpace(ts) || ts.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        _useTerminator = false;
                    }
                    else
                    {
                        _useTerminator = true;
                        _terminator = ts.Length == 2 && ts.All(Uri.IsHexDigit)
                            ? Convert.ToByte(ts, 16)   // "FD"
                            : (byte)ts[0];             // ';'
                    }
                }
                else if (parameters.ExtendedProperties.TryGetValue("terminatorType", out var typeObj) && typeObj is string tn)
                {
                    // Used only when no "terminator" key exists. "FD" selects 0xFD; "CR" and
                    // "NONE" turn framing off, so replies end on the idle gap instead; any other
                    // name falls back to ';'.
                    switch (tn.ToUpperInvariant())
                    {
                        case "FD":
                            _useTerminator = true;
                            _terminator = 0xFD;
                            break;
                        case "CR":
                        case "NONE":
                            _useTerminator = false;
                            break;
                        default:
                            _useTerminator = true;
                            _terminator = (byte)';';
                            break;
                    }
                }

                // Both lines are asserted unless the properties say otherwise. Convert.ToBoolean
                // accepts a bool or strings such as "true" and "false", and anything it rejects
                // throws into the general catch below.
                bool dtr = true, rts = true;
                if (parameters.ExtendedProperties.TryGetValue("rts", out var rtsObj))
                    rts = Convert.ToBoolean(rtsObj);
                if (parameters.ExtendedProperties.TryGetValue("dtr", out var dtrObj))
                    dtr = Convert.ToBoolean(dtrObj);

                // StopBits values other than 2 map to one stop bit. Unknown parity strings map to
                // None, and the parity match is case-insensitive because of ToLowerInvariant.
                _port = new SerialPort
                {
                    PortName = parameters.SerialPortName,
                    BaudRate = parameters.BaudRate,
                    DataBits = parameters.DataBits,
                    StopBits = parameters.StopBits switch { 1 => StopBits.One, 2 => StopBits.Two, _ => StopBits.One },
                    Parity = parameters.Parity.ToLowerInvariant() switch
                    {
                        "even" => Parity.Even,
                        "odd"  => Parity.Odd,
                        "mark" => Parity.Mark,
                        "space" => Parity.Space,
                        _ => Parity.None
                    },
                    RtsEnable = rts,
                    DtrEnable = dtr,
                    Handshake = Handshake.None,
                    ReadTimeout = 2000,
                    WriteTimeout = 1000,
                    Encoding = System.Text.Encoding.ASCII
                };

                // Parity.ToString()[0] gives the usual one-letter code for the log line, for
                // example 'N' for None or 'E' for Even, so the line reads like "9600 N1".
                _logger.LogTrace(
                    "[{RadioName}] Serial config {Port} {Baud} {Parity}{Stop} RTS={Rts} DTR={Dtr}",
                    RadioIdentifier, parameters.SerialPortName, parameters.BaudRate,
                    _port.Parity.ToString()[0], parameters.StopBits, rts, dtr);

                // This is the last cancellation point before Open, because the synchronous Open
                // call cannot be cancelled once it starts.
                ct.ThrowIfCancellationRequested();
                _port.Open();
                // Bytes left in the driver buffers from before the open are dropped, and the 100
                // ms pause gives the line time to settle before the first command. Cancelling
                // during that pause lands in the cancellation catch, which closes the port again.
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
                await Task.Delay(100, ct);

                State = ConnectionState.Connected;
                _logger.LogInformation("[{RadioName}] Serial port {Port} opened at {Baud} baud",
                    RadioIdentifier, parameters.SerialPortName, parameters.BaudRate);

                WireLog("conn", null, $"serial {parameters.SerialPortName}@{parameters.BaudRate} baud");
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                DetachSerialPortSafely();
                CloseWireLogging();
                State = ConnectionState.Disconnected;
                _logger.LogWarning("[{RadioName}] Connect attempt cancelled while opening serial port", RadioIdentifier);
                return false;
            }
            catch (UnauthorizedAccessException accessEx)
            {
                DetachSerialPortSafely();
                CloseWireLogging();
                State = ConnectionState.Disconnected;
                _logger.LogWarning(accessEx,
                    "[{RadioName}] Serial port {Port} not available yet (access denied while usbipd attach is still in progress)",
                    RadioIdentifier, parameters.SerialPortName);
                RaiseError(accessEx,
                    $"Radio not reachable on {parameters.SerialPortName} (port busy or still attaching)",
                    isFatal: false);
                return false;
            }
            catch (InvalidOperationException openEx)
            {
                DetachSerialPortSafely();
                CloseWireLogging();
                State = ConnectionState.Disconnected;
                _logger.LogWarning(openEx,
                    "[{RadioName}] Serial port {Port} not available (device gone — cable pulled or usbipd tunnel dropped)",
                    RadioIdentifier, parameters.SerialPortName);
                RaiseError(openEx,
                    $"Radio not reachable on {parameters.SerialPortName} (device handle lost)",
                    isFatal: false);
                return false;
            }
            catch (IOException ioEx)
            {
                DetachSerialPortSafely();
                CloseWireLogging();
                State = ConnectionState.Disconnected;
                _logger.LogWarning(ioEx,
                    "[{RadioName}] Serial port {Port} not available (device gone — cable pulled or usbipd tunnel dropped)",
                    RadioIdentifier, parameters.SerialPortName);
                RaiseError(ioEx,
                    $"Radio not reachable on {parameters.SerialPortName} (device disconnected)",
                    isFatal: false);
                return false;
            }
            catch (Exception ex)
            {
                DetachSerialPortSafely();
                CloseWireLogging();
                _logger.LogError(ex, "[{RadioName}] Failed to open serial port {Port}", RadioIdentifier, parameters.SerialPortName);
                State = ConnectionState.Error;
                RaiseError(ex, ex.Message, isFatal: true);
                return false;
            }
        }

        /// <summary>
        /// The semaphore may already have been disposed by DisposeAsync, so a release that arrives
        /// after that is ignored instead of throwing from a finally block.
        /// </summary>
        private void ReleaseIoLockSafely()
        {
            try
            {
                _ioLock.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Closes the port after a failed or skipped I/O operation when the port is gone
        /// (or the fault is a device fault) and the adapter is not already disconnected.
        /// </summary>
        private async Task HandlePortLostAsync(string operation, bool deviceFault)
        {
            // A device fault counts as loss without looking at the port. Otherwise the port is
            // treated as lost when it is null, closed, or when reading IsOpen itself throws.
            var portGone = deviceFault;
            if (!portGone)
            {
                try
                {
                    portGone = _port == null || !_port.IsOpen;
                }
                catch
                {
                    portGone = true;
                }
            }
            // A port that is already Disconnected is not closed twice; this also stops the log
            // warning from repeating on every call after a loss.
            if (!portGone || State == ConnectionState.Disconnected) return;

            _logger.LogWarning("[{RadioName}] Serial port lost during {Operation}; closing", RadioIdentifier, operation);
            try
            {
                // CancellationToken.None makes the close finish even when the failing operation
                // was cancelled. The caller still holds _ioLock here, which works because
                // ClosePortAsync does not take the lock.
                await ClosePortAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{RadioName}] Failed to close lost serial port", RadioIdentifier);
                // If closing fails, the state is still forced to Disconnected so callers stop
                // using the port.
                State = ConnectionState.Disconnected;
            }
        }

        public override async Task DisconnectAsync(CancellationToken ct = default)
        {
            var acquired = false;
            try
            {
                // Waits at most IoLockTimeout (3 s) for an operation in progress to finish. A
                // cancelled wait or a disposed lock leaves acquired false, and the port is closed
                // anyway without holding the lock.
                acquired = await _ioLock.WaitAsync(IoLockTimeout, ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (!acquired)
            {
                _logger.LogWarning(
                    "[{RadioName}] Disconnect: I/O lock not released within {Seconds}s; closing the port anyway",
                    RadioIdentifier, IoLockTimeout.TotalSeconds);
            }
            try
            {
                await ClosePortAsync(ct);
            }
            finally
            {
                // The lock is released only if this call took it, because releasing a slot it
                // never took would let two operations into the lock at once.
                if (acquired) ReleaseIoLockSafely();
            }
        }

        private async Task ClosePortAsync(CancellationToken ct)
        {
            // The swap to null makes any later operation see "not open". If two closes race, only
            // one gets the instance, and the other only updates the state and logging.
            var port = Interlocked.Exchange(ref _port, null);
            if (port != null)
            {
                try
                {
                    if (port.IsOpen)
                    {
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                        // Close runs on the thread pool so a slow driver close does not block the
                        // caller's thread. It is not cancellable, so the port is always fully
                        // closed before it is disposed.
                        await Task.Run(() => port.Close(), CancellationToken.None);
                    }
                    port.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[{RadioName}] Error while closing serial port", RadioIdentifier);
                }
            }

            // Reached even when the port was already null or closing threw, so the state always
            // ends as Disconnected.
            State = ConnectionState.Disconnected;
            _logger.LogInformation("[{RadioName}] Serial port closed", RadioIdentifier);
            WireLog("conn", null, "closed");
            CloseWireLogging();
        }

        // ── Serial send ───────────────────────────────────────────────────────

        public override async Task<bool> SendAsync(byte[] data, CancellationToken ct = default)
        {
            // The lock is taken before the try, so a cancelled wait returns without reaching the
            // finally that releases it.
            await _ioLock.WaitAsync(ct);
            try
            {
                try
                {
                    if (_port is null || !_port.IsOpen)
                    {
                        _logger.LogWarning("[{RadioName}] Serial send skipped: port is no longer open", RadioIdentifier);
                        await HandlePortLostAsync("send", false);
                        return false;
                    }
                    // Unread input is dropped before each send, so any reply already waiting on
                    // the line is lost to later readers.
                    _port.DiscardInBuffer();
                    WireLog("w", null, $"TX {data.Length}B {WireFormat.ToHex(data)} |{WireFormat.ToAsciiSafe(data)}|");
                    await Task.Run(() => _port!.Write(data, 0, data.Length), ct);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[{RadioName}] Error sending data", RadioIdentifier);
                    // IO, invalid operation and access faults point to a lost device and force the
                    // port closed. Other exceptions, such as a cancelled Task.Run, only raise a
                    // non-fatal error and leave the port open.
                    var deviceFault = ex is IOException or InvalidOperationException or UnauthorizedAccessException;
                    await HandlePortLostAsync("send", deviceFault);
                    RaiseError(ex, ex.Message, isFatal: false);
                    return false;
                }
            }
            finally { ReleaseIoLockSafely(); }
        }

        // ── Transact ──────────────────────────────────────────────────────────

        public override async Task<TransactResult> TransactAsync(byte[] request, TimeSpan timeout,
                                                                   int expectedResponseLength = 0,
                                                                   CancellationToken ct = default,
                                                                   int echoLength = 0,
                                                                   Func<byte[], bool>? isExpectedFrame = null)
        {
            await _ioLock.WaitAsync(ct);
            // The first 8 hex characters of a new GUID tag every wire log line for this exchange,
            // so TX, RX and timeout entries can be matched up.
            var logId = Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                try
                {
                    if (_port is null || !_port.IsOpen)
                    {
                        _logger.LogWarning("[{RadioName}] Transact skipped: port is no longer open", RadioIdentifier);
                        await HandlePortLostAsync("transact", false);
                        return new TransactResult(TransactStatus.NotConnected, null, false, 0, 0, null);
                    }
                    // Pending input is kept only when the caller filters ';'-style frames itself.
                    if (isExpectedFrame is null || expectedResponseLength > 0 || !_useTerminator || _terminator == 0xFD)
                        _port.DiscardInBuffer();

                    WireLog("w", logId, $"TX {request.Length}B {WireFormat.ToHex(request)} |{WireFormat.ToAsciiSafe(request)}|");

                    // The clock starts before the write, so the timeout covers the write, the
                    // first 50 ms wait and the polling time.
                    var started = DateTime.UtcNow;
                    _port.Write(request, 0, request.Length);

                    // With 0xFD framing the whole reply is handled by AwaitCivResponseAsync, which
                    // keeps its own clock and returns its own results.
                    if (_useTerminator && _terminator == 0xFD)
                        return await AwaitCivResponseAsync(request, timeout, logId, ct);

                    var buffer = new List<byte>();
                    var lastReceived = DateTime.UtcNow;
                    // A first wait of one idle gap stops the idle check from firing before the
                    // device has started to answer.
                    await Task.Delay(IdleGapMs, ct);

                    while (DateTime.UtcNow - started < timeout)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (_port.BytesToRead > 0)
                        {
                            var pending = _port.BytesToRead;
                            var chunk = new byte[pending];
                            var read = _port.Read(chunk, 0, pending);
                            buffer.AddRange(chunk.Take(read));
                            lastReceived = DateTime.UtcNow;
                            WireLog("r", logId, $"RX {read}B {WireFormat.ToHex(chunk.Take(read).ToArray())}");

                            // Fixed-length mode wins over both framing modes. Example:
                            // expectedResponseLength 5 with 7 bytes buffered returns the first 5,
                            // and the warning reports 7 received, 5 expected; the other 2 are
                            // dropped.
                            if (expectedResponseLength > 0 && buffer.Count >= expectedResponseLength)
                            {
                                var response = buffer.Take(expectedResponseLength).ToArray();
                                var elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
                                if (buffer.Count > expectedResponseLength)
                                    _logger.LogWarning(
                                        "[{RadioName}] Transact {Id}: received {Received}B, expected {Expected}B; extra bytes discarded",
                                        RadioIdentifier, logId, buffer.Count, expectedResponseLength);
                                WireLog("r", logId,
                                    $"RX fixed-length {elapsedMs:F1}ms {response.Length}B {WireFormat.ToHex(response)} |{WireFormat.ToAsciiSafe(response)}|");
                                RaiseDataReceived(response);
                                return new TransactResult(TransactStatus.Ok, response, false, response.Length, elapsedMs, null);
                            }

                            if (expectedResponseLength <= 0 && _useTerminator)
                            {
                                // Frames are taken from the front of the buffer in order. Example:
                                // the buffer "FA1;IF;" yields "FA1;" first; if isExpectedFrame
                                // rejects it, the loop goes on to "IF;". Rejected frames are
                                // removed from the buffer for good, and bytes after the last
                                // terminator stay for the next read.
                                while (TryExtractFrame(buffer, _terminator, out var frame))
                                {
                                    var elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
                                    if (isExpectedFrame != null && !isExpectedFrame(frame))
                                        continue;
                                    WireLog("r", logId,
                                        $"RX frame {elapsedMs:F1}ms {frame.Length}B {WireFormat.ToHex(frame)} |{WireFormat.ToAsciiSafe(frame)}|");
                                    RaiseDataReceived(frame);
                                    return new TransactResult(TransactStatus.Ok, frame, false, frame.Length, elapsedMs, null);
                                }
                            }
                        }

                        // With framing off, the reply ends after 50 ms of silence. This check also
                        // runs on passes that read nothing, which is how silence is noticed at
                        // all. Example: the last byte arrives at 120 ms, so the reply is returned
                        // at about 170 ms or later.
                        if (expectedResponseLength <= 0 && !_useTerminator && buffer.Count > 0)
                        {
                            var idleMs = (DateTime.UtcNow - lastReceived).TotalMilliseconds;
                            if (idleMs >= IdleGapMs)
                            {
                                var response = buffer.ToArray();
                                var elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
                                WireLog("r", logId,
                                    $"RX idle {idleMs:F0}ms after {elapsedMs:F1}ms {response.Length}B {WireFormat.ToHex(response)} |{WireFormat.ToAsciiSafe(response)}|");
                                RaiseDataReceived(response);
                                return new TransactResult(TransactStatus.Ok, response, false, response.Length, elapsedMs, null);
                            }
                        }

                        // The 10 ms poll sets how finely the idle gap and the timeout are
                        // measured.
                        await Task.Delay(10, ct);
                    }

                    // On timeout, any bytes gathered so far, including an unterminated frame or
                    // bytes left after rejected frames, go back as a partial Timeout result with
                    // the partial flag set.
                    if (buffer.Count > 0)
                    {
                        var partial = buffer.ToArray();
                        var elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
                        _logger.LogWarning(
                            "[{RadioName}] Transact {Id} timed out after {ElapsedMs}ms with {Bytes}B partial response",
                            RadioIdentifier, logId, elapsedMs, partial.Length);
                        WireLog("t", logId,
                            $"TIMEOUT {elapsedMs:F1}ms partial {partial.Length}B req {WireFormat.ToHex(request)} got {WireFormat.ToHex(partial)} |{WireFormat.ToAsciiSafe(partial)}|");
                        return new TransactResult(TransactStatus.Timeout, partial, true, partial.Length, elapsedMs, "Partial response before timeout");
                    }

                    _logger.LogWarning("[{RadioName}] Transact {Id} timed out after {TimeoutMs}ms with no response",
                        RadioIdentifier, logId, timeout.TotalMilliseconds);
                    WireLog("t", logId, $"TIMEOUT {timeout.TotalMilliseconds:F0}ms req {WireFormat.ToHex(request)}");
                    return new TransactResult(TransactStatus.Timeout, null, false, 0, timeout.TotalMilliseconds, "No response before timeout");
                }
                catch (OperationCanceledException)
                {
                    _logger.LogTrace("[{RadioName}] Serial transact {Id} cancelled", RadioIdentifier, logId);
                    WireLog("i", logId, "CANCELED");
                    return new TransactResult(TransactStatus.Canceled, null, false, 0, 0, "Cancelled by caller");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[{RadioName}] Serial transact {Id} error", RadioIdentifier, logId);
                    var deviceFault = ex is IOException or InvalidOperationException or UnauthorizedAccessException;
                    await HandlePortLostAsync("transact", deviceFault);
                    WireLog("e", logId, $"ERR {ex.GetType().Name}: {ex.Message}");
                    RaiseError(ex, ex.Message, isFatal: false);
                    return new TransactResult(TransactStatus.Error, null, false, 0, 0, ex.Message);
                }
            }
            finally { ReleaseIoLockSafely(); }
        }

        /// <summary>
        /// Removes up to and including the first terminator byte and returns that span, terminator
        /// included. Example: [0x46,0x3B,0x49] with ';' gives [0x46,0x3B] and leaves [0x49].
        /// Without a terminator the buffer is left untouched and an empty frame is returned.
        /// </summary>
        internal static bool TryExtractFrame(List<byte> buffer, byte terminator, out byte[] frame)
        {
            var end = buffer.IndexOf(terminator);
            if (end < 0)
            {
                frame = Array.Empty<byte>();
                return false;
            }
            frame = buffer.Take(end + 1).ToArray();
            buffer.RemoveRange(0, end + 1);
            return true;
        }

        /// <summary>
        /// Runs while TransactAsync holds the lock, right after the request is written. Its own
        /// clock starts here, so this timeout counts from after the write rather than from before
        /// it.
        /// </summary>
        private async Task<TransactResult> AwaitCivResponseAsync(byte[] request, TimeSpan timeout, string logId, CancellationToken ct)
        {
            var started = DateTime.UtcNow;
            var assembler = CivResponseAssembler.ForRequest(request, true);
            try
            {
                // A 30 ms start wait, then 5 ms polls. Each read is passed to the assembler, and
                // the loop re-checks IsComplete straight away without waiting.
                await Task.Delay(30, ct);
                while (!assembler.IsComplete)
                {
                    ct.ThrowIfCancellationRequested();
                    // The timeout is checked before each read, so bytes that arrive exactly at the
                    // limit are not read. Whatever the assembler holds is returned as partial, or
                    // null when it holds nothing.
                    if (DateTime.UtcNow - started >= timeout)
                    {
                        var elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
                        var progress = assembler.DescribeProgress();
                        WireLog("t", logId, $"CIV TIMEOUT {elapsedMs:F1}ms {progress}");
                        _logger.LogWarning("[{RadioName}] CI-V transact {Id} timed out after {ElapsedMs}ms: {Progress}",
                            RadioIdentifier, logId, elapsedMs, progress);
                        var partial = assembler.PartialResponse;
                        return new TransactResult(TransactStatus.Timeout, partial.Length != 0 ? partial : null,
                            partial.Length != 0, partial.Length, elapsedMs, "CI-V response incomplete: " + progress);
                    }

                    if (_port!.BytesToRead > 0)
                    {
                        var chunk = new byte[_port.BytesToRead];
                        var read = _port.Read(chunk, 0, chunk.Length);
                        var received = chunk.AsSpan(0, read);
                        WireLog("r", logId, $"CIV RX {read}B {WireFormat.ToHex(received.ToArray())}");
                        assembler.Append(received);
                        continue;
                    }

                    await Task.Delay(5, ct);
                }

                var response = assembler.Response;
                var totalMs = (DateTime.UtcNow - started).TotalMilliseconds;
                // Echo, skipped and mismatched bytes are logged only; the caller gets just
                // assembler.Response.
                if (assembler.Echo.Length != 0)
                    WireLog("r", logId, $"CIV echo {assembler.Echo.Length}B {WireFormat.ToHex(assembler.Echo)}");
                if (assembler.SkippedBytes.Length != 0)
                    WireLog("r", logId, $"CIV skipped {assembler.SkippedBytes.Length}B {WireFormat.ToHex(assembler.SkippedBytes)}");
                if (assembler.MismatchedBytes.Length != 0)
                    WireLog("t", logId, $"CIV mismatched frame discarded {assembler.MismatchedBytes.Length}B {WireFormat.ToHex(assembler.MismatchedBytes)}");
                WireLog("r", logId,
                    $"CIV reply {totalMs:F1}ms {response.Length}B {WireFormat.ToHex(response)} |{WireFormat.ToAsciiSafe(response)}|");
                RaiseDataReceived(response);
                return new TransactResult(TransactStatus.Ok, response, false, response.Length, totalMs, null);
            }
            catch (OperationCanceledException)
            {
                WireLog("i", logId, "CIV CANCELED");
                return new TransactResult(TransactStatus.Canceled, null, false, 0, 0, "Cancelled by caller");
            }
            catch (Exception ex)
            {
                WireLog("e", logId, $"CIV {ex.GetType().Name}: {ex.Message}");
                _logger.LogError(ex, "[{RadioName}] CI-V transact {Id} error", RadioIdentifier, logId);
                return new TransactResult(TransactStatus.Error, null, false, 0, 0, ex.Message);
            }
        }

        /// <summary>
        /// Reads and throws away incoming bytes until the line has been quiet for quietPeriod or
        /// maxWait has passed. Example: with a 100 ms quiet period and a 1 s limit, a device that
        /// keeps talking is drained for the full second.
        /// </summary>
        public override async Task QuiesceReceiveAsync(TimeSpan quietPeriod, TimeSpan maxWait, CancellationToken ct = default)
        {
            await _ioLock.WaitAsync(ct);
            try
            {
                if (_port is null || !_port.IsOpen) return;

                var started = DateTime.UtcNow;
                var lastReceived = DateTime.UtcNow;
                var drained = 0;
                // Since lastReceived starts at the call time, a line that is already silent still
                // waits a full quietPeriod before it counts as quiet.
                while (DateTime.UtcNow - started < maxWait)
                {
                    ct.ThrowIfCancellationRequested();
                    var pending = _port.BytesToRead;
                    if (pending > 0)
                    {
                        var chunk = new byte[pending];
                        var read = _port.Read(chunk, 0, pending);
                        drained += read;
                        lastReceived = DateTime.UtcNow;
                        WireLog("r", null, $"quiesce drained {read}B {WireFormat.ToHex(chunk.Take(read).ToArray())}");
                        // The loop polls again at once after a read and only waits 10 ms when
                        // nothing is pending.
                        continue;
                    }
                    if (DateTime.UtcNow - lastReceived >= quietPeriod) break;
                    await Task.Delay(10, ct);
                }

                // A final clear catches any bytes that arrived between the last read and the loop
                // exit.
                _port.DiscardInBuffer();
                if (drained > 0)
                    WireLog("i", null, $"quiesce discarded {drained} stale bytes before next command");
                else
                    WireLog("i", null, "quiesce: line quiet");
            }
            finally { ReleaseIoLockSafely(); }
        }

        /// <summary>
        /// Disconnects first, which can wait up to 3 s for the lock, and then waits up to 3 s more
        /// to take the lock before disposing it.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await DisconnectAsync();
            CloseWireLogging();
            try
            {
                // The lock is disposed while held and never released. A later release goes through
                // ReleaseIoLockSafely and is ignored. If the wait times out, the lock is left
                // undisposed, so an operation still running can release it normally.
                if (await _ioLock.WaitAsync(IoLockTimeout))
                    _ioLock.Dispose();
                else
                    _logger.LogWarning(
                        "[{RadioName}] Dispose: I/O lock not released within {Seconds}s; lock left undisposed",
                        RadioIdentifier, IoLockTimeout.TotalSeconds);
            }
            catch (ObjectDisposedException)
            {
            }
            GC.SuppressFinalize(this);
        }
    }
}
