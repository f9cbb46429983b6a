/*
 * Serves one rigctl text-protocol client session by turning each request line into a reply that
 * follows the protocol's conventions, backed by an emulated radio that the host exposes.
 * ProcessLineAsync parses the line and HandleAsync dispatches on the verb. Query verbs read the
 * host's exposed radio state or capabilities directly. Set verbs build a RequestMessage and run it
 * through the host as this session's owner. Numeric result codes are rendered by Report into a
 * single reply line. The only state kept between calls is a flag set by chk_vfo, which later
 * changes the dump_state output, so that reply depends on whether chk_vfo came first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Contracts.Security;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Emulation.Hamlib;

public sealed class RigctldSession
{
    /// <summary>
    /// Source of radio state and capabilities, and the executor of every control command this
    /// session issues.
    /// </summary>
    private readonly IHamlibBridgeHost _host;
    private readonly string _radioId;
    /// <summary>
    /// Sent as ClientId on each command and passed as the owner identity to ExecuteAsOwnerAsync.
    /// </summary>
    private readonly string _sessionId;
    private readonly ILogger _logger;
    /// <summary>
    /// Set once chk_vfo has been received and never cleared; BuildDumpState receives it, so
    /// dump_state output depends on whether chk_vfo came earlier in this session.
    /// </summary>
    private bool _capAdvertised;

    public RigctldSession(IHamlibBridgeHost host, string radioId, string sessionId, ILogger logger)
    {
        _host = host;
        _radioId = radioId;
        _sessionId = sessionId;
        _logger = logger;
    }

    /// <summary>
    /// Handles one request line and returns the reply text
    /// (multi-line for dump_state and get_info), or <c>null</c>
    /// when the client quits.
    /// </summary>
    public async Task<string?> ProcessLineAsync(string line, CancellationToken ct)
    {
        // The reply has three distinct signals: an empty string for a blank verb (nothing to
        // answer), null for quit so the caller can end the session, and otherwise one or more
        // newline-terminated lines.
        RigctlRequest request;
        try
        {
            request = RigctlProtocol.Parse(line);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Group {Group} received malformed rigctl request: {Line}", _host.GroupId, line);
            // A parse failure is answered with code -1 instead of being thrown, so one bad line
            // does not end the session.
            return RigctlProtocol.FormatReport(-1) + "\n";
        }

        if (request.Verb.Length == 0)
        {
            return string.Empty;
        }

        _logger.LogDebug("Group {Group} Hamlib <= {Request}", _host.GroupId, request.Raw);

        if (request.IsQuit)
        {
            return null;
        }

        try
        {
            var reply = await HandleAsync(request, ct);
            // Newlines are escaped only for the log, so a multi-line reply fits on one log line;
            // the reply itself is returned unchanged.
            var flat = reply.Replace("\n", @"\n");
            if (IsErrorReply(reply))
            {
                _logger.LogWarning("Group {Group} Hamlib => {Request} -> {Reply}", _host.GroupId, request.Raw, flat);
            }
            else
            {
                _logger.LogDebug("Group {Group} Hamlib => {Reply}", _host.GroupId, flat);
            }

            return reply;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller can stop the session. Any other handler
            // exception becomes a -6 reply below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Group {Group} failed to handle rigctl request: {Request}", _host.GroupId, request.Raw);
            return RigctlProtocol.FormatReport(-6) + "\n";
        }
    }

    private async Task<string> HandleAsync(RigctlRequest request, CancellationToken ct)
    {
        // Both the short letter verb and the long backslash verb reach the same handler. Any
        // leading VFO argument has already been removed from args and is carried separately in
        // vfoToken.
        IReadOnlyList<string> args = StripVfoToken(request, out var vfoToken);
        switch (request.Verb)
        {
            case "F":
            case "\\set_freq":
                return await HandleSetFreqAsync(args, vfoToken, ct);
            case "f":
            case "\\get_freq":
                return HandleGetFreq(vfoToken);
            case "M":
            case "\\set_mode":
                return await HandleSetModeAsync(args, vfoToken, ct);
            case "m":
            case "\\get_mode":
                return HandleGetModeSingle(vfoToken);
            case "T":
            case "\\set_ptt":
                return await HandleSetPttAsync(args, ct);
            case "t":
            case "\\get_ptt":
                return HandleGetPtt();
            case "V":
            case "\\set_vfo":
                // Passes the whole request instead of the stripped list, because set_vfo's
                // argument is the VFO itself and must still be present.
                return await HandleSetVfoAsync(request, ct);
            case "v":
            case "\\get_vfo":
                return HandleGetVfo();
            case "S":
            case "\\set_split_vfo":
                return await HandleSetSplitVfoAsync(args, ct);
            case "s":
            case "\\get_split_vfo":
                return HandleGetSplitVfo();
            case "I":
            case string verb when verb == LookupStrings.eg(-2093064431):
                return await HandleSetSplitFreqAsync(args, ct);
            case "i":
            case string verb when verb == LookupStrings.eg(-2093064411):
                return HandleGetSplitFreq();
            case "X":
            case "\\set_split_mode":
                return await HandleSetSplitModeAsync(args, ct);
            case "x":
            case "\\get_split_mode":
                return HandleGetSplitModeSingle();
            case "G":
            case string verb when verb == LookupStrings.eg(-2093064455):
                return await HandleVfoOpAsync(args, ct);
            case "l":
            case "\\get_level":
                return HandleGetLevel(args);
            case "\\dump_state":
                return HandleDumpState();
            case "\\chk_vfo":
                // Only this verb sets the flag; from now on dump_state is built with it set.
                _capAdvertised = true;
                return LookupStrings.eg(-2093070691);
            case "\\get_powerstat":
                return LookupStrings.eg(-2093070691);
            case string verb when verb == LookupStrings.eg(-2093064325):
                return Report(0);
            case string verb when verb == LookupStrings.eg(-2093064348):
                return LookupStrings.eg(-2093070620) + Report(0);
            case string verb when verb == LookupStrings.eg(-2093064570):
                return HandleGetInfo();
            default:
                // Any unrecognised verb gets -11, the same code used elsewhere for unsupported
                // modes, levels and VFO operations.
                return Report(-11);
        }
    }

    // Verbs whose first argument may name the VFO they address.
    private static readonly HashSet<string> VfoVerbs = new(StringComparer.Ordinal)
    {
        LookupStrings.eg(-2093065114), "\\set_freq", LookupStrings.eg(-2093065186), "\\get_freq",
        LookupStrings.eg(-2093065194), "\\set_mode", LookupStrings.eg(-2093065202), "\\get_mode",
        LookupStrings.eg(-2093065210), "\\set_ptt", LookupStrings.eg(-2093065154), "\\get_ptt",
        LookupStrings.eg(-2093065162), "\\set_split_vfo", LookupStrings.eg(-2093065170), "\\get_split_vfo",
        LookupStrings.eg(-2093065178), LookupStrings.eg(-2093064431), LookupStrings.eg(-2093065250), LookupStrings.eg(-2093064411),
        LookupStrings.eg(-2093065258), "\\set_split_mode", LookupStrings.eg(-2093065266), "\\get_split_mode",
        LookupStrings.eg(-2093065274), LookupStrings.eg(-2093064455), LookupStrings.eg(-2093065218), "\\get_level"
    };

    /// <summary>
    /// A VFO is stripped only when all three hold: the verb is in VfoVerbs, there is at least one
    /// argument, and that first argument parses as a VFO token. Otherwise the original arguments
    /// are returned untouched and vfoToken stays null, so a verb whose first argument is not a VFO
    /// keeps it as data.
    /// </summary>
    private static IReadOnlyList<string> StripVfoToken(RigctlRequest request, out string? vfoToken)
    {
        vfoToken = null;
        if (request.Args.Count == 0 || !VfoVerbs.Contains(request.Verb) ||
            !RigctlProtocol.TryParseVfoToken(request.Args[0], out var parsed))
        {
            return request.Args;
        }

        vfoToken = parsed;
        // Returns a new list without the first argument, so every handler indexes its real
        // parameters from zero.
        return request.Args.Skip(1).ToList();
    }

    private async Task<string> HandleSetFreqAsync(IReadOnlyList<string> args, string? vfoToken, CancellationToken ct)
    {
        // Missing, unparseable or non-positive frequencies all get -1 before any command is sent.
        if (args.Count < 1 || !TryParsePositiveLong(args[0], out var frequency))
        {
            return Report(-1);
        }

        var parameters = new Dictionary<string, object?> { [ControlParams.Frequency] = frequency };
        if (vfoToken is not null)
        {
            // The VFO is sent only when the client named one. Otherwise the host decides which
            // VFO is meant.
            parameters[ControlParams.Vfo] = ToGroupVfo(vfoToken);
        }

        return Report(await ExecuteOwnerAsync(CreateRequest(ControlActions.SetFrequency, parameters), ct));
    }

    private async Task<string> HandleSetModeAsync(IReadOnlyList<string> args, string? vfoToken, CancellationToken ct)
    {
        if (args.Count < 1)
        {
            return Report(-1);
        }

        // The exposed state is needed because the Hamlib mode name is mapped against the radio's
        // SupportedModes.
        var state = _host.GetExposedRadioState(_radioId);
        if (state is null)
        {
            return Report(-6);
        }

        var mode = HamlibModeMap.ToRadioMode(args[0], state.SupportedModes);
        if (mode is null)
        {
            // A mode the radio does not support gets -11, which is distinct from -1 for a missing
            // argument.
            return Report(-11);
        }

        var parameters = new Dictionary<string, object?> { [ControlParams.Mode] = mode };
        if (vfoToken is not null)
        {
            parameters[ControlParams.Vfo] = ToGroupVfo(vfoToken);
        }

        return Report(await ExecuteOwnerAsync(CreateRequest(ControlActions.SetMode, parameters), ct));
    }

    private async Task<string> HandleSetPttAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        if (args.Count < 1 || !TryParseBoolOpenClose(args[0], out var ptt))
        {
            return Report(-1);
        }

        var request = CreateRequest(
            ControlActions.SetPtt,
            new Dictionary<string, object?> { [ControlParams.Enabled] = ptt });
        return Report(await ExecuteOwnerAsync(request, ct));
    }

    private async Task<string> HandleVfoOpAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        if (args.Count < 1)
        {
            return Report(-1);
        }

        // Only one VFO operation name is accepted, compared case-insensitively. Every other name
        // is logged and answered with -11 without contacting the radio.
        if (!args[0].Equals(LookupStrings.eg(-2093064987), StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(LookupStrings.eg(-2093065064), _host.GroupId, args[0], _radioId);
            return Report(-11);
        }

        var request = CreateRequest(LookupStrings.eg(-2093065101), new Dictionary<string, object?>());
        return Report(await ExecuteOwnerAsync(request, ct));
    }

    private async Task<string> HandleSetVfoAsync(RigctlRequest request, CancellationToken ct)
    {
        if (request.Args.Count < 1 || !RigctlProtocol.TryParseVfoToken(request.Args[0], out var vfo))
        {
            return Report(-1);
        }

        var select = CreateRequest(EmulatorCommands.SelectVfo, new Dictionary<string, object?> { [ControlParams.Vfo] = ToGroupVfo(vfo) });
        return Report(await ExecuteOwnerAsync(select, ct));
    }

    private async Task<string> HandleSetSplitVfoAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        if (args.Count < 1 || !TryParseBool01(args[0], out var split))
        {
            return Report(-1);
        }

        var parameters = new Dictionary<string, object?> { [ControlParams.Enabled] = split };
        // The second argument is optional. If it is present but does not parse as a VFO, it is
        // ignored instead of failing the request.
        if (args.Count >= 2 && RigctlProtocol.TryParseVfoToken(args[1], out var txVfo))
        {
            parameters[LookupStrings.eg(-2093065011)] = txVfo;
        }

        return Report(await ExecuteOwnerAsync(CreateRequest(LookupStrings.eg(-2093065023), parameters), ct));
    }

    private async Task<string> HandleSetSplitFreqAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        if (args.Count < 1 || !TryParsePositiveLong(args[0], out var frequency))
        {
            return Report(-1);
        }

        // The frequency goes to the radio's current TX VFO, or to B when no state is exposed. Any
        // VFO token the client gave in the request is not used here.
        var txVfo = _host.GetExposedRadioState(_radioId)?.TxVfo ?? EmulatorActivityVfos.B;
        var request = CreateRequest(
            ControlActions.SetFrequency,
            new Dictionary<string, object?> { [ControlParams.Frequency] = frequency, [ControlParams.Vfo] = ToGroupVfo(txVfo) });
        return Report(await ExecuteOwnerAsync(request, ct));
    }

    private async Task<string> HandleSetSplitModeAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        var txVfo = _host.GetExposedRadioState(_radioId)?.TxVfo ?? EmulatorActivityVfos.B;
        // Reuses the normal set-mode path with the TX VFO as the target, so mode validation and
        // the VFO parameter work the same as for set_mode.
        return await HandleSetModeAsync(args, txVfo, ct);
    }

    private static bool TryParsePositiveLong(string token, out long value)
    {
        value = 0;
        // Rounding half away from zero avoids the banker's rounding that Math.Round would
        // otherwise apply to .5 forms.
        if (!decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
        {
            return false;
        }

        // The value is rechecked after rounding. For example, "0.4" passes the positive test but
        // rounds to 0 and is rejected, while "14074000.5" becomes 14074001.
        value = (long)Math.Round(parsed, MidpointRounding.AwayFromZero);
        return value > 0;
    }

    private static bool TryParseBool01(string token, out bool value)
    {
        // Surrounding whitespace is trimmed. A null token becomes null here and falls to the
        // default branch, so it returns false.
        switch (token?.Trim())
        {
            case "1":
                value = true;
                return true;
            case "0":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }

    private static bool TryParseBoolOpenClose(string token, out bool value)
    {
        switch (token?.Trim())
        {
            case "0":
                value = false;
                return true;
            case "1":
            // Besides "1", two fixed words also mean keyed. Only "0" means unkeyed.
            case string trimmed when trimmed == LookupStrings.eg(-2093065848) || trimmed == LookupStrings.eg(-2093065856):
                value = true;
                return true;
            default:
                value = false;
                return false;
        }
    }

    private string HandleGetFreq(string? vfoToken)
    {
        if (!TryResolveVfo(vfoToken, "get_freq", out var state))
        {
            return Report(-6);
        }

        return RigctlProtocol.Value(state.Frequency) + "\n";
    }

    private string HandleGetModeSingle(string? vfoToken)
    {
        if (!TryResolveVfo(vfoToken, "get_mode", out var state))
        {
            return Report(-6);
        }

        // A mode with no Hamlib mapping is reported as the protocol's USB constant. A non-positive
        // filter width is reported as 0. The reply is two lines: the mode, then the width.
        var mode = HamlibModeMap.ToHamlibMode(state.Mode) ?? RigctlProtocol.ModeUsb;
        var width = state.FilterWidth > 0 ? state.FilterWidth : 0;
        return mode + "\n" + width.ToString(CultureInfo.InvariantCulture) + "\n";
    }

    private bool TryResolveVfo(string? vfoToken, string verbForLog, out VfoState state)
    {
        state = null!;
        var radioState = _host.GetExposedRadioState(_radioId);
        if (radioState is null)
        {
            return false;
        }

        // Without an explicit VFO token, the radio's active VFO is used. A key that is missing
        // from Vfos is logged together with the known keys, and the caller answers -6.
        var key = vfoToken ?? radioState.ActiveVfo;
        if (!radioState.Vfos.TryGetValue(key, out var channel))
        {
            _logger.LogWarning(
                "Group {Group} {Verb} for VFO {Vfo} on radio {Radio}, but the emulator exposes {Known}",
                _host.GroupId, verbForLog, key, _radioId, string.Join(", ", radioState.Vfos.Keys));
            return false;
        }

        state = channel;
        return true;
    }

    private string HandleGetPtt()
    {
        var state = _host.GetExposedRadioState(_radioId);
        return state is null
            ? Report(-6)
            : (state.Ptt ? "1" : "0") + "\n";
    }

    private string HandleGetVfo()
    {
        var state = _host.GetExposedRadioState(_radioId);
        return state is null
            ? Report(-6)
            : ToHamlibVfo(state.ActiveVfo) + "\n";
    }

    private string HandleGetSplitVfo()
    {
        var state = _host.GetExposedRadioState(_radioId);
        return state is null
            ? Report(-6)
            : (state.Split ? "1" : "0") + "\n" + ToHamlibVfo(state.TxVfo) + "\n";
    }

    private string HandleGetSplitFreq()
    {
        var state = _host.GetExposedRadioState(_radioId);
        // A missing state and a TX VFO that is absent from Vfos both give -6.
        if (state is null || !state.Vfos.TryGetValue(state.TxVfo, out var channel))
        {
            return Report(-6);
        }

        return RigctlProtocol.Value(channel.Frequency) + "\n";
    }

    private string HandleGetSplitModeSingle()
    {
        var state = _host.GetExposedRadioState(_radioId);
        if (state is null || !state.Vfos.TryGetValue(state.TxVfo, out var channel))
        {
            return Report(-6);
        }

        var mode = HamlibModeMap.ToHamlibMode(channel.Mode) ?? RigctlProtocol.ModeUsb;
        var width = channel.FilterWidth > 0 ? channel.FilterWidth : 0;
        return mode + "\n" + width.ToString(CultureInfo.InvariantCulture) + "\n";
    }

    private string HandleGetLevel(IReadOnlyList<string> args)
    {
        if (args.Count < 1)
        {
            return Report(-1);
        }

        var state = _host.GetExposedRadioState(_radioId);
        if (state is null)
        {
            return Report(-6);
        }

        var metering = state.Metering;
        // Level names are upper-cased, so they match case-insensitively. A level whose reading is
        // null gives -11 instead of a number.
        var token = args[0].ToUpperInvariant();
        switch (token)
        {
            case "STRENGTH":
            {
                if (metering.SignalDbm is not { } dbm)
                {
                    return Report(-11);
                }

                var sUnits = (long)Math.Round(dbm + 73d); // 0 at S9, 60 at S9+60
                return RigctlProtocol.Value(sUnits) + "\n";
            }
            case "SWR":
            {
                if (metering.Swr is not { } swr)
                {
                    return Report(-11);
                }

                return FormatLevel(swr);
            }
            case "RFPOWER":
            {
                // RF power is offered only when the radio lists the power command. The raw value
                // is divided by 100, so a reading of 50 is reported as 0.5.
                if (!state.AvailableCommands.Any(c => c == EmulatorCommands.Power))
                {
                    return Report(-11);
                }

                var watts = metering.Power / 100d;
                return FormatLevel(watts);
            }
            case "RAWPOWERMETER":
            {
                if (metering.PowerMeter is not { } raw)
                {
                    return Report(-11);
                }

                return FormatLevel(raw);
            }
            case "POWERMETER":
            {
                if (metering.PowerWatts is not { } watts)
                {
                    return Report(-11);
                }

                return FormatLevel(watts);
            }
            default:
                return Report(-11);
        }
    }

    private static string FormatLevel(double value)
    {
        // Prints up to six decimals with no trailing zeros, with a dot separator regardless of
        // culture. For example, 2.0 gives "2", 1.5 gives "1.5" and 1.23456789 gives "1.234568".
        return value.ToString("0.######", CultureInfo.InvariantCulture) + "\n";
    }

    private string HandleGetInfo()
    {
        var state = _host.GetExposedRadioState(_radioId);
        if (state is null)
        {
            return Report(-6);
        }

        var vfoA = LookupStrings.eg(-2093070604);
        var a = GetVfoOrHole(state, vfoA);
        var b = GetVfoOrHole(state, EmulatorActivityVfos.B);
        // The TX VFO shown in the info is the split TX VFO only while split is on; otherwise it is
        // the active VFO.
        var txVfo = state.Split ? state.TxVfo : state.ActiveVfo;
        // The display name falls back from Model to RadioName to RadioId, skipping blank or
        // whitespace-only values.
        var name = !string.IsNullOrWhiteSpace(state.Model)
            ? state.Model
            : !string.IsNullOrWhiteSpace(state.RadioName) ? state.RadioName : state.RadioId;

        var headerLines = new StringBuilder()
            .Append(FormatDualWatchInfoLine(RigctlProtocol.VfoA, a, state.ActiveVfo == vfoA, txVfo == vfoA))
            .Append(FormatDualWatchInfoLine(RigctlProtocol.VfoB, b, state.ActiveVfo == EmulatorActivityVfos.B, txVfo == EmulatorActivityVfos.B))
            .Append("Dual watch active: ")
            .Append(state.Split ? '1' : '0')
            .Append(LookupStrings.eg(-2093065648))
            .Append("Model: ")
            .Append(name)
            .Append('\n')
            .Append(LookupStrings.eg(-2093065611))
            .Append(LookupStrings.eg(-2093065629))
            .Append(LookupStrings.eg(-2093065723))
            .ToString();

        var infoBytes = Encoding.ASCII.GetBytes(headerLines);
        // The checksum covers the ASCII bytes of all header lines, including their trailing
        // newlines. It is appended as a final line in eight upper-case hex digits, so any change
        // to the header text changes it.
        var crc = Crc32Ieee(infoBytes);
        return $"{headerLines}Info crc32: 0x{crc:X8}\n";
    }

    private static VfoState GetVfoOrHole(RadioState state, string vfo)
    {
        // A VFO that the radio does not expose is replaced by an empty VfoState carrying only its
        // name, so the info still prints a line for it with default values.
        return state.Vfos.TryGetValue(vfo, out var channel)
            ? channel
            : new VfoState { Vfo = vfo };
    }

    private static string FormatDualWatchInfoLine(string tag, VfoState state, bool active, bool tx)
    {
        var modeToken = HamlibModeMap.ToHamlibMode(state.Mode) ?? RigctlProtocol.ModeUsb;
        // Produces, for example, "tag: 14074000 USB 3000 1 0" using invariant formatting, where
        // the last two fields are the active and TX flags.
        var line = FormattableString.Invariant($"{tag}: {state.Frequency} {modeToken} {state.FilterWidth} {(active ? 1 : 0)} {(tx ? 1 : 0)}");
        return line + '\n';
    }

    private static uint Crc32Ieee(ReadOnlySpan<byte> data)
    {
        // The lookup table is rebuilt on every call. It is the reflected CRC-32 table for
        // polynomial 0xEDB88320.
        var table = new uint[256];
        for (var i = 0u; i < 256; i++)
        {
            var c = i;
            for (var j = 0; j < 8; j++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[i] = c;
        }

        // Standard CRC-32 processing: the register starts with all bits set, is updated one byte
        // at a time through the table, and is inverted at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return ~crc;
    }

    private string HandleDumpState()
    {
        var caps = _host.GetCapabilities(_radioId);
        if (caps is null)
        {
            return Report(-6);
        }

        // The capabilities are passed together with the chk_vfo flag, so the same capabilities can
        // produce different dump_state text before and after chk_vfo.
        return RigctlProtocol.BuildDumpState(caps, _capAdvertised);
    }

    private RequestMessage CreateRequest(string action, Dictionary<string, object?> parameters)
    {
        return new RequestMessage { Action = action, RadioId = _radioId, ClientId = _sessionId, Params = parameters };
    }

    private async Task<int> ExecuteOwnerAsync(RequestMessage request, CancellationToken ct)
    {
        // Every control command is run as owner with this session's id. Any failure is logged with
        // the host's error code and message and collapsed to -1, so the client never sees the
        // host's own codes.
        var response = await _host.ExecuteAsOwnerAsync(_radioId, _sessionId, request, ct);
        if (response.Success)
        {
            return 0;
        }

        _logger.LogWarning(
            "Group {Group} Hamlib command {Action} failed: {Code} {Message}",
            _host.GroupId, request.Action, response.Error?.Code, response.Error?.Message);
        return -1;
    }

    private static string Report(int code)
    {
        return RigctlProtocol.FormatReport(code) + "\n";
    }

    /// <summary>
    /// Treats a reply as an error only if it starts with the fixed report prefix and the integer
    /// after the first five characters, up to the first newline, is negative. For example, with a
    /// newline at index 8 the parsed span is indices 5 to 7; a code of 0 counts as success.
    /// </summary>
    private static bool IsErrorReply(string reply) =>
        reply.StartsWith(LookupStrings.eg(-2093065833), StringComparison.Ordinal)
        && int.TryParse(reply.AsSpan(5, reply.IndexOf('\n') is >= 0 and var i ? i - 5 : reply.Length - 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
        && code < 0;

    // ---- Hamlib <-> emulator vocabulary translation ------------------------------------

    /// <summary>The group's name of a VFO: "B" for Hamlib's VFOB; a name taken from the radio state stays as it is.</summary>
    private static string ToGroupVfo(string vfo) => vfo.StartsWith("VFO", StringComparison.Ordinal) ? vfo[3..] : vfo;

    /// <summary>
    /// The VFO name is upper-cased before matching, so the match is case-insensitive. B maps to
    /// VFOB and All maps to the dual-watch token; any other value, including null, maps to VFOA.
    /// </summary>
    private static string ToHamlibVfo(string emulatorVfo) => emulatorVfo?.ToUpperInvariant() switch
    {
        EmulatorActivityVfos.B => RigctlProtocol.VfoB,
        EmulatorActivityVfos.All => RigctlProtocol.VfoDw,
        _ => RigctlProtocol.VfoA
    };
}
