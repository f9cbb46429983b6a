/*
 * Connects to a network radio over two UDP streams and exchanges CI-V frames with it. ConnectAsync
 * opens the control stream, logs in, obtains a token, opens the CI-V stream, asks the radio to
 * stream towards local ports, and then starts a background loop that renews the token and re-sends
 * the CI-V open when the stream goes quiet. Control replies complete a shared
 * TaskCompletionSource, which the login, token and renewal steps await one at a time. Incoming
 * CI-V payloads go into one unbounded channel, which TransactAsync clears, sends into and reads
 * its reply from under a semaphore. DisconnectAsync stops the loop, then closes the CI-V stream
 * before the control stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LORVOLIA.Core.Adapters.Icom;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Logger;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Adapters
{
    /// <summary>
    /// Adapter for Icom network-capable radios. CI-V is carried over the radio's
    /// UDP control and CI-V streams. Supports transactional queries and
    /// unsolicited frames.
    /// </summary>
    public class IcomNetworkAdapter : AdapterBase
    {
        /// <summary>Time allowed for a UDP stream to open.</summary>
        private static readonly TimeSpan IcomProbeWindow = TimeSpan.FromSeconds(10);

        /// <summary>Time allowed for the radio to answer a login or token request.</summary>
        private static readonly TimeSpan IcomLinkPortStepTimeout = TimeSpan.FromSeconds(5);

        /// <summary>Interval at which the session token is renewed.</summary>
        private static readonly TimeSpan IcomDropoutWindow = TimeSpan.FromSeconds(60);

        /// <summary>CI-V quiet interval after which a keepalive open is sent.</summary>
        private static readonly TimeSpan IcomRetransmitSweepQuietInterval = TimeSpan.FromSeconds(2);

        /// <summary>ExtendedProperties keys: CI-V port (int), network user name and password (strings).</summary>
        public const string IcomCivDataPortKey = "civDataPort";
        public const string IcomUsernameKey = "networkUsername";
        public const string IcomPasswordKey = "networkPassword";

        /// <summary>
        /// Gates the logger output of FailConnect by failure reason, so FailConnect can report how
        /// many times a reason has repeated; the radio log line is written every time.
        /// </summary>
        private readonly RepeatedFailureLog _connectFailureLog = new();

        /// <summary>
        /// The CI-V stream is created only after login and token succeed. It stays null until then
        /// and again after DisconnectAsync, which is what SendAsync and TransactAsync test before
        /// sending.
        /// </summary>
        private IcomUdpStream? _civData;
        private IcomUdpStream? _control;
        /// <summary>
        /// Linked to the token passed to ConnectAsync, so cancelling either that token or this
        /// source stops the keepalive loop; DisconnectAsync cancels it and DisposeAsync disposes
        /// it.
        /// </summary>
        private CancellationTokenSource? _linkCts;
        private Task? _supervisorTask;
        /// <summary>
        /// Bound to an ephemeral local port, whose number goes into the stream request as the audio
        /// port; nothing in this class reads from it.
        /// </summary>
        private UdpClient? _audioUdp;
        private ushort _audioPort;
        /// <summary>
        /// One permit, so only one TransactAsync at a time sends a request and reads from the
        /// unsolicited channel.
        /// </summary>
        private readonly SemaphoreSlim _transactionGate = new(1, 1);
        /// <summary>
        /// Unbounded, so TryWrite from the receive callback does not fail for lack of room.
        /// Multiple writers are allowed because both OnCivPayload and TransactAsync (re-queuing
        /// leftover bytes) write to it.
        /// </summary>
        private readonly Channel<byte[]> _unsolicited = Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        /// <summary>
        /// Holds the pending result of whichever login, token or renewal request was sent last.
        /// Each of those methods replaces it before sending, and OnControlPayload completes it with
        /// the radio's error code, where zero means accepted.
        /// </summary>
        private TaskCompletionSource<uint>? _tokenResult;
        /// <summary>
        /// Inner sequence counter for control-stream requests; each request takes the current value
        /// and post-increments it.
        /// </summary>
        private ushort _innerSeq;
        /// <summary>
        /// Random request id chosen at login and reused by the token, stream, renewal and release
        /// requests. OnControlPayload ignores auth results that carry any other id.
        /// </summary>
        private ushort _tokenRequest;
        /// <summary>
        /// Token taken from the last auth result that carried a non-zero token; it is sent back in
        /// the token, stream, renewal and release requests.
        /// </summary>
        private uint _authInner;
        /// <summary>
        /// This and the next two fields are filled from a capabilities packet on the control stream
        /// and passed to RequestStreamAsync. If none has arrived by then, their initial values are
        /// sent.
        /// </summary>
        private ushort _civAddress;
        /// <summary>
        /// Written by CI-V receipt and by the keepalive re-send, and read by the keepalive loop and
        /// QuiesceReceiveAsync.
        /// </summary>
        private DateTime _lastCivActivity = DateTime.UtcNow;
        private byte[] _capabilities = System.Array.Empty<byte>();
        private string _rigName = string.Empty;
        private string _username = string.Empty;

        /// <summary>
        /// Create a new Icom network adapter.
        /// </summary>
        public IcomNetworkAdapter(ILogger<IcomNetworkAdapter> logger, LORVOLIA.Core.Infrastructure.CoreRuntimePaths runtimePaths)
            : base(logger, runtimePaths) { }
        /// <inheritdoc />
        public override string AdapterType => "Icom";

        /// <inheritdoc />
        public override async Task<bool> ConnectAsync(ConnectionParameters parameters, CancellationToken ct = default)
        {
            // Checked before any state change, so a missing host returns false with State left as
            // it was.
            if (string.IsNullOrWhiteSpace(parameters.Host))
            {
                _logger.LogError("Host not specified for Icom network connection ({Identifier})", RadioIdentifier);
                return false;
            }

            try
            {
                State = ConnectionState.Connecting;
                // Set up before the first packet, so the login and token exchanges below appear in
                // the wire log.
                ConfigureWireLogging();

                // A zero or negative UdpPort falls back to 50001.
                int controlPort = parameters.UdpPort > 0 ? parameters.UdpPort : 50001;
                // The cast to ushort wraps values above 65535; for example, a configured 70000
                // becomes 4464.
                ushort civDataPort = (ushort)IcomExtendedIntProperty(parameters, IcomCivDataPortKey, 50002);
                string username = IcomStringProperty(parameters, IcomUsernameKey);
                // Kept in a field because RequestStreamAsync sends the user name again later.
                _username = username;
                string password = IcomStringProperty(parameters, IcomPasswordKey);
                // Created before any stream opens, but only read when the keepalive loop starts
                // via RunKeepaliveLoop.
                _linkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                RadioLog("INFO",
                    $"Connecting to {parameters.Host}, control port {controlPort}, CI-V port {civDataPort} as '{username}'");

                _control = new IcomUdpStream(
                    parameters.Host, controlPort, "control", _logger,
                    RadioIdentifier, OnControlStreamLog);
                // Handlers are attached before OpenAsync, so no login or capabilities reply can
                // arrive unhandled.
                _control.PayloadReceived += OnControlPayload;
                _control.SessionLost += OnSessionLost;
                if (!await _control.OpenAsync(IcomProbeWindow, ct))
                {
                    return FailConnect(
                        $"Control stream did not open on {parameters.Host}:{controlPort}; check the address and that the radio's network remote is enabled");
                }

                // Login and token must both succeed before the CI-V stream is opened; each failure
                // has already been reported through FailConnect.
                if (!await LoginAsync(username, password, ct))
                {
                    return false;
                }

                if (!await RequestTokenAsync(ct))
                {
                    return false;
                }

                _civData = new IcomUdpStream(
                    parameters.Host, civDataPort, "civ-data", _logger,
                    RadioIdentifier, OnCivStreamLog);
                _civData.PayloadReceived += OnCivPayload;
                _civData.SessionLost += OnSessionLost;
                if (!await _civData.OpenAsync(IcomProbeWindow, ct))
                {
                    return FailConnect(
                        $"CI-V stream did not open on port {civDataPort}; check the radio's CI-V port setting and that no other client holds the stream");
                }

                // Port 0 lets the OS pick a free local port; the number is read back from the
                // bound socket on the next line.
                _audioUdp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                _audioPort = (ushort)((IPEndPoint)_audioUdp.Client.LocalEndPoint!).Port;

                // The CI-V stream's local port and the audio port tell the radio where to send;
                // the radio's reply is not awaited here.
                await RequestStreamAsync(_civData.LocalPort, _audioPort, ct);

                // The first argument is false here and true in DisconnectAsync, which sends the
                // same builder as the close.
                byte[] openCiv = IcomNetworkProtocol.BuildOpenClose(
                    false, 0, _civData.NextInnerSequence(), _civData.LocalId, _civData.RemoteId);
                await _civData.SendAsync(openCiv, true, ct);

                // Resetting the timestamp gives the stream a full quiet interval before the
                // keepalive loop re-sends the open.
                _lastCivActivity = DateTime.UtcNow;
                // Started with CancellationToken.None so the task itself always runs; the loop
                // stops through _linkCts or when State leaves Connected.
                _supervisorTask = Task.Run(RunKeepaliveLoop, CancellationToken.None);
                State = ConnectionState.Connected;
                _logger.LogInformation("Icom stream established for {Identifier} ({Host})",
                    RadioIdentifier, parameters.Host);
                RadioLog("INFO", "Connected");
                return true;
            }
            catch (OperationCanceledException)
            {
                State = ConnectionState.Disconnected;
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Icom connect failed for {Identifier}", RadioIdentifier);
                RadioLog("ERROR", "Connect failed: " + ex.GetType().Name + ": " + ex.Message);
                State = ConnectionState.Error;
                return false;
            }
        }

        /// <summary>Reports a failed connect step and marks the adapter as failed.</summary>
        private bool FailConnect(string reason)
        {
            // The logger line depends on _connectFailureLog and includes the repeat count, while
            // the radio log below always receives the reason.
            if (_connectFailureLog.ShouldLog(reason, out int repeats))
            {
                _logger.LogError("Icom connect failed for {Identifier}: {Reason}{Repeats}",
                    RadioIdentifier, reason, RepeatedFailureLog.Describe(repeats));
            }

            RadioLog("ERROR", "Connect failed: " + reason);
            State = ConnectionState.Error;
            return false;
        }

        /// <summary>Sends the login on the control stream and waits for its result.</summary>
        private async Task<bool> LoginAsync(string username, string password, CancellationToken ct)
        {
            // Random.Next excludes its upper bound, so the id lies in 1 to 0xFFFE and is never
            // zero.
            _tokenRequest = (ushort)System.Random.Shared.Next(1, 0xFFFF);
            // Continuations run asynchronously so that completing the result inside
            // OnControlPayload does not run the waiting connect code on the stream's receive
            // callback.
            _tokenResult = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only the password length is written, never the password itself.
            RadioLog("DEBUG", $"Logging in as '{username}' (password length {password?.Length ?? 0})");

            byte[] login = IcomNetworkProtocol.BuildLogin(
                username, password, "LORVOLIA", 0, _innerSeq++, _tokenRequest, _control!.LocalId, _control.RemoteId);
            WireLog("TX", null, $"Login ({login.Length} bytes): {WireFormat.ToHex(login)}");
            await _control.SendAsync(login, true, ct);

            // A null result is a timeout, while a non-zero value is the radio's error code.
            uint? authReply = await ReadLoginReplyAsync(ct);
            if (authReply == null)
            {
                return FailConnect("Login timed out; the radio did not answer");
            }

            if (authReply != 0)
            {
                return FailConnect(
                    $"Login rejected (0x{authReply:X8}); check the network user name and password configured in the radio");
            }

            RadioLog("DEBUG", "Login accepted");
            return true;
        }

        /// <summary>Requests the session token on the control stream.</summary>
        private async Task<bool> RequestTokenAsync(CancellationToken ct)
        {
            // A fresh result replaces the login one, so a late duplicate login reply cannot
            // complete this request.
            _tokenResult = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Uses _authInner, which OnControlPayload filled from the login reply if that reply
            // carried a non-zero token.
            byte[] tokenReq = IcomNetworkProtocol.BuildToken(
                2, 0, _innerSeq++, _tokenRequest, _authInner, _control!.LocalId, _control.RemoteId);
            WireLog("TX", null, $"Token request ({tokenReq.Length} bytes): {WireFormat.ToHex(tokenReq)}");
            await _control.SendAsync(tokenReq, true, ct);

            uint? tokenReply = await ReadLoginReplyAsync(ct);
            if (tokenReply == null)
            {
                return FailConnect("Token request timed out");
            }

            if (tokenReply != 0)
            {
                return FailConnect($"Token request rejected (0x{tokenReply:X8})");
            }

            RadioLog("DEBUG", "Token accepted");
            return true;
        }

        /// <summary>Waits for the pending login/token result, or null on timeout.</summary>
        private async Task<uint?> ReadLoginReplyAsync(CancellationToken ct)
        {
            Task<uint> reply = _tokenResult!.Task;
            // If ct is cancelled, the cancelled delay task wins WhenAny without throwing, so
            // cancellation returns null just like the 5-second timeout.
            if (await Task.WhenAny(reply, Task.Delay(IcomLinkPortStepTimeout, ct)) != reply)
            {
                return null;
            }

            // The reply has already completed here, so this only unwraps its value.
            return await reply;
        }

        /// <summary>
        /// Runs from the control stream's receive event; exceptions are caught so a malformed
        /// packet does not escape into the stream.
        /// </summary>
        private void OnControlPayload(byte[] payload)
        {
            try
            {
                // Checked independently of the auth result below, so one packet can update the
                // capabilities and still be tested for an auth result.
                if (IcomNetworkProtocol.TryReadCapabilities(payload, out ushort civAddress, out byte[] mac, out string radioName))
                {
                    _civAddress = civAddress;
                    _capabilities = mac;
                    _rigName = radioName;
                    RadioLog("DEBUG",
                        $"Radio capabilities: CI-V 0x{civAddress:X4}, MAC {FormatMac(mac)}, name '{radioName}'");
                }

                if (!IcomNetworkProtocol.TryReadAuthResult(payload, out uint token, out ushort requestId, out uint error))
                {
                    return;
                }

                WireLog("RX", null,
                    $"Auth result ({payload.Length} bytes) token=0x{token:X8} request=0x{requestId:X4} error=0x{error:X8}: {WireFormat.ToHex(payload)}");
                // Auth results for another request id are logged above but do not complete the
                // pending request.
                if (requestId != _tokenRequest)
                {
                    return;
                }

                // A zero token leaves the previous _authInner in place, for example when a renewal
                // reply carries no new token.
                if (token != 0)
                {
                    _authInner = token;
                }

                // TrySetResult ignores a second reply for the same request instead of throwing,
                // and the null check covers replies that arrive before any request exists.
                _tokenResult?.TrySetResult(error);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to handle control payload for {Identifier}", RadioIdentifier);
            }
        }

        /// <summary>
        /// Runs from the CI-V stream's receive event and only queues data; TransactAsync or
        /// DrainUnsolicited decide what each queued chunk is.
        /// </summary>
        private void OnCivPayload(byte[] payload)
        {
            try
            {
                // Packets without CI-V content, or with empty content, neither count as activity
                // nor reach the channel.
                if (!IcomNetworkProtocol.TryExtractCivPayload(payload, out byte[] civ) || civ.Length == 0)
                {
                    return;
                }

                _lastCivActivity = DateTime.UtcNow;
                // The write does not block in the receive callback; the chunk waits until a
                // transaction reads or drains it.
                _unsolicited.Writer.TryWrite(civ);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to handle CI-V payload for {Identifier}", RadioIdentifier);
            }
        }

        /// <summary>
        /// May be called from either stream, the keepalive loop or a failed renewal. The state
        /// check means only the first loss is logged, and a deliberate disconnect is not reported
        /// as a loss.
        /// </summary>
        private void OnSessionLost(string reason)
        {
            if (State == ConnectionState.Error || State == ConnectionState.Disconnected)
            {
                return;
            }

            _logger.LogWarning("Icom session lost for {Identifier}: {Reason}", RadioIdentifier, reason);
            RadioLog("WARN", "Session lost: " + reason);
            // Error makes the keepalive loop exit at its next tick and makes SendAsync and
            // TransactAsync refuse to send.
            State = ConnectionState.Error;
        }

        /// <summary>Asks the radio to start the CI-V and audio streams towards our ports.</summary>
        private async Task RequestStreamAsync(ushort civPort, ushort audioPort, CancellationToken ct)
        {
            // Combines the random request id, the token, the user name and the radio's
            // capabilities with the two local ports; the control inner sequence advances as for
            // other control requests.
            byte[] request = IcomNetworkProtocol.BuildStreamRequest(
                0, _innerSeq++, _tokenRequest, _authInner, _username, _rigName, _civAddress,
                _capabilities, civPort, audioPort, 48000u, _control!.LocalId, _control.RemoteId);
            WireLog("TX", null, $"Stream request ({request.Length} bytes): {WireFormat.ToHex(request)}");
            await _control.SendAsync(request, true, ct);
        }

        /// <summary>
        /// Renews the session token periodically and re-sends the CI-V open when
        /// the CI-V stream has been quiet, for as long as the adapter is connected.
        /// </summary>
        private async Task KeepaliveLoopAsync(CancellationToken ct)
        {
            // Counting starts when the loop starts, so the first renewal comes about 60 seconds
            // after connecting.
            DateTime lastTokenRenewal = DateTime.UtcNow;
            try
            {
                // The 500 ms tick bounds how late either deadline below can be noticed.
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
                while (await timer.WaitForNextTickAsync(ct))
                {
                    // Any state other than Connected ends the loop, including Error set by
                    // OnSessionLost.
                    if (State != ConnectionState.Connected)
                    {
                        break;
                    }

                    if (DateTime.UtcNow - lastTokenRenewal >= IcomDropoutWindow)
                    {
                        lastTokenRenewal = DateTime.UtcNow;
                        // Awaited inline, so a slow renewal (up to the 5-second reply timeout)
                        // delays the quiet check below.
                        await RenewTokenAsync(ct);
                    }

                    if (DateTime.UtcNow - _lastCivActivity >= IcomRetransmitSweepQuietInterval)
                    {
                        // Resetting the timestamp limits re-sends to one per 2 seconds of silence.
                        // For example, with the last data at t=0, the open goes out at the first
                        // tick at or after t=2.0, and the next no earlier than t=4.0.
                        _lastCivActivity = DateTime.UtcNow;
                        RadioLog("WARN", "CI-V stream quiet; re-sending open");
                        byte[] keepalive = IcomNetworkProtocol.BuildOpenClose(
                            false, 0, _civData!.NextInnerSequence(), _civData.LocalId, _civData.RemoteId);
                        await _civData.SendAsync(keepalive, true, ct);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Icom keepalive loop failed for {Identifier}", RadioIdentifier);
                RadioLog("ERROR", "Keepalive failed: " + ex.GetType().Name + ": " + ex.Message);
                // Any other failure ends the session as Error, which is reported once through
                // OnSessionLost.
                OnSessionLost("Keepalive failed: " + ex.Message);
            }
        }

        /// <summary>Renews the session token; a missing or refused renewal ends the session.</summary>
        private async Task RenewTokenAsync(CancellationToken ct)
        {
            // Replaces the pending result, so OnControlPayload completes this renewal rather than
            // an earlier request.
            _tokenResult = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
            byte[] renew = IcomNetworkProtocol.BuildToken(
                5, 0, _innerSeq++, _tokenRequest, _authInner, _control!.LocalId, _control.RemoteId);
            await _control.SendAsync(renew, true, ct);

            uint? reply = await ReadLoginReplyAsync(ct);
            // A renewal cancelled through ct also returns null and is reported here as a timeout.
            if (reply == null)
            {
                OnSessionLost("Token renewal timed out");
                return;
            }

            if (reply != 0)
            {
                OnSessionLost($"Token renewal rejected (0x{reply:X8})");
                return;
            }

            RadioLog("DEBUG", "Token renewed");
        }

        /// <inheritdoc />
        public override async Task<bool> SendAsync(byte[] data, CancellationToken ct = default)
        {
            // Both the stream and the Connected state are required; either one missing returns
            // false without throwing.
            if (_civData == null || State != ConnectionState.Connected)
            {
                return false;
            }

            // Sent outside _transactionGate, so this can interleave with a running transaction,
            // and any reply lands in the channel that the transaction reads.
            byte[] frame = IcomNetworkProtocol.BuildCivData(
                data, 0, _civData.NextInnerSequence(), _civData.LocalId, _civData.RemoteId);
            bool sent = await _civData.SendAsync(frame, true, ct);
            if (sent)
            {
                WireLog("TX", null, $"CI-V ({data.Length} bytes): {WireFormat.ToHex(data)}");
            }

            return sent;
        }

        /// <inheritdoc />
        public override async Task<TransactResult> TransactAsync(
            byte[] request, TimeSpan timeout, int expectedResponseLength = 0, CancellationToken ct = default,
            int echoLength = 0, Func<byte[], bool>? isExpectedFrame = null)
        {
            if (State != ConnectionState.Connected || _civData == null)
            {
                return new TransactResult(TransactStatus.NotConnected, null, false, 0, 0d, "Not connected");
            }

            // Acquired before the try, so cancellation while waiting throws out of the method
            // without calling Release.
            await _transactionGate.WaitAsync(ct);
            // Takes the first 8 hex digits of a new GUID, used only to tie together the wire-log
            // lines of one transaction.
            string txId = Guid.NewGuid().ToString("N").Substring(0, 8);
            DateTime started = DateTime.UtcNow;
            try
            {
                // Frames still queued from before the request are discarded, so they cannot be
                // taken as its reply.
                DrainUnsolicited(txId);
                WireLog("TX", txId, $"CI-V ({request.Length} bytes): {WireFormat.ToHex(request)}");
                byte[] frame = IcomNetworkProtocol.BuildCivData(
                    request, 0, _civData.NextInnerSequence(), _civData.LocalId, _civData.RemoteId);
                if (!await _civData.SendAsync(frame, true, ct))
                {
                    return new TransactResult(TransactStatus.Error, null, false, 0, 0d, "Send failed");
                }

                // The assembler is built from the request itself and is told whether an echo of
                // the request precedes the reply.
                var assembler = CivResponseAssembler.ForRequest(request, echoLength > 0);
                var leftover = new List<byte>();
                while (!assembler.IsComplete)
                {
                    // The whole transaction shares one timeout budget measured from the start, so
                    // a slow chunk leaves less time for the rest.
                    TimeSpan remaining = timeout - (DateTime.UtcNow - started);
                    if (remaining <= TimeSpan.Zero)
                    {
                        return TimeoutResult(assembler, txId, started);
                    }

                    // A new linked source for each read combines the caller's token with the
                    // remaining budget.
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    readCts.CancelAfter(remaining);
                    byte[] chunk;
                    try
                    {
                        chunk = await _unsolicited.Reader.ReadAsync(readCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        return TimeoutResult(assembler, txId, started);
                    }

                    int consumed = assembler.Append(chunk);
                    // Bytes that the assembler did not consume belong to later frames. For
                    // example, a 10-byte chunk with 6 bytes consumed keeps its last 4 bytes.
                    if (consumed < chunk.Length)
                    {
                        leftover.AddRange(chunk[consumed..]);
                    }
                }

                if (leftover.Count > 0)
                {
                    // Leftover bytes are re-queued only on this success path, as one chunk at the
                    // back of the channel, behind anything that arrived during the transaction.
                    _unsolicited.Writer.TryWrite(leftover.ToArray());
                }

                byte[] response = assembler.Response;
                double elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
                if (assembler.Echo.Length != 0)
                {
                    WireLog("RX", txId, $"Echo ({assembler.Echo.Length} bytes): {WireFormat.ToHex(assembler.Echo)}");
                }

                if (assembler.SkippedBytes.Length != 0)
                {
                    WireLog("WARN", txId,
                        $"Skipped ({assembler.SkippedBytes.Length} bytes): {WireFormat.ToHex(assembler.SkippedBytes)}");
                }

                if (assembler.MismatchedBytes.Length != 0)
                {
                    WireLog("WARN", txId,
                        $"Frames not matching the request ({assembler.MismatchedBytes.Length} bytes): {WireFormat.ToHex(assembler.MismatchedBytes)}");
                }

                WireLog("RX", txId,
                    $"Response after {elapsedMs:F1} ms ({response.Length} bytes): {WireFormat.ToHex(response)}");
                // DataReceived is raised only for a completed response, not for timeouts or
                // drained data.
                RaiseDataReceived(response);
                return new TransactResult(TransactStatus.Ok, response, false, response.Length, elapsedMs, null);
            }
            catch (OperationCanceledException)
            {
                WireLog("DEBUG", txId, "Transaction canceled");
                return new TransactResult(TransactStatus.Canceled, null, false, 0, 0d, "Canceled");
            }
            catch (Exception ex)
            {
                WireLog("ERROR", txId, "Transaction failed: " + ex.GetType().Name + ": " + ex.Message);
                _logger.LogError(ex, "Icom transaction failed for {Identifier} ({TransactionId})", RadioIdentifier, txId);
                return new TransactResult(TransactStatus.Error, null, false, 0, 0d, ex.Message);
            }
            finally
            {
                _transactionGate.Release();
            }
        }

        /// <summary>
        /// Returns any partial response the assembler collected, with the flag set only when at
        /// least one byte arrived; otherwise the data is null.
        /// </summary>
        private TransactResult TimeoutResult(CivResponseAssembler assembler, string txId, DateTime started)
        {
            double elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
            string progress = assembler.DescribeProgress();
            WireLog("WARN", txId, $"Timeout after {elapsedMs:F1} ms; {progress}");
            _logger.LogWarning("Icom transaction timed out for {Identifier} ({TransactionId}) after {ElapsedMs} ms: {Progress}",
                RadioIdentifier, txId, elapsedMs, progress);
            byte[] partial = assembler.PartialResponse;
            return new TransactResult(
                TransactStatus.Timeout, partial.Length != 0 ? partial : null, partial.Length != 0,
                partial.Length, elapsedMs, "Timeout: " + progress);
        }

        /// <summary>Discards and logs CI-V data that arrived outside a transaction.</summary>
        private void DrainUnsolicited(string? txId)
        {
            int drained = 0;
            // TryRead does not wait, so only chunks already queued are logged and discarded.
            while (_unsolicited.Reader.TryRead(out byte[]? chunk))
            {
                drained += chunk.Length;
                WireLog("WARN", txId, $"Unsolicited ({chunk.Length} bytes): {WireFormat.ToHex(chunk)}");
            }

            if (drained > 0)
            {
                WireLog("WARN", txId, $"Discarded {drained} unsolicited bytes before the transaction");
            }
        }

        /// <inheritdoc />
        public override async Task QuiesceReceiveAsync(TimeSpan quietPeriod, TimeSpan maxWait, CancellationToken ct = default)
        {
            // Each round drains, waits quietPeriod, and returns once no CI-V data arrived during
            // that wait. Because the deadline is only checked between rounds, the call can exceed
            // maxWait by up to one quietPeriod.
            DateTime deadline = DateTime.UtcNow + maxWait;
            while (DateTime.UtcNow < deadline)
            {
                DrainUnsolicited(null);
                DateTime quietStart = DateTime.UtcNow;
                await Task.Delay(quietPeriod, ct);
                // The keepalive re-send also updates _lastCivActivity, so a re-send during the
                // wait counts as activity and starts another round.
                if (_lastCivActivity < quietStart)
                {
                    return;
                }
            }
        }

        /// <inheritdoc />
        public override async Task DisconnectAsync(CancellationToken ct = default)
        {
            try
            {
                // Cancelling first stops the keepalive loop before the streams it sends on are
                // disposed below.
                _linkCts?.Cancel();
                if (_supervisorTask != null)
                {
                    try
                    {
                        // Waits at most 2 seconds with CancellationToken.None, then moves on even
                        // if the loop has not finished.
                        await _supervisorTask.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Keepalive loop did not stop cleanly for {Identifier}", RadioIdentifier);
                    }

                    _supervisorTask = null;
                }

                if (_civData != null)
                {
                    try
                    {
                        // The close and disconnect go out with CancellationToken.None, so teardown
                        // does not depend on any caller token, and a send failure is only logged
                        // before disposal.
                        byte[] close = IcomNetworkProtocol.BuildOpenClose(
                            true, 0, _civData.NextInnerSequence(), _civData.LocalId, _civData.RemoteId);
                        await _civData.SendAsync(close, true, CancellationToken.None);
                        await _civData.SendDisconnectAsync(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Closing the CI-V stream failed for {Identifier}", RadioIdentifier);
                    }

                    await _civData.DisposeAsync();
                    _civData = null;
                }

                // The control stream closes after the CI-V stream, with a token request (the first
                // argument is 1) followed by the stream disconnect.
                if (_control != null)
                {
                    try
                    {
                        byte[] release = IcomNetworkProtocol.BuildToken(
                            1, 0, _innerSeq++, _tokenRequest, _authInner, _control.LocalId, _control.RemoteId);
                        await _control.SendAsync(release, true, CancellationToken.None);
                        await _control.SendDisconnectAsync(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Closing the control stream failed for {Identifier}", RadioIdentifier);
                    }

                    await _control.DisposeAsync();
                    _control = null;
                }

                _audioUdp?.Dispose();
                _audioUdp = null;
                // Drops any CI-V chunks still queued, so a later connection does not start with
                // stale data.
                DrainUnsolicited(null);
                State = ConnectionState.Disconnected;
                RadioLog("INFO", "Disconnected");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Icom disconnect failed for {Identifier}", RadioIdentifier);
                // Even a failed teardown ends as Disconnected, so OnSessionLost ignores later
                // losses.
                State = ConnectionState.Disconnected;
            }
        }

        /// <inheritdoc />
        public override async ValueTask DisposeAsync()
        {
            // Disconnect runs first because it still cancels _linkCts and uses the streams; the
            // source and the gate are disposed only afterwards.
            await DisconnectAsync();
            _linkCts?.Dispose();
            _transactionGate.Dispose();
            CloseWireLogging();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a positive boxed int is accepted. A long, a numeric string or zero falls back to
        /// the default.
        /// </summary>
        private static int IcomExtendedIntProperty(ConnectionParameters parameters, string key, int fallback)
        {
            if (parameters.ExtendedProperties.TryGetValue(key, out object? value) && value is int number && number > 0)
            {
                return number;
            }

            return fallback;
        }

        private static string IcomStringProperty(ConnectionParameters parameters, string key)
        {
            // Missing or non-string values give an empty string, which the login then sends as-is.
            if (parameters.ExtendedProperties.TryGetValue(key, out object? value) && value is string text)
            {
                return text;
            }

            return string.Empty;
        }

        private static string FormatMac(byte[] mac)
        {
            // Anything other than exactly 6 bytes prints "unknown"; 6 bytes print as
            // colon-separated hex pairs, such as 0A:1B:2C:3D:4E:5F.
            if (mac.Length != 6)
            {
                return "unknown";
            }

            return string.Join(":", mac.Select(b => b.ToString("X2")));
        }

        private void OnControlStreamLog(string level, string message)
        {
            RadioLog(level, message);
        }

        private void OnCivStreamLog(string level, string message)
        {
            RadioLog(level, message);
        }

        /// <summary>
        /// Reads _linkCts when the task starts, after ConnectAsync has created it.
        /// </summary>
        private Task RunKeepaliveLoop()
        {
            return KeepaliveLoopAsync(_linkCts!.Token);
        }
    }
}
