using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVOLIA.Core.Adapters;

/// <summary>
/// Assembles an ICOM CI-V response from a serial byte stream.
///
/// When CI-V command echo is enabled, the radio echoes the host's request
/// frame verbatim BEFORE sending its actual response, and the radio's reply
/// uses the reverse addressing (radio→controller).
///
/// This assembler enforces the discipline. It consumes chunks as they
/// arrive from the serial port and emits the response frame only when
/// it has confirmed the bytes that match the expected radio→host
/// direction for the outbound request. Echo bytes are captured and
/// retrievable via <see cref="Echo"/> for diagnostics but never
/// returned as the response.
///
/// If the request frame preamble/addressing is ambiguous, the assembler
/// falls back to "accept any complete CI-V frame after the first echo
/// terminator" so we don't regress paths that the legacy code handled.
/// This is intentionally conservative — we accept that a small number
/// of malformed-request paths still rely on the old behaviour; the
/// dominant healthy path (controller→radio with standard preamble) is
/// handled by the new filter.
///
/// THREAD SAFETY: not thread-safe. One instance per send/receive
/// transaction; do not share.
/// </summary>
public sealed class CivResponseAssembler
{
    /// <summary>Frame end marker.</summary>
    public const byte FrameEnd = 0xFD;

    /// <summary>Frame preamble marker (preceded by 0xFE at byte 0).</summary>
    public const byte FramePreamble = 0xFE;

    /// <summary>Default ICOM controller (host computer) address.</summary>
    public const byte DefaultControllerAddress = 0xE0;

    // ICOM CI-V ACK/NAK semantics:
    //   FB = ACK / OK  — radio accepted the command (write executed)
    //   FA = NAK / NG  — radio refused (range error / invalid subcommand)
    public const byte AnswerOk = 0xFB;
    /// <summary>
    /// A response body that is exactly one of these two bytes is accepted without echoing the
    /// request body. See IsExpectedResponseBody.
    /// </summary>
    public const byte AnswerNg = 0xFA;

    private readonly bool haveExpectedDirection;
    private readonly byte expectedReceiverAddress;    // radio address
    private readonly byte expectedSenderAddress;      // controller/host address
    /// <summary>
    /// Null when no body was given or the body was empty, so poll frames skip the body check.
    /// </summary>
    private readonly byte[]? expectedRequestBody;      // body only: subcommand and data between addresses and FD

    private readonly List<byte> assemblyBuffer = new(32);
    private readonly List<byte> echoBytes = new(16);
    private readonly List<byte> skippedNoisePrefixBytes = new();
    private readonly List<byte> mismatchedFrameBytes = new();
    private Phase phase;
    private byte[]? responseFrame;

    /// <summary>
    /// Constructor for callers that haven't (or can't) parse the request.
    /// In this mode the assembler accepts the FIRST complete CI-V frame
    /// it sees after a complete echo (i.e. legacy behaviour). Use
    /// <see cref="ForRequest"/> when not sure.
    /// </summary>
    public CivResponseAssembler(bool expectEcho = true)
    {
        haveExpectedDirection = false;
        // Without echo the assembler goes straight to scanning for a preamble, and the first
        // complete frame is accepted as the response.
        phase = expectEcho ? Phase.CollectingEcho : Phase.WaitingForResponseStart;
    }

    /// <summary>
    /// Constructor that enforces strict <c>radioAddress → controllerAddress</c>
    /// direction on candidate response frames. Echo bytes (host's own
    /// transmit, whether the adapter echoed them or not) are detected
    /// as "candidate frame whose addressing matches the outbound request"
    /// and retained separately.
    /// </summary>
    /// <param name="radioAddress">CI-V address of the radio</param>
    /// <param name="controllerAddress">CI-V address of the host computer</param>
    /// <param name="requestBody">
    /// Body of the host's request — bytes between the outbound
    /// addresses and the trailing FD, exclusive. For example, for
    /// "79 1E 01 12 FD" (read power max), pass [0x1E, 0x01, 0x12].
    ///
    /// When provided, the assembler requires the candidate response to
    /// echo back this same body — the responder answers the question
    /// asked rather than speaking at the rig. This is the strongest
    /// direction signal we have on timing-stressed serial links: it
    /// distinguishes a real response from "our own frame, late" and
    /// from bus noise carrying valid preamble+addresses. When null, the
    /// body check is skipped (older paths).
    /// </param>
    public CivResponseAssembler(byte radioAddress, byte controllerAddress = DefaultControllerAddress, byte[]? requestBody = null)
    {
        // Directional mode never enters CollectingEcho; echoes are recognised by their addressing
        // once a full frame is in.
        haveExpectedDirection = true;
        expectedReceiverAddress = radioAddress;
        expectedSenderAddress   = controllerAddress;
        expectedRequestBody     = requestBody is { Length: > 0 } ? requestBody : null;
        phase = Phase.WaitingForResponseStart;
    }

    /// <summary>
    /// Build an assembler that targets a specific outbound request.
    /// Falls back to <see cref="CivResponseAssembler(bool)"/> behaviour when the request
    /// frame can't be parsed.
    /// </summary>
    public static CivResponseAssembler ForRequest(byte[] request, bool expectEchoIfMalformed)
    {
        // This needs at least FE FE to from plus one more byte ending in FD. The address bytes
        // must not be FE, so a doubled preamble can't be read as addressing.
        if (request.Length >= 6 &&
            request[0] == FramePreamble &&
            request[1] == FramePreamble &&
            request[2] != FramePreamble &&      // to
            request[3] != FramePreamble &&      // from
            request[^1] == FrameEnd)
        {
            // Body = bytes between the 4 addressing bytes and the trailing FD.
            // Empty bodies (poll frames) skip the echo-body filter; non-empty
            // commands (set, mode_read, power_max,...) require the response
            // to echo them.
            var body = request.AsSpan(4, request.Length - 5).ToArray();
            // The request's "to" byte is the radio and its "from" byte is the controller. The
            // reply is expected with the two reversed.
            return new CivResponseAssembler(radioAddress: request[2], controllerAddress: request[3], requestBody: body);
        }

        // Unparsable requests lose direction and body filtering entirely, leaving only the
        // echo/terminator heuristic.
        return new CivResponseAssembler(expectEchoIfMalformed);
    }

    /// <summary>True once a complete response frame has been captured.</summary>
    public bool IsComplete => phase == Phase.Complete;

    /// <summary>The accepted response frame, or null if incomplete.</summary>
    public byte[]? Response => responseFrame;

    /// <summary>Bytes captured before the response (host's echo of request).</summary>
    public byte[] Echo => echoBytes.ToArray();

    /// <summary>Noise and unrecognised frames skipped before a candidate response frame.</summary>
    public byte[] SkippedBytes => skippedNoisePrefixBytes.ToArray();

    /// <summary>
    /// Frames addressed radio→host seen while directionally constrained but
    /// rejected because their body did not answer the outbound request.
    /// </summary>
    public byte[] MismatchedBytes => mismatchedFrameBytes.ToArray();

    /// <summary>Bytes of the current incomplete frame, if any.</summary>
    public byte[] PartialResponse => assemblyBuffer.ToArray();

    /// <summary>
    /// Append bytes from the serial port. Returns the number of bytes
    /// the assembler actually consumed (caller should preserve the rest
    /// for the next call). Stops consuming the moment a full response
    /// is complete.
    /// </summary>
    public int Append(ReadOnlySpan<byte> incoming)
    {
        int i = 0;
        // Bytes after a completed frame are left unread. The return value tells the caller where
        // to resume with the leftover bytes.
        while (i < incoming.Length && phase != Phase.Complete)
        {
            byte b = incoming[i++];
            switch (phase)
            {
                case Phase.CollectingEcho:
                    echoBytes.Add(b);
                    if (b == FrameEnd)
                    {
                        // First frame terminator after the host's own
                        // transmit; the next frame is the response.
                        phase = Phase.WaitingForResponseStart;
                    }
                    break;

                case Phase.WaitingForResponseStart:
                    if (b == FramePreamble)
                    {
                        assemblyBuffer.Add(b);
                        // A frame starts only after two consecutive FE bytes. A single FE followed
                        // by anything else goes to skipped noise.
                        if (assemblyBuffer.Count == 2) phase = Phase.CollectingResponse;
                    }
                    else
                    {
                        // Bus noise / leading garbage. Log it and reset so an
                        // inter-frame gap junk byte can't prevent acceptance
                        // of the real response that follows.
                        foreach (var discarded in assemblyBuffer) skippedNoisePrefixBytes.Add(discarded);
                        assemblyBuffer.Clear();
                        // A non-FE byte also flushes a lone buffered FE, so "FE 00 FE FE ..."
                        // still syncs on the later pair.
                        skippedNoisePrefixBytes.Add(b);
                    }
                    break;

                case Phase.CollectingResponse:
                    // A preamble byte inside a directional frame: a further
                    // 0xFE straight after the preamble is skipped; a 0xFE
                    // mid-frame means sync was lost, so the partial frame is
                    // dropped and the byte starts a new preamble.
                    if (haveExpectedDirection && b == FramePreamble)
                    {
                        if (assemblyBuffer.Count == 2)
                        {
                            // The extra FE is dropped and not stored, so the preamble stays
                            // exactly two bytes and the addresses stay at indices 2 and 3.
                            skippedNoisePrefixBytes.Add(b);
                        }
                        else
                        {
                            skippedNoisePrefixBytes.AddRange(assemblyBuffer);
                            assemblyBuffer.Clear();
                            assemblyBuffer.Add(b);
                            // The FE kept in the buffer counts as the first preamble byte. One
                            // more FE moves the phase back to CollectingResponse.
                            phase = Phase.WaitingForResponseStart;
                        }
                        break;
                    }
                    assemblyBuffer.Add(b);
                    if (b == FrameEnd)
                    {
                        var candidate = assemblyBuffer.ToArray();

                        // In legacy mode any FD-terminated frame is accepted, including a second
                        // echo or a frame from another device.
                        if (!haveExpectedDirection ||
                            (IsResponseFrame(candidate) && IsExpectedResponseBody(candidate)))
                        {
                            responseFrame = candidate;
                            phase = Phase.Complete;
                        }
                        else
                        {
                            if (IsResponseFrame(candidate))
                            {
                                // Response-shaped frame answering a different
                                // request (e.g. a meter broadcast riding in on
                                // the same reply buffer). Accepting it would
                                // decode the wrong command's data; discard and
                                // keep scanning for our own reply.
                                mismatchedFrameBytes.AddRange(candidate);
                            }
                            else if (IsEchoFrame(candidate))
                            {
                                // Our own request seen late, for example without the echo phase.
                                // It is kept as echo and never returned as the response.
                                echoBytes.AddRange(candidate);
                            }
                            else
                            {
                                skippedNoisePrefixBytes.AddRange(candidate);
                            }
                            assemblyBuffer.Clear();
                            // Rejected frames reset scanning, so several unrelated frames can go
                            // by before the real reply within one Append call.
                            phase = Phase.WaitingForResponseStart;
                        }
                    }
                    break;
            }
        }

        return i;
    }

    private bool IsResponseFrame(byte[] frame)
    {
        // Only addresses are checked here, not the preamble. The buffer always begins FE FE
        // because of how frames are assembled.
        return frame.Length >= 4 &&
               frame[2] == expectedSenderAddress &&     // to == controller
               frame[3] == expectedReceiverAddress;     // from == radio
    }

    private bool IsEchoFrame(byte[] frame)
    {
        return frame.Length >= 4 &&
               frame[2] == expectedReceiverAddress &&   // to == radio (echo)
               frame[3] == expectedSenderAddress;       // from == controller
    }

    private bool IsExpectedResponseBody(byte[] frame)
    {
        if (expectedRequestBody == null) return true;
        // Frame layout: [FE FE] [addr_to] [addr_from] [body…] [FD]
        // → body is frame[4 .. length-2).
        var responseBody = frame.AsSpan(4, frame.Length - 5);

        // Short ICOM ACK/NAK responses do not echo the request body. These
        // are valid for write/control commands but are still direction checked
        // before being enqueued.
        if (responseBody.Length == 1 && (responseBody[0] == AnswerOk || responseBody[0] == AnswerNg))
        {
            return true;
        }

        // Prefix match: a reply to 1E 01 12 must begin with those bytes, and any data after them
        // is allowed.
        return responseBody.StartsWith(expectedRequestBody);
    }

    /// <summary>
    /// Quality observability: short, loggable summary of where the
    /// assembler is in its lifecycle. Useful for surfacing partial-frame
    /// dropouts and adapter-echo issues in wire logs.
    /// </summary>
    public string DescribeProgress()
    {
        // The order of the cases matters: the legacy-mode case comes before the counter checks,
        // and the "no bytes" case must come before the general waiting case.
        return phase switch
        {
            Phase.CollectingEcho                              => "awaiting-echo",
            Phase.WaitingForResponseStart when !haveExpectedDirection
                                                            => $"awaiting-echo (have {echoBytes.Count}b echo)",
            Phase.WaitingForResponseStart
                when echoBytes.Count == 0 && skippedNoisePrefixBytes.Count == 0 && mismatchedFrameBytes.Count == 0
                                                            => "no-bytes-received",
            Phase.WaitingForResponseStart when mismatchedFrameBytes.Count > 0
                                                            => $"awaiting-response-start (echo {echoBytes.Count}b, skipped-prefix {skippedNoisePrefixBytes.Count}b, rejected-frames {mismatchedFrameBytes.Count}b)",
            Phase.WaitingForResponseStart                    => $"awaiting-response-start (echo {echoBytes.Count}b, skipped-prefix {skippedNoisePrefixBytes.Count}b)",
            Phase.CollectingResponse                         => $"collecting ({assemblyBuffer.Count}b so far)",
            Phase.Complete                                   => "complete",
            _                                               => "?",
        };
    }

    private enum Phase
    {
        /// <summary>Capturing leading frame(s) until we see a terminator (legacy/no-direction mode).</summary>
        CollectingEcho,
        /// <summary>Scanning for the start of a candidate response (0xFE0xFE + addresses).</summary>
        WaitingForResponseStart,
        /// <summary>Inside a candidate response frame, terminator not yet seen.</summary>
        CollectingResponse,
        /// <summary>responseFrame is set; assembler refuses further input.</summary>
        Complete,
    }
}
