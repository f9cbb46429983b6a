/*
 * Checks a proposed configuration against the current one and the live group statuses, returning
 * the first conflict as an ErrorInfo or null when the update may go ahead. Validate walks the
 * groups of the new configuration, pairs each with the current group of the same Id, and for a
 * running group first applies the group-level test, then the per-radio test. A radio counts as
 * changed when RadioConfigurationsEqual, built from the nested null-aware equality helpers,
 * reports a difference, and it blocks the update only if IsRadioRuntimeActive says the status
 * shows it as live.
 */
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Validation;

/// <summary>
/// Validates configuration updates against currently-active resources.
/// </summary>
public static class ConfigurationChangePolicy
{
    /// <summary>
    /// Stops at the first conflict, so groups are checked in newConfig order, and within a group
    /// the group-level error takes precedence over any radio error.
    /// </summary>
    public static ErrorInfo? Validate(
        LorvoLiaConfiguration currentConfig,
        LorvoLiaConfiguration newConfig,
        IReadOnlyDictionary<string, GroupStatus> groupStatuses)
    {
        foreach (var newGroup in newConfig.Groups)
        {
            var currentGroup = currentConfig.Groups.FirstOrDefault(g => g.Id == newGroup.Id);
            if (currentGroup is null)
            {
                // A group absent from the current configuration has nothing running under old
                // settings, so it is accepted unchecked; groups present only in currentConfig are
                // never visited here.
                continue;
            }

            // A missing status entry becomes null, and the "== true" tests below treat null as not
            // running, so a group without status accepts every change.
            var groupStatus = groupStatuses.TryGetValue(newGroup.Id, out var status) ? status : null;
            if (groupStatus?.IsRunning == true && HasGroupLevelConfigurationChanged(currentGroup, newGroup))
            {
                return new ErrorInfo
                {
                    Code = ErrorCodes.GroupMustBeStoppedForConfigurationChange,
                    Message = $"Group '{newGroup.Id}' must be disabled before updating name, control port, authentication, autostart, or shutdown policy."
                };
            }

            foreach (var newRadio in newGroup.Radios)
            {
                var currentRadio = currentGroup.Radios.FirstOrDefault(r => r.Id == newRadio.Id);
                // Radios new to the group and radios whose settings are identical need no check;
                // removing or adding a radio is caught by the radio-id comparison in the
                // group-level test instead.
                if (currentRadio is null || RadioConfigurationsEqual(currentRadio, newRadio))
                {
                    continue;
                }

                // A radio counts as active only when the running group's status lists it in an
                // active state. A changed radio absent from the status, idle in it, or in a group
                // that has no status entry or does not run, is accepted.
                if (groupStatus?.IsRunning == true &&
                    groupStatus.Radios.Any(r => r.RadioId == newRadio.Id && IsRadioRuntimeActive(r.ConnectionState)))
                {
                    return new ErrorInfo
                    {
                        Code = ErrorCodes.RadioMustBeStoppedForConfigurationChange,
                        Message = $"Radio '{newRadio.Id}' must be disabled before temporarily changing connection or runtime settings in group '{newGroup.Id}'."
                    };
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Treats the set of radio Ids as group-level, so adding or removing a radio in a running group
    /// is rejected, while reordering them is not.
    /// </summary>
    public static bool HasGroupLevelConfigurationChanged(GroupConfiguration currentGroup, GroupConfiguration newGroup)
    {
        if (!string.Equals(currentGroup.Name, newGroup.Name, StringComparison.Ordinal) ||
            currentGroup.ControlPort != newGroup.ControlPort ||
            currentGroup.AutoStart != newGroup.AutoStart ||
            currentGroup.ShutdownPolicy != newGroup.ShutdownPolicy ||
            !AuthenticationSettingsEqual(currentGroup.Authentication, newGroup.Authentication))
        {
            return true;
        }

        // Sorting case-insensitively before comparing makes order and letter case irrelevant:
        // current [B, a] and new [A, b] both sort to a/B order and compare equal, giving false.
        var currentRadioIds = currentGroup.Radios
            .Select(r => r.Id)
            .OrderBy(static id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var newRadioIds = newGroup.Radios
            .Select(r => r.Id)
            .OrderBy(static id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // SequenceEqual also compares lengths, so a differing radio count or a duplicated Id, as
        // in [a, a] against [a], reports a change.
        return !currentRadioIds.AsSpan().SequenceEqual(newRadioIds.AsSpan(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Name and Handbook differ in case sensitivity: renaming "rig" to "Rig" is a change, while the
    /// same edit to Handbook is not.
    /// </summary>
    public static bool RadioConfigurationsEqual(RadioConfiguration left, RadioConfiguration right)
    {
        // Enabled is part of this equality, so toggling a radio that the running group's status
        // currently lists as active is itself rejected until that radio is disabled.
        return string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
               string.Equals(left.Handbook, right.Handbook, StringComparison.OrdinalIgnoreCase) &&
               left.Enabled == right.Enabled &&
               ConnectionsEqual(left.Connection, right.Connection) &&
               ReconnectConfigurationsEqual(left.Reconnect, right.Reconnect) &&
               FrequencyOffsetsEqual(left.FrequencyOffset, right.FrequencyOffset);
    }

    /// <summary>
    /// Unknown (never connected), Stopped and Disconnected count as idle, and every other state counts as active. A newly
    /// added status value is therefore treated as active by default.
    /// </summary>
    public static bool IsRadioRuntimeActive(RadioConnectionStatus state)
    {
        return state is not RadioConnectionStatus.Stopped
               and not RadioConnectionStatus.Disconnected
               and not RadioConnectionStatus.Unknown;
    }

    /// <summary>
    /// A null side only equals another null, so replacing null settings with an object whose
    /// Enabled is false still counts as a change.
    /// </summary>
    public static bool AuthenticationSettingsEqual(AuthenticationSettings? left, AuthenticationSettings? right)
    {
        if (left is null && right is null)
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        // Passwords compare ordinally, so any case change in the password is a change.
        return left.Enabled == right.Enabled &&
               string.Equals(left.Password, right.Password, StringComparison.Ordinal);
    }

    /// <summary>
    /// Text fields such as Host, SerialPort and CivAddress compare case-insensitively, and a
    /// missing EnableTelemetry is compared as its default value, so null and the default are equal.
    /// </summary>
    public static bool ConnectionsEqual(ConnectionConfiguration? left, ConnectionConfiguration? right)
    {
        if (left is null && right is null)
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        return string.Equals(left.Type, right.Type, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.SerialPort, right.SerialPort, StringComparison.OrdinalIgnoreCase) &&
               left.BaudRate == right.BaudRate &&
               left.DataBits == right.DataBits &&
               left.StopBits == right.StopBits &&
               string.Equals(left.Parity, right.Parity, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.CivAddress, right.CivAddress, StringComparison.OrdinalIgnoreCase) &&
               left.RtsEnable == right.RtsEnable &&
               left.DtrEnable == right.DtrEnable &&
               string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
               left.Port == right.Port &&
               left.TrxIndex == right.TrxIndex &&
               left.EnableTelemetry.GetValueOrDefault() == right.EnableTelemetry.GetValueOrDefault() &&
               string.Equals(left.SlicePair, right.SlicePair, StringComparison.OrdinalIgnoreCase);
    }

    public static bool ReconnectConfigurationsEqual(ReconnectConfiguration? left, ReconnectConfiguration? right)
    {
        if (left is null && right is null)
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        return left.Enabled == right.Enabled &&
               left.Interval == right.Interval &&
               left.MaxAttempts == right.MaxAttempts;
    }

    public static bool FrequencyOffsetsEqual(FrequencyOffsetConfiguration? left, FrequencyOffsetConfiguration? right)
    {
        if (left is null && right is null)
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        // Checking counts first lets the one-way lookup below prove key-set equality: with equal
        // counts and every left key found in right, no extra right key can exist.
        if (left.Enabled != right.Enabled || left.Vfos.Count != right.Vfos.Count)
        {
            return false;
        }

        foreach (var pair in left.Vfos)
        {
            // Key lookup uses the right dictionary's own comparer, so key case sensitivity follows
            // how that dictionary was built.
            if (!right.Vfos.TryGetValue(pair.Key, out var rightVfo) ||
                !VfoFrequencyOffsetsEqual(pair.Value, rightVfo))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Label is compared case-sensitively while Direction ignores case, so "Up" versus "up" in
    /// Direction is not a change.
    /// </summary>
    private static bool VfoFrequencyOffsetsEqual(
        VfoFrequencyOffsetConfiguration? left,
        VfoFrequencyOffsetConfiguration? right)
    {
        if (left is null && right is null)
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        return left.Enabled == right.Enabled &&
               string.Equals(left.Label, right.Label, StringComparison.Ordinal) &&
               left.OffsetHz == right.OffsetHz &&
               left.MinFrequencyHz == right.MinFrequencyHz &&
               left.MaxFrequencyHz == right.MaxFrequencyHz &&
               string.Equals(left.Direction, right.Direction, StringComparison.OrdinalIgnoreCase);
    }
}
