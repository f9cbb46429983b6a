using LORVOLIA.Core.Handbook;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace LORVOLIA.Core.Radio.Sync;

/// <summary>
/// Applies a push message to radio state by looking up its
/// <see cref="PushMessageDefinition"/> in the handbook and writing the
/// matched fields into <see cref="RadioState"/>.
/// </summary>
internal sealed class PushMessageProcessor
{
    private readonly IPushHost _host;

    public PushMessageProcessor(IPushHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Apply a push if the handbook defines it.
    /// </summary>
    /// <param name="command">Upper-cased command name from the wire.</param>
    /// <param name="args">Already-tokenised, already-decoded argument list.
    /// The transport is expected to have done its own
    /// base64/comma-tokenisation before this point.</param>
    /// <param name="ourTrx">The TRX this adapter is bound to. Messages
    /// without <c>trx_arg_index</c> apply unconditionally; messages with
    /// it are applied only when that argument matches.</param>
    /// <returns>True if the handbook defines this command (processed or
    /// trx-mismatched); false if unknown so the caller can fall through
    /// to protocol-specific handling.</returns>
    public bool TryProcess(string command, string[] args, int ourTrx)
    {
        // A command not in the handbook returns false, which is how PushSyncStrategy knows to try
        // the protocol handler next; every other path returns true.
        if (!_host.Handbook.PushMessages.TryGetValue(command, out var def))
        {
            return false;
        }

        // TRX filter gate: messages declaring `trx_arg_index` are applied
        // only when that argument names our TRX.
        if (def.TrxArgIndex is { } trxIdx)
        {
            if (trxIdx >= args.Length)
            {
                _host.Logger.LogTrace(
                    "[{Id}] push {Command} missing TRX arg (idx {Idx}, have {N})",
                    _host.RadioId, command, trxIdx, args.Length);
                // True here keeps a malformed handbook command away from the protocol handler; the
                // message is simply dropped.
                return true;
            }
            // A non-numeric TRX argument counts as a mismatch, so the message is dropped rather
            // than applied to TRX 0.
            if (!int.TryParse(args[trxIdx], out var received) || received != ourTrx)
            {
                return true; // gated out, but we own the command
            }
        }

        // Capture optional VFO/channel selector. When the message declares
        // `vfo_arg_index`, channel-scoped state keys get a VFO suffix.
        string? vfoSelector = null;
        // An out-of-range selector index is ignored quietly; the message is then applied without
        // VFO scoping.
        if (def.VfoArgIndex is { } vIdx && vIdx < args.Length)
        {
            vfoSelector = args[vIdx];
        }

        var parsed = new Dictionary<string, object?>();
        foreach (var field in def.Fields)
        {
            if (field.ArgIndex >= args.Length)
            {
                _host.Logger.LogTrace(
                    "[{Id}] push {Command} missing field arg (field {Key}, idx {Idx}, have {N})",
                    _host.RadioId, command, field.StateKey, field.ArgIndex, args.Length);
                continue;
            }
            var value = ParseFieldValue(args[field.ArgIndex], field);
            if (value is null) continue;

            var key = field.StateKey;
            if (vfoSelector is not null && ModeRequiredState(key))
            {
                // The suffix comes from the selector argument itself, so the value lands on the
                // VFO the message names. Example: "mode" with selector B becomes "mode_B".
                key = $"{key}_{vfoSelector}";
            }
            // A later field with the same state key overwrites an earlier one.
            parsed[key] = value;
        }

        // Nothing is applied when every field was missing or unparsable, so an empty push causes
        // no state update.
        if (parsed.Count > 0)
        {
            _host.ApplyParsedValues(parsed, $"push {command}");
        }
        return true;
    }

    // ─────────────────────────────────────────────────────────────
    //  Per-field decoding
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Convert one decoded wire string into the typed C# value the
    /// <see cref="RadioState"/> expects. The declared format decides
    /// first (value map, boolean flavours, decimal); any other format
    /// falls back to the declared type. Numeric results are then scaled
    /// by the field's multiplier and offset.
    /// </summary>
    private static object? ParseFieldValue(string raw, PushFieldDefinition field)
    {
        // Null or empty input yields null, and the caller then skips the field.
        if (string.IsNullOrEmpty(raw)) return null;

        // Decode based on declared format.
        object? decoded = null;
        // Format is checked before Type, so a field declared with format DEC is decoded as int
        // whatever its type says.
        switch (field.Format.ToUpperInvariant())
        {
            case "MAP":
            case "ENUM":
                // Resolve through the map exact-first, then fall back to
                // case-insensitive.
                if (field.ValueMap.TryGetValue(raw, out var mapped))
                {
                    decoded = mapped;
                    break;
                }
                foreach (var (k, v) in field.ValueMap)
                {
                    if (k.Equals(raw, StringComparison.OrdinalIgnoreCase))
                    {
                        decoded = v;
                        break;
                    }
                }
                // In a value map an unmatched token passes through as the raw string, so map
                // fields never return null for non-empty input.
                decoded ??= raw; // unknown token → pass through
                break;

            case "BOOL":
                // Any other token, including "true" or "on", gives false.
                decoded = raw == "1" || raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
                break;

            case "ONOFF":
                decoded = raw.Equals("on", StringComparison.OrdinalIgnoreCase);
                break;

            case "BIT":
                decoded = raw == "true" || raw == "1";
                break;

            case "DEC":
                // A value that does not fit an int is dropped rather than widened to long.
                if (int.TryParse(raw, out var number))
                {
                    decoded = number;
                }
                break;

            default:
                switch (field.Type.ToLowerInvariant())
                {
                    case "long":
                        if (long.TryParse(raw, out var asLong))
                        {
                            decoded = asLong;
                        }
                        break;

                    case "int":
                        if (int.TryParse(raw, out var asInt))
                        {
                            decoded = asInt;
                        }
                        break;

                    case "double":
                    case "float":
                        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var asDouble))
                        {
                            decoded = asDouble;
                        }
                        break;

                    case "bool":
                        decoded = raw.Equals("on", StringComparison.OrdinalIgnoreCase) || raw == "1";
                        break;

                    default:
                        decoded = raw;
                        break;
                }
                break;
        }

        // Reached only when a numeric parse failed; the field is then skipped rather than written
        // as a default.
        if (decoded is null) return null;

        // Scaling is skipped at the identity values, so a field with multiplier 1 and offset 0
        // keeps its decoded type. Strings and bools are never scaled.
        if (field.Multiplier != 1 || field.Offset != 0)
        {
            if (decoded is long l)
            {
                // The result type follows the type of Multiplier and Offset, not the decoded type.
                // Example: raw "7" with multiplier 10 and offset 3 gives 73.
                decoded = l * field.Multiplier + field.Offset;
            }
            else if (decoded is int n)
            {
                decoded = n * field.Multiplier + field.Offset;
            }
            else if (decoded is double d)
            {
                decoded = d * field.Multiplier + field.Offset;
            }
        }
        return decoded;
    }

    /// <summary>
    /// Whether a state key is scoped per VFO/channel when the push
    /// carries a VFO selector.
    /// </summary>
    private static bool ModeRequiredState(string required)
    {
        // Only these three keys get the VFO suffix; every other key stays shared across VFOs.
        return required.ToLowerInvariant() switch
        {
            "mode" or "data_mode" or "tnf_mode" => true,
            _ => false,
        };
    }
}
