/*
 * Turns FlexRadio status push messages into radio state changes. Handle picks one of four parsers
 * by command name. Each parser splits its key=value arguments with ParseKeyValuePairs and changes
 * state only through the host's UpdateState, logging through the host. Slice messages only take
 * effect when their index letter matches one of the two configured letters, which map to
 * RadioState.SliceA and SliceB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Logging;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Applies FlexRadio unsolicited status push events (slice, interlock, transmit, atu)
/// to the accumulated radio state via <see cref="IPushHost.UpdateState"/>.
/// </summary>
internal sealed class FlexStatusHandler : IPushComputedHandler
{
    private readonly IPushHost _host;

    /// <summary>
    /// The configured slice letters, stored uppercase, that HandleSlice compares against the
    /// incoming index_letter.
    /// </summary>
    private readonly char _sliceLetterA;
    private readonly char _sliceLetterB;

    /// <summary>
    /// Constructs a handler that only admits slice events for the configured pair of slice
    /// letters. Defaults to AB; empty or whitespace input falls back to AB, and other input is
    /// uppercased.
    /// </summary>
    public FlexStatusHandler(IPushHost host, string slicePair = "AB")
    {
        _host = host;
        // Only the first two characters are used: "cd" gives 'C' and 'D', while a single "C" gives
        // 'C' and the default 'B'.
        var trimmed = string.IsNullOrWhiteSpace(slicePair) ? "AB" : slicePair.ToUpperInvariant();
        _sliceLetterA = trimmed.Length > 0 ? trimmed[0] : 'A';
        _sliceLetterB = trimmed.Length > 1 ? trimmed[1] : 'B';
    }

    public void Handle(string command, string[] args, int ourTrx)
    {
        // Any exception from a parser is logged as a warning and swallowed, so one bad message
        // does not stop later pushes. Unknown commands fall through the switch and are ignored.
        try
        {
            switch (command)
            {
                case "slice":
                    HandleSlice(args);
                    break;
                case "interlock":
                    HandleInterlock(args);
                    break;
                case "transmit":
                    HandleTransmit(args);
                    break;
                case "atu":
                    HandleAtu(args);
                    break;
            }
        }
        catch (Exception ex)
        {
            _host.Logger.LogWarning(ex, "[{RadioId}] FlexStatusHandler.Handle failed for command={Command}", _host.RadioId, command);
        }
    }

    private void HandleSlice(string[] args)
    {
        // The first argument must be the numeric slice handle, otherwise the whole message is
        // dropped; key=value pairs are read from index 1.
        if (args.Length < 1 || !int.TryParse(args[0], out int sliceHandle))
            return;

        Dictionary<string, string> pairs = ParseKeyValuePairs(args, 1);
        string? sliceLetter = null;
        // Letters other than the two configured ones leave sliceLetter null, so the message
        // changes nothing.
        if (pairs.TryGetValue("index_letter", out var letterRaw) && letterRaw.Length > 0)
        {
            char letter = char.ToUpperInvariant(letterRaw[0]);
            if (letter == _sliceLetterA) sliceLetter = RadioState.SliceA;
            else if (letter == _sliceLetterB) sliceLetter = RadioState.SliceB;
        }

        // in_use=0 replaces the VFO with an empty one and returns early, so other fields in the
        // same message are not applied. in_use=1 bumps BandIndexSequence and then continues.
        if (pairs.TryGetValue("in_use", out var inUseRaw))
        {
            bool sliceInUse = inUseRaw == "1";
            if (!sliceInUse && sliceLetter != null)
            {
                _host.UpdateState(s => s.Vfos[sliceLetter] = RadioState.CreateEmptyVfo(sliceLetter));
                _host.Logger.LogDebug("[{RadioId}] Slice {Slice}: empty VFO (slice unloaded)", _host.RadioId, sliceHandle, sliceLetter);
                return;
            }
            else if (sliceInUse && sliceLetter != null)
            {
                _host.UpdateState(s => s.BandIndexSequence++);
                _host.Logger.LogDebug("[{RadioId}] Slice {Slice} ({Letter}): slice reloaded (in_use=1) — bumped BandIndexSequence to invalidate per-page band caches", _host.RadioId, sliceHandle, sliceLetter);
            }
        }

        if (sliceLetter == null)
            return;

        if (pairs.ContainsKey("index_letter"))
        {
            _host.UpdateState(s => s.ActiveSlice = sliceLetter);
        }

        if (pairs.TryGetValue("RF_frequency", out var freqRaw) && double.TryParse(freqRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out double freqMhz))
        {
            // Converts MHz text to whole hertz, for example "14.0745" gives 14074500.
            long freqHz = (long)Math.Round(freqMhz * 1_000_000.0, MidpointRounding.AwayFromZero);
            _host.UpdateState(s => s.WithVfo(sliceLetter, vfo => vfo.Frequency = freqHz));
        }

        if (pairs.TryGetValue("mode", out var modeRaw))
        {
            // Uses the handbook's reverse mode map when it has the radio's mode text, and
            // otherwise stores the raw text unchanged.
            string normalizedMode = _host.Handbook.ReverseModeMap.TryGetValue(modeRaw, out var mapped) ? mapped : modeRaw;
            _host.UpdateState(s => s.WithVfo(sliceLetter, vfo => vfo.Mode = normalizedMode));
        }

        if (pairs.TryGetValue("rx_ant", out var rxAntRaw) && int.TryParse(rxAntRaw, out int rxAntIdx) &&
            pairs.TryGetValue("tx_ant", out var txAntRaw) && int.TryParse(txAntRaw, out int txAntIdx))
        {
            int splitOffset = Math.Abs(txAntIdx - rxAntIdx);
            _host.UpdateState(s => s.WithVfo(sliceLetter, vfo => vfo.Split = splitOffset));
        }

        // Only tx=1 moves TxVfo to this slice; tx=0 leaves it as it was.
        if (pairs.TryGetValue("tx", out var txRaw) && txRaw == "1")
        {
            _host.UpdateState(s => s.TxVfo = sliceLetter);
        }
    }

    private void HandleInterlock(string[] args)
    {
        // A first argument without '=' is treated as a leading token and skipped; when args is
        // empty or already starts with a pair, parsing begins at 0.
        int offset = (args.Length == 0 || args[0].Contains('=')) ? 0 : 1;
        Dictionary<string, string> pairs = ParseKeyValuePairs(args, offset);
        if (pairs.TryGetValue("state", out var stateRaw))
        {
            // Only READY, in any letter case, counts as ready; every other value sets
            // InterlockReady to false.
            bool ready = stateRaw.Equals("READY", StringComparison.OrdinalIgnoreCase);
            _host.UpdateState(s => s.InterlockReady = ready);
            if (ready)
                _host.Logger.LogDebug("[{RadioId}] FlexInterlockState=READY", _host.RadioId);
            else
                _host.Logger.LogDebug("[{RadioId}] FlexInterlockState={State}", _host.RadioId, stateRaw);
        }

        // tx_allowed=0 is only logged and does not change state.
        if (pairs.TryGetValue("tx_allowed", out var txAllowedRaw) && txAllowedRaw == "0")
        {
            _host.Logger.LogWarning("[{RadioId}] Flex interlock reports transmit not allowed", _host.RadioId);
        }
    }

    private void HandleTransmit(string[] args)
    {
        int offset = (args.Length == 0 || args[0].Contains('=')) ? 0 : 1;
        var pairs = ParseKeyValuePairs(args, offset);

        // Non-numeric interlock_state values are ignored, so the last numeric value stays in
        // state.
        if (pairs.TryGetValue("interlock_state", out var interlockRaw) && int.TryParse(interlockRaw, out int interlockState))
        {
            _host.UpdateState(s => s.InterlockState = interlockState);
        }
    }

    private void HandleAtu(string[] args)
    {
        int offset = (args.Length == 0 || args[0].Contains('=')) ? 0 : 1;
        var pairs = ParseKeyValuePairs(args, offset);

        // Zero, negative or non-numeric states are ignored, so both ATU fields keep their last
        // positive value.
        if (pairs.TryGetValue("state", out var stateRaw) && int.TryParse(stateRaw, out int stateVal) && stateVal > 0)
        {
            _host.UpdateState(s => { s.AtuStatus = stateVal; s.AtuState = stateVal; });
            _host.Logger.LogDebug("[{RadioId}] ATU state derived from atu state field: state={State}", _host.RadioId, stateVal);
        }
    }

    private static Dictionary<string, string> ParseKeyValuePairs(string[] args, int offset)
    {
        // Keys match in any letter case, and a repeated key keeps its last value. Tokens without
        // '=' or starting with '=' are skipped, and values may be empty, for example "mode=" gives
        // mode mapped to "".
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = offset; i < args.Length; i++)
        {
            int eqIdx = args[i].IndexOf('=');
            if (eqIdx > 0)
            {
                string key = args[i][..eqIdx].Trim();
                string value = args[i][(eqIdx + 1)..].Trim();
                if (key.Length > 0)
                    pairs[key] = value;
            }
        }
        return pairs;
    }
}
