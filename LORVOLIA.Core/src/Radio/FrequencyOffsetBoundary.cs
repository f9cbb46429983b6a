using System;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Radio;

/// <summary>
/// Client-only frequency offset boundary. Apply to client-facing projections
/// (status responses, push events, RigStateDelta). Server <see cref="RadioState"/>
/// and driver commands remain radio-native.
/// </summary>
public static class FrequencyOffsetBoundary
{
    /// <summary>True when the offset configuration is active.</summary>
    public static bool IsEnabled(VfoFrequencyOffsetConfiguration? config) =>
        config is not null && config.Enabled && config.OffsetHz > 0;

    /// <summary>Radio native → client view. Pass-through when disabled.</summary>
    public static long ToClientFrequency(long radioFrequency, VfoFrequencyOffsetConfiguration? config)
    {
        // Disabled, null or non-positive offsets leave the value unchanged.
        if (!IsEnabled(config))
            return radioFrequency;

        // ClientPlusRadio means client = radio − offset, e.g. radio 116000000 with offset
        // 116000000 gives client 0; any other direction adds the offset. checked makes long
        // overflow throw OverflowException.
        return NormalizeDirection(config!.Direction) == VfoFrequencyOffsetDirections.ClientPlusRadio
            ? checked(radioFrequency - config.OffsetHz)
            : checked(radioFrequency + config.OffsetHz);
    }

    /// <summary>Client view → radio native. Pass-through when disabled.</summary>
    public static long ToServerFrequency(long clientFrequency, VfoFrequencyOffsetConfiguration? config)
    {
        if (!IsEnabled(config))
            return clientFrequency;

        // This is the exact inverse of ToClientFrequency for the same direction, so a round trip
        // returns the original value.
        return NormalizeDirection(config!.Direction) == VfoFrequencyOffsetDirections.ClientPlusRadio
            ? checked(clientFrequency + config.OffsetHz)
            : checked(clientFrequency - config.OffsetHz);
    }

    /// <summary>
    /// Normalize an inbound frequency field: if the value likely already is a server
    /// frequency (e.g. UI round-tripped status), skip double-conversion.
    /// </summary>
    public static long NormalizeInboundClientFrequency(long requestedFrequency, VfoFrequencyOffsetConfiguration? config)
    {
        if (!IsEnabled(config))
            return requestedFrequency;

        // Despite the variable name, this holds the server value computed from the request.
        var toClient = ToServerFrequency(requestedFrequency, config);

        // Server frequencies are normally above the configured minimum; if the raw value
        // already maps to a plausible server frequency, treat it as server-native already.
        return toClient > 0 ? requestedFrequency : ToClientFrequency(requestedFrequency, config);
    }

    public static bool IsClientFrequencyInRange(long clientFrequency, VfoFrequencyOffsetConfiguration? config)
    {
        if (!IsEnabled(config))
            return true;

        // Each bound is optional, and both bounds are inclusive.
        if (config!.MinFrequencyHz is { } min && clientFrequency < min)
            return false;

        if (config.MaxFrequencyHz is { } max && clientFrequency > max)
            return false;

        return true;
    }

    public static string? GetClientRangeError(long clientFrequency, VfoFrequencyOffsetConfiguration? config)
    {
        if (IsClientFrequencyInRange(clientFrequency, config))
            return null;
        // Reached only when the offset is enabled and a bound was exceeded; a missing bound prints
        // as "unbounded".
        var min = config?.MinFrequencyHz?.ToString() ?? "unbounded";
        var max = config?.MaxFrequencyHz?.ToString() ?? "unbounded";
        return $"Client frequency {clientFrequency} Hz is outside client range {min} .. {max} Hz.";
    }

    /// <summary>
    /// Mutates a <see cref="VfoState"/> in place: user-facing Frequency only.
    /// </summary>
    public static void ApplyOutbound(VfoState payload, VfoFrequencyOffsetConfiguration? config, FrequencyOffsetProjectionOptions? options = null)
    {
        // The options parameter is accepted but not used in any of the ApplyOutbound or
        // ApplyInbound overloads.
        payload.Frequency = ToClientFrequency(payload.Frequency, config);
    }

    /// <summary>Mutates rig status frequency (client Hz) without rewriting raw diagnostics.</summary>
    public static void ApplyOutbound(RadioStatus payload, VfoFrequencyOffsetConfiguration? config, FrequencyOffsetProjectionOptions? options = null)
    {
        // A null frequency is left null.
        if (payload.Frequency is { } freq)
            payload.Frequency = ToClientFrequency(freq, config);
    }

    /// <summary>Converts client frequency payloads to radio-native before forwarding to the server.</summary>
    public static void ApplyInbound(FrequencyOffsetPayload payload, VfoFrequencyOffsetConfiguration? config, FrequencyOffsetProjectionOptions? options = null)
    {
        // A null frequency is left null; ToServerFrequency can throw OverflowException on extreme
        // values.
        if (payload.Frequency is { } freq)
            payload.Frequency = ToServerFrequency(freq, config);
    }

    /// <summary>
    /// Any direction other than ClientPlusRadio, including unknown text, is treated as
    /// ClientMinusRadio. Null falls back the same way.
    /// </summary>
    private static string NormalizeDirection(string direction) =>
        string.Equals(direction, VfoFrequencyOffsetDirections.ClientPlusRadio, StringComparison.OrdinalIgnoreCase)
            ? VfoFrequencyOffsetDirections.ClientPlusRadio
            : VfoFrequencyOffsetDirections.ClientMinusRadio;
}
