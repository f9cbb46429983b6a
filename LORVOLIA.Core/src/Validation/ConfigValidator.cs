/*
 * Checks a configuration object for problems and returns them as a list of ValidationIssue
 * entries, each with a severity, a path, a field code and a Swedish or English message.
 * ValidateForSave walks the hub settings, then each group and its radios, then runs
 * configuration-wide checks for endpoints claimed twice and audio devices shared between radios.
 * ValidateForStart checks a single group against ports already held by running groups and, when
 * given, the set of audio devices present on the machine. Every child method only appends to the
 * caller's list, so the order of calls fixes the order of issues but never hides an issue.
 */
using System.Net;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Services;

namespace LORVOLIA.Core.Validation;

/// <summary>
/// Validates a configuration and reports issues:
/// errors (save blocked) and warnings (warn but save).
/// </summary>
public static class ConfigValidator
{
    /// <summary>
    /// Character limit applied to both the network user name and the network password. A
    /// 16-character value passes and a 17-character value is an error.
    /// </summary>
    private const int MaxNetworkCredentialLength = 16;

    /// <summary>
    /// Validates the configuration. ValidationIssue.Error = save blocked;
    /// ValidationIssue.Warning = warn but allow.
    /// handbookRepo optional — if null, handbook reference check is skipped.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> ValidateForSave(
        LorvoLiaConfiguration config,
        HandbookRepository? handbookRepo = null)
    {
        // Issues are collected in call order and the same list is returned as the read-only
        // result. An empty list means the configuration passed every check.
        var issues = new List<ValidationIssue>();
        // Group ids compare case-insensitively, so "Main" and "main" count as duplicates. A blank
        // id never enters the set, so several blank ids each get only the "must be given" error.
        var seenGroupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // === HUB ===
        ValidateHubIntegerRanges(config.Hub, issues);
        // Hub checks run before any group check, so hub issues always come first in the result.
        ValidateHubNetworkExposure(config.Hub, issues);
        ValidateHub(config.Hub, issues);

        // Paths use the list index, e.g. "Groups[2]", so two groups with the same or a blank id
        // still get separate paths.
        for (int gi = 0; gi < config.Groups.Count; gi++)
        {
            var group = config.Groups[gi];
            var groupPath = $"Groups[{gi}]";

            // === GROUP ===
            if (string.IsNullOrWhiteSpace(group.Id))
                issues.Add(new ValidationIssue(ValidationSeverity.Error, groupPath, "id",
                    $"Group[{gi}].id måste anges."));
            else if (!seenGroupIds.Add(group.Id))
                issues.Add(new ValidationIssue(ValidationSeverity.Error, groupPath, "id",
                    "Group-id '" + group.Id + "' är duplicerat."));

            // A missing name is only a warning and does not block saving.
            if (string.IsNullOrWhiteSpace(group.Name))
                issues.Add(new ValidationIssue(ValidationSeverity.Warning, groupPath, "name",
                    $"Group '{group.Id}' saknar namn."));

            // Both bounds are inclusive, so 1 and 3600 pass while 0 or 3601 is an error.
            if (group.ReconnectIntervalSeconds < 1 || group.ReconnectIntervalSeconds > 3600)
                issues.Add(new ValidationIssue(ValidationSeverity.Error, groupPath + ".reconnectIntervalSeconds", "reconnectIntervalSeconds",
                    $"Group '{group.Id}'.reconnectIntervalSeconds {group.ReconnectIntervalSeconds} bör vara 1-3600 (sec)."));

            // The null-conditional makes a missing Authentication section count as disabled, so no
            // password is required in that case.
            if (group.Authentication?.Enabled == true && string.IsNullOrWhiteSpace(group.Authentication.Password))
                issues.Add(new ValidationIssue(ValidationSeverity.Error, groupPath + ".authentication", "password",
                    $"Group '{group.Id}'.authentication.enabled är true men password saknas."));

            // Radio ids only have to be unique within one group. The same radio id in two groups
            // passes here, but it still matters for the configuration-wide audio check.
            var seenRadioIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int ri = 0; ri < group.Radios.Count; ri++)
            {
                var radio = group.Radios[ri];
                var radioPath = $"Groups[{gi}].Radios[{ri}]";

                // === RADIO ===
                if (string.IsNullOrWhiteSpace(radio.Id))
                    issues.Add(new ValidationIssue(ValidationSeverity.Error, radioPath, "id",
                        $"Radio[{ri}] i group '{group.Id}' saknar id."));
                else if (!seenRadioIds.Add(radio.Id))
                    issues.Add(new ValidationIssue(ValidationSeverity.Error, radioPath, "id",
                        $"Radio-id '{radio.Id}' duplicerad i group '{group.Id}'."));

                if (string.IsNullOrWhiteSpace(radio.Name))
                    issues.Add(new ValidationIssue(ValidationSeverity.Warning, radioPath, "name",
                        $"Radio '{radio.Id}' i group '{group.Id}' saknar namn."));

                // A blank handbook is always an error. The existence lookup runs only when a
                // repository was passed and the name is not blank, so without a repository any
                // non-blank name passes.
                if (string.IsNullOrWhiteSpace(radio.Handbook))
                    issues.Add(new ValidationIssue(ValidationSeverity.Error, radioPath, "handbook",
                        $"Radio '{radio.Id}' i group '{group.Id}' saknar handbook-referens."));
                else if (handbookRepo != null && !handbookRepo.HandbookExists(radio.Handbook))
                    issues.Add(new ValidationIssue(ValidationSeverity.Error, radioPath, "handbook",
                        $"Radio '{radio.Id}' i group '{group.Id}' refererar handbook '{radio.Handbook}' som inte finns."));

                // The connection type is compared through ConnectionTypes.Matches, not by plain
                // string equality.
                if (ConnectionTypes.Matches(radio.Connection.Type, "serial")
                    && string.IsNullOrWhiteSpace(radio.Connection.SerialPort))
                    issues.Add(new ValidationIssue(ValidationSeverity.Error, radioPath + ".connection", "serialPort",
                        $"Radio '{radio.Id}' i group '{group.Id}': connection.type är serial men serialPort saknas."));

                // These radio-level helpers run for every radio regardless of the errors already
                // found above, so one radio can collect several issues.
                ValidateRadioNetworkFields(radio, group.Id, radioPath, issues);
                ValidateFrequencyOffsets(radio, radioPath, issues);
                ValidateRadioTxTimeout(radio, radioPath, issues);
                ValidateRadioAudioFields(radio, radioPath, issues);
            }

            // Group-level bridge and follow checks run after the radio loop, because they look at
            // all radios of the group together.
            ValidateBridgeProfile(group, groupPath, issues);
            ValidateFollowRelations(group, groupPath, issues);
        }

        // These checks span every group, so they can only run once the loop has finished.
        ValidateEndpointClaims(config, issues);
        ValidateSharedAudioDevices(config, issues);

        return issues;
    }

    /// <summary>
    /// Validation for "is this group OK to start?": port collisions with groups
    /// that are already running, audio devices the group shares with other radios
    /// and, optionally, audio devices that are absent on this machine.
    /// </summary>
    /// <param name="config">The configuration being started.</param>
    /// <param name="groupId">The id of the group being started.</param>
    /// <param name="runningGroupPorts">Control/TCP ports already owned by other running groups.</param>
    /// <param name="knownAudioDeviceIds">
    /// Optional set of audio endpoint ids currently present (enumerated once by the
    /// platform layer). When supplied, a configured radio whose audio device is absent
    /// is reported non-fatally — the start proceeds with a warning. Null skips the check.
    /// </param>
    public static IReadOnlyList<ValidationIssue> ValidateForStart(
        LorvoLiaConfiguration config,
        string groupId,
        IEnumerable<int> runningGroupPorts,
        System.Collections.Generic.IReadOnlySet<string>? knownAudioDeviceIds = null)
    {
        // Start checks return their own new list and do not include the save-time checks.
        var issues = new List<ValidationIssue>();

        // The lookup uses ==, an ordinal and case-sensitive comparison, and takes the first match
        // if ids repeat. Only that one group is checked.
        var group = config.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null)
            return issues; // Nothing to start-check; save validation owns this.

        // Duplicate entries in runningGroupPorts collapse here, and membership tests become
        // constant time.
        var runningPorts = new HashSet<int>(runningGroupPorts);

        // Paths in start issues use the group id, e.g. "Groups[main].controlPort", rather than the
        // list index that save issues use.
        if (runningPorts.Contains(group.ControlPort))
            issues.Add(new ValidationIssue(ValidationSeverity.Error,
                $"Groups[{groupId}].controlPort", "controlPort",
                $"Group '{groupId}': ControlPort {group.ControlPort} collides with an already-running group."));

        // The TCP port only counts as a collision when the group's bridge profile asks for a
        // bridge, because only then does the group listen on it.
        if (BridgeProfiles.RequestsBridge(group.BridgeProfile)
            && runningPorts.Contains(group.TcpPort))
            issues.Add(new ValidationIssue(ValidationSeverity.Error,
                $"Groups[{groupId}].tcpPort", "tcpPort",
                $"Group '{groupId}': TcpPort {group.TcpPort} collides with an already-running group."));

        // The shared-audio check always runs. The availability check needs the enumerated device
        // set and is skipped when it is null.
        ValidateSharedAudioForStart(config, group, groupId, issues);

        if (knownAudioDeviceIds is not null)
            ValidateAudioDeviceAvailability(group, knownAudioDeviceIds, issues);

        return issues;
    }

    // ==========================================================
    // VALIDATION CHILD METHODS
    // ==========================================================

    // --- Config-level ---

    /// <summary>
    /// Endpoints claimed twice within one configuration: two listeners on the same
    /// local port, a radio dialling a local port that one of our own listeners owns,
    /// and a serial port or remote endpoint used by more than one radio in a group.
    /// </summary>
    private static void ValidateEndpointClaims(LorvoLiaConfiguration config, List<ValidationIssue> issues)
    {
        // Each claim's Key encodes its resource: "tcp:N" for local ports, "serial:NAME" for serial
        // ports and "endpoint:host:port#trx" for remote endpoints.
        List<EndpointClaim> claims = CollectEndpointClaims(config);

        foreach (IGrouping<string, EndpointClaim> port in claims
                     .Where(c => c.Kind is EndpointKind.Listener or EndpointKind.DialledLocally)
                     .GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
        {
            List<EndpointClaim> listeners = port.Where(c => c.Kind == EndpointKind.Listener).ToList();
            List<EndpointClaim> dialled = port.Where(c => c.Kind == EndpointKind.DialledLocally).ToList();

            // One error per port, placed on the first listener's path. The owner names are
            // de-duplicated, so a group whose control and bridge ports are equal still lists the
            // group twice, once per role.
            if (listeners.Count > 1)
            {
                List<string> owners = listeners
                    .Select(c => c.Owner)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    listeners[0].Path, "portConflict",
                    $"TCP-port {PortFromKey(port.Key)} används av flera lyssnare: {string.Join(", ", owners)}."));
            }

            // Every pairing of a listener with a radio that dials that port locally gives its own
            // error. A dialled port with no local listener in the configuration gives nothing
            // here.
            foreach (EndpointClaim listener in listeners)
            {
                foreach (EndpointClaim client in dialled)
                {
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Error,
                        listener.Path, "loopbackConflict",
                        $"{listener.Owner} lyssnar på port {PortFromKey(port.Key)}, men {client.Owner} ansluter dit lokalt."
                        + " Välj en annan port för en av dem."));
                }
            }
        }

        // Serial ports and remote endpoints only clash within one group, because the group id is
        // part of the key. The tuple's default equality is case-sensitive, but keys are already
        // normalised by CollectEndpointClaims (serial names upper-cased, hosts lower-cased).
        foreach (IGrouping<(string GroupId, string Key), EndpointClaim> device in claims
                     .Where(c => c.Kind is EndpointKind.SerialPort or EndpointKind.RemoteEndpoint)
                     .GroupBy(c => (c.GroupId, c.Key)))
        {
            List<EndpointClaim> sharing = device.ToList();
            // Every claim that shares its device gets its own issue, each listing the other
            // owners. Two radios on COM3 therefore produce two errors, one on each radio's path.
            foreach (EndpointClaim claim in sharing)
            {
                List<string> others = sharing
                    .Where(c => c != claim)
                    .Select(c => c.Owner)
                    .Distinct()
                    .ToList();
                if (others.Count == 0)
                    continue;

                string display;
                string code;
                if (claim.Kind != EndpointKind.SerialPort)
                {
                    display = DescribeRemoteEndpoint(device.Key.Key);
                    code = "remoteEndpointConflict";
                }
                else
                {
                    // Substring(7) drops the "serial:" prefix, e.g. "serial:COM3" becomes
                    // "Serieport COM3".
                    display = "Serieport " + device.Key.Key.Substring(7);
                    code = "serialPortConflict";
                }

                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    claim.Path, code,
                    $"{display} i group '{claim.GroupId}' används av {claim.Owner} och även av: {string.Join(", ", others)}."));
            }
        }
    }

    /// <summary>
    /// Turns a remote endpoint key back into display text. Substring(9) drops the "endpoint:"
    /// prefix. LastIndexOf('#') splits off the transceiver index, so colons in an IPv6 host do not
    /// interfere. For example, "endpoint:radio.local:50001#2" gives "Endpoint radio.local:50001 TRX
    /// 2", and "endpoint:radio.local:50001#" gives "Endpoint radio.local:50001".
    /// </summary>
    private static string DescribeRemoteEndpoint(string key)
    {
        string rest = key.Substring(9);
        int hash = rest.LastIndexOf('#');
        string hostPort = hash < 0 ? rest : rest.Substring(0, hash);
        string trx = hash < 0 ? string.Empty : rest.Substring(hash + 1);
        if (!string.IsNullOrEmpty(trx))
            return "Endpoint " + hostPort + " TRX " + trx;
        return "Endpoint " + hostPort;
    }

    /// <summary>
    /// The endpoints a configuration claims once it is applied: the management
    /// listener, one control listener per group, a TCP listener for each group that
    /// requests the bridge, and per radio its serial port and remote endpoint
    /// (plus the local port it dials when that endpoint is on this machine).
    /// </summary>
    private static List<EndpointClaim> CollectEndpointClaims(LorvoLiaConfiguration config)
    {
        // Each claim carries an owner label for messages, a path for the issue and a group id. The
        // hub's claim uses an empty group id.
        var claims = new List<EndpointClaim>();

        // A port of 0 or less makes no claim, so an unset port cannot clash with another unset
        // port. ValidateHub still reports it separately.
        if (config.Hub.ManagementPort > 0)
            claims.Add(new EndpointClaim(
                PortKey(config.Hub.ManagementPort), EndpointKind.Listener,
                "hubens management-port", "$.hub.managementPort", string.Empty));

        for (int gi = 0; gi < config.Groups.Count; gi++)
        {
            var group = config.Groups[gi];
            var groupPath = $"Groups[{gi}]";

            if (group.ControlPort > 0)
                claims.Add(new EndpointClaim(
                    PortKey(group.ControlPort), EndpointKind.Listener,
                    "group '" + group.Id + "' (controlPort)", groupPath + ".controlPort", group.Id));

            // The bridge TCP port is claimed only when a bridge is requested and the port is
            // positive. This mirrors the start-time check in ValidateForStart.
            if (BridgeProfiles.RequestsBridge(group.BridgeProfile) && group.TcpPort > 0)
                claims.Add(new EndpointClaim(
                    PortKey(group.TcpPort), EndpointKind.Listener,
                    $"group '{group.Id}' (bridge {group.BridgeProfile})", groupPath + ".tcpPort", group.Id));

            for (int ri = 0; ri < group.Radios.Count; ri++)
            {
                var radio = group.Radios[ri];
                ConnectionConfiguration? connection = radio.Connection;
                // A radio without a connection section claims nothing.
                if (connection is null)
                    continue;

                string connectionPath = $"{groupPath}.Radios[{ri}].connection";
                string owner = "radio '" + radio.Id + "'";

                // Trimming and upper-casing make " com3" and "COM3" the same serial key.
                if (!string.IsNullOrWhiteSpace(connection.SerialPort))
                    claims.Add(new EndpointClaim(
                        "serial:" + connection.SerialPort.Trim().ToUpperInvariant(), EndpointKind.SerialPort,
                        owner, connectionPath + ".serialPort", group.Id));

                // Here a remote endpoint needs an explicit positive port and a host. The port
                // defaults used by ValidateRadioNetworkFields do not apply, so a radio with no
                // port set makes no endpoint claim.
                if (connection.Port is > 0 && !string.IsNullOrWhiteSpace(connection.Host))
                {
                    claims.Add(new EndpointClaim(
                        RemoteEndpointKey(connection.Host, connection.Port.Value, connection.TrxIndex),
                        EndpointKind.RemoteEndpoint,
                        owner, connectionPath + ".host", group.Id));

                    // A loopback host means the radio connects to a port on this machine, so the
                    // port is also claimed as DialledLocally. The loopback checks in
                    // ValidateEndpointClaims compare it against local listeners.
                    if (IsLoopbackHost(connection.Host))
                        claims.Add(new EndpointClaim(
                            PortKey(connection.Port.Value), EndpointKind.DialledLocally,
                            owner, connectionPath + ".port", group.Id));
                }
            }
        }

        return claims;
    }

    private static string PortKey(int port) => $"tcp:{port}";

    /// <summary>
    /// The host is trimmed and lower-cased so spelling variants match. The '#' separator is always
    /// written, even with no transceiver index, which DescribeRemoteEndpoint relies on. For
    /// example, (" Radio.Local ", 50001, 2) gives "endpoint:radio.local:50001#2".
    /// </summary>
    private static string RemoteEndpointKey(string host, int port, int? trxIndex) =>
        $"endpoint:{host.Trim().ToLowerInvariant()}:{port}#{(trxIndex.HasValue ? trxIndex.Value.ToString() : string.Empty)}";

    /// <summary>
    /// Substring(4) removes the "tcp:" prefix written by PortKey, e.g. "tcp:7000" gives "7000".
    /// </summary>
    private static string PortFromKey(string key) => key.Substring(4);

    private static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;

        string trimmed = host.Trim();
        if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        return IPAddress.TryParse(trimmed, out IPAddress? address) && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// One audio device id configured on radios with different ids anywhere in the
    /// configuration is an error on every path that names it.
    /// </summary>
    private static void ValidateSharedAudioDevices(
        LorvoLiaConfiguration config,
        List<ValidationIssue> issues)
    {
        // One entry per non-blank capture or render id. A radio that names the same device for
        // both adds two entries with the same radio id.
        var uses = new List<(string DeviceId, string RadioId, string Path)>();

        for (int gi = 0; gi < config.Groups.Count; gi++)
        {
            var group = config.Groups[gi];
            for (int ri = 0; ri < group.Radios.Count; ri++)
            {
                var radio = group.Radios[ri];
                var radioPath = $"Groups[{gi}].Radios[{ri}]";

                if (!string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceId))
                    uses.Add((radio.AudioCaptureDeviceId, radio.Id, radioPath + ".audioCaptureDeviceId"));
                if (!string.IsNullOrWhiteSpace(radio.AudioRenderDeviceId))
                    uses.Add((radio.AudioRenderDeviceId, radio.Id, radioPath + ".audioRenderDeviceId"));
            }
        }

        // Device ids are grouped case-sensitively, while radio ids below are compared
        // case-insensitively. A device used only by one radio id, even on both capture and render,
        // passes.
        foreach (var device in uses.GroupBy(u => u.DeviceId, StringComparer.Ordinal))
        {
            List<string> radioIds = device
                .Select(u => u.RadioId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (radioIds.Count <= 1)
                continue;

            // Every path naming the shared device gets its own error. For example, radio A capture
            // "X" plus radio B render "X" gives two issues, each listing "A, B".
            foreach (var use in device)
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    use.Path, "audioDeviceId",
                    "Audio-enheten används av flera radios: " + string.Join(", ", radioIds) + "."));
        }
    }

    /// <summary>
    /// For the group being started: each of its radios' audio devices that another
    /// radio anywhere in the configuration also uses.
    /// </summary>
    private static void ValidateSharedAudioForStart(
        LorvoLiaConfiguration config,
        GroupConfiguration group,
        string groupId,
        List<ValidationIssue> issues)
    {
        // Maps each device id to the distinct radio ids using it, across all groups including the
        // one being started.
        var owners = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (GroupConfiguration anyGroup in config.Groups)
        {
            foreach (RadioConfiguration anyRadio in anyGroup.Radios)
            {
                foreach (string? deviceId in new[] { anyRadio.AudioCaptureDeviceId, anyRadio.AudioRenderDeviceId })
                {
                    if (string.IsNullOrWhiteSpace(deviceId))
                        continue;

                    if (!owners.TryGetValue(deviceId, out List<string>? radioIds))
                    {
                        radioIds = new List<string>();
                        owners[deviceId] = radioIds;
                    }
                    // A radio that uses one device for both capture and render is listed only
                    // once, so it is not reported as sharing with itself.
                    if (!radioIds.Contains(anyRadio.Id, StringComparer.OrdinalIgnoreCase))
                        radioIds.Add(anyRadio.Id);
                }
            }
        }

        // Only the started group's radios are reported, but the map lets them clash with radios in
        // groups that are not running.
        for (int ri = 0; ri < group.Radios.Count; ri++)
        {
            var radio = group.Radios[ri];
            var radioPath = $"Groups[{groupId}].Radios[{ri}]";

            CheckShared(radio.AudioCaptureDeviceId, radioPath + ".audioCaptureDeviceId");
            CheckShared(radio.AudioRenderDeviceId, radioPath + ".audioRenderDeviceId");

            void CheckShared(string? deviceId, string path)
            {
                if (string.IsNullOrWhiteSpace(deviceId) || !owners.TryGetValue(deviceId, out List<string>? radioIds))
                    return;

                // The radio's own id is removed. Any remaining ids are other radios using the same
                // device, e.g. owners["X"] = [A, B] gives radio A the list [B].
                List<string> others = radioIds
                    .Where(id => !string.Equals(id, radio.Id, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (others.Count == 0)
                    return;

                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    path, "audioDeviceId",
                    $"Radio '{radio.Id}' delar audio-enheten med: {string.Join(", ", others)}."));
            }
        }
    }

    // --- Hub ---

    /// <summary>
    /// The ownership cooldown: a negative value is an error, a value below 2000 ms
    /// only a warning.
    /// </summary>
    private static void ValidateHubIntegerRanges(HubSettings hub, List<ValidationIssue> issues)
    {
        // The ranges are exclusive of each other. A negative value is an error, and 0 to 1999 is a
        // warning, so 0 is not blocked but still draws the warning.
        if (hub.OwnershipCooldownMs < 0)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                "$.hub.ownershipCooldownMs", "ownershipCooldownMs",
                $"OwnershipCooldownMs {hub.OwnershipCooldownMs} är negativt. "
                + "Sätt 0 (av) eller positivt ms — standard 5000."));
        else if (hub.OwnershipCooldownMs < 2000)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                "$.hub.ownershipCooldownMs", "ownershipCooldownMs",
                $"OwnershipCooldownMs {hub.OwnershipCooldownMs} is implausibly short "
                + $"(< {2000}). Start-to-start reclaim efter ett avbrutet pass kan visa "
                + $"sig som en Refused-loop — standard 5000."));
    }

    /// <summary>
    /// The reserved management port must be a valid unprivileged TCP port:
    /// values outside 1024..65535 are either privileged ports or invalid TCP ports.
    /// </summary>
    private static void ValidateHub(HubSettings hub, List<ValidationIssue> issues)
    {
        // Both bounds are inclusive, so 1024 and 65535 pass. An unset port of 0 is an error here.
        if (hub.ManagementPort < 1024 || hub.ManagementPort > 65535)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                "$.hub.managementPort", "managementPort",
                $"ManagementPort {hub.ManagementPort} måste vara {1024}–{65535}."));
    }

    /// <summary>
    /// The hub's BindAddress must be valid for <see cref="BindAddresses"/>; an
    /// invalid value is an error. A valid address that exposes the hub to the
    /// network raises a non-fatal warning.
    /// </summary>
    private static void ValidateHubNetworkExposure(HubSettings hub, List<ValidationIssue> issues)
    {
        if (!BindAddresses.IsValid(hub.BindAddress))
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                "$.hub.bindAddress", "bindAddress",
                $"hub.bindAddress '{hub.BindAddress}' är ingen giltig IP-adress. "
                + $"Ange t.ex. {BindAddresses.Loopback} (endast denna maskin), "
                + $"{BindAddresses.AnyIPv4} eller {BindAddresses.AnyIPv6} (alla lokala "
                + $"gränssnitt inkl. LAN), eller maskinens egen LAN-IP."));
            // Returning here means an invalid address never also gets the network-exposure
            // warning.
            return;
        }

        if (BindAddresses.IsNetworkExposed(hub.BindAddress))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                "$.hub.bindAddress", "bindAddress",
                "hub.bindAddress '" + hub.BindAddress + "' exponerar hubens hanterings- och "
                + "grupp-kontrollsockets mot LAN."));
    }

    // --- Radio ---

    /// <summary>
    /// Each radio's per-request transmit timeout is optional (null = inherit the group
    /// default). A negative value is an error; a value above 180 s is a warning.
    /// </summary>
    private static void ValidateRadioTxTimeout(
        RadioConfiguration radio, string radioPath, List<ValidationIssue> issues)
    {
        int? timeout = radio.TxTimeoutSeconds;
        // The pattern binds the value only when the nullable has one. A null timeout means inherit
        // the default and is not checked.
        if (timeout is not { } seconds) return;

        // 0 passes, and so does 180; 181 is the first value that warns.
        if (seconds < 0)
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                radioPath + ".txTimeoutSeconds", "txTimeoutSeconds",
                $"Radio '{radio.Id}'.txTimeoutSeconds = {seconds}, ett negativt "
                + "timeout skulle korta radiots egen idle-frame-gräns i förtid och "
                + "ge falska avbrott. Sätt 0–180 sekunder, eller lämna fältet tomt "
                + "för gruppens/hubens standardgräns."));
        }
        else if (seconds > 180)
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                radioPath + ".txTimeoutSeconds", "txTimeoutSeconds",
                $"Radio '{radio.Id}'.txTimeoutSeconds = {seconds} sekunder är "
                + $"ovanligt högt (> {180}). En begäran som väntar på radions "
                + "TX-svar kan blockera klienten hela tiden."));
        }
    }

    /// <summary>
    /// Audio fields of one radio: id shape, capture channel, and for an
    /// audio-enabled radio missing endpoints, missing hardware ids and an
    /// unavailable audio subsystem. Rigctld radios have no audio path.
    /// </summary>
    private static void ValidateRadioAudioFields(RadioConfiguration radio, string radioPath, List<ValidationIssue> issues)
    {
        bool hasCapture = !string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceId);
        bool hasRender = !string.IsNullOrWhiteSpace(radio.AudioRenderDeviceId);

        // The check is ordinal and case-sensitive on the "hardware:" prefix. It runs even when
        // audio is disabled, as does the channel check below.
        if (hasCapture && radio.AudioCaptureDeviceId!.StartsWith("hardware:", StringComparison.Ordinal))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                radioPath + ".audioCaptureDeviceId", "audioCaptureDeviceId",
                $"Radio '{radio.Id}'.audioCaptureDeviceId must be a LORVOLIA candidate id, not a hardware id."));
        if (hasRender && radio.AudioRenderDeviceId!.StartsWith("hardware:", StringComparison.Ordinal))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                radioPath + ".audioRenderDeviceId", "audioRenderDeviceId",
                $"Radio '{radio.Id}'.audioRenderDeviceId must be a LORVOLIA candidate id, not a hardware id."));

        // An undefined capture channel is only a warning, listing the allowed values.
        if (!AudioCaptureChannels.IsDefined(radio.AudioCaptureChannel))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                radioPath + ".audioCaptureChannel", "audioCaptureChannel",
                $"Radio '{radio.Id}'.audioCaptureChannel '{radio.AudioCaptureChannel}' must be one of: "
                + string.Join(", ", AudioCaptureChannels.Allowed) + "."));

        // The remaining checks apply only to radios with audio enabled.
        if (!radio.AudioEnabled)
            return;

        // Rigctld has no audio path, so endpoints are not required for those radios.
        bool isRigctld = string.Equals(
            ConnectionTypes.Normalize(radio.Connection?.Type), "rigctld", StringComparison.Ordinal);

        // With audio enabled but no device ids, a non-rigctld radio gets a warning rather than an
        // error.
        if (!hasCapture && !hasRender && !isRigctld)
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                radioPath + ".audioEnabled", "audioEnabled",
                $"Radio '{radio.Id}' har audioEnabled=true men inga enhets-id:n — ljudleden hoppas över."));
        }

        // The hardware-id warnings do not skip rigctld radios, so they apply whenever a device id
        // is set.
        if (hasCapture && string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceHardwareId))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                radioPath + ".audioCaptureDeviceHardwareId", "audioHardwareId",
                $"Radio '{radio.Id}' saknar hårdvaru-id för capture-enheten."));

        if (hasRender && string.IsNullOrWhiteSpace(radio.AudioRenderDeviceHardwareId))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                radioPath + ".audioRenderDeviceHardwareId", "audioHardwareId",
                $"Radio '{radio.Id}' saknar hårdvaru-id för render-enheten."));

        // The platform availability warning is repeated on every audio-enabled, non-rigctld radio.
        if (!AudioAvailabilityCatalog.IsAvailable && !isRigctld)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                radioPath + ".audioEnabled", "audioUnavailable",
                $"Radio '{radio.Id}' har audioEnabled=true men ljud är inte tillgängligt på denna plattform."));
    }

    /// <summary>
    /// Runs only when the offset section exists and is enabled, then checks each VFO entry under a
    /// path ending in its key, e.g. ".frequencyOffset.vfos.A".
    /// </summary>
    private static void ValidateFrequencyOffsets(
        RadioConfiguration radio,
        string radioPath,
        List<ValidationIssue> issues)
    {
        FrequencyOffsetConfiguration? offsets = radio.FrequencyOffset;
        if (offsets?.Enabled != true) return;

        string offsetsPath = radioPath + ".frequencyOffset.vfos";
        foreach (var pair in offsets.Vfos)
        {
            string vfoPath = offsetsPath + "." + pair.Key;
            ValidateVfoFrequencyOffset(radio, pair.Key, pair.Value, vfoPath, issues);
        }
    }

    private static void ValidateVfoFrequencyOffset(
        RadioConfiguration radio,
        string vfo,
        VfoFrequencyOffsetConfiguration? offset,
        string path,
        List<ValidationIssue> issues)
    {
        // A null or disabled VFO entry is skipped without any issue.
        if (offset is null || !offset.Enabled) return;

        // Zero and negative offsets are errors, so only a positive size is accepted; the sign
        // comes from Direction.
        if (offset.OffsetHz <= 0)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                path, "offsetHz",
                $"Radio '{radio.Id}'.frequencyOffset.vfos.{vfo}.offsetHz must be greater than 0."));

        // The direction is compared case-insensitively, so "Plus" passes. A null direction fails
        // both comparisons and is an error.
        if (!string.Equals(offset.Direction, "plus", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(offset.Direction, "minus", StringComparison.OrdinalIgnoreCase))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                path + ".direction", "direction",
                $"Radio '{radio.Id}': direction '{offset.Direction}' for frequencyOffset.vfos.{vfo} must be plus or minus."));

        // Only checked when both limits are set; equal limits pass, e.g. min 14000000 and max
        // 14000000.
        if (offset.MinFrequencyHz is { } minFrequencyHz &&
            offset.MaxFrequencyHz is { } maxFrequencyHz &&
            minFrequencyHz > maxFrequencyHz)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                path, "minFrequencyHz",
                $"Radio '{radio.Id}'.frequencyOffset.vfos.{vfo} minFrequencyHz must be less than or equal to maxFrequencyHz."));
    }

    /// <summary>
    /// Network connection fields: host, control and CI-V data ports (distinct,
    /// 1–65535), user name, and the length of the network credentials.
    /// </summary>
    private static void ValidateRadioNetworkFields(
        RadioConfiguration radio,
        string groupId,
        string radioPath,
        List<ValidationIssue> issues)
    {
        // Only connections whose type matches "network" are checked.
        if (!ConnectionTypes.Matches(radio.Connection.Type, "network"))
            return;

        string connectionPath = radioPath + ".connection";

        if (string.IsNullOrWhiteSpace(radio.Connection.Host))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                connectionPath, "host",
                $"Radio '{radio.Id}' i group '{groupId}' har nätverksanslutning men connection.host saknas."));

        // Unset ports fall back to these defaults before the checks below, so a connection with
        // neither port set passes.
        int controlPort = radio.Connection.Port ?? 50001;
        int civDataPort = radio.Connection.CivDataPort ?? 50002;

        if (controlPort < 1 || controlPort > 65535)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                connectionPath, "portRange",
                $"Radio '{radio.Id}' i group '{groupId}': connection.port {controlPort} måste vara 1–65535."));

        if (civDataPort < 1 || civDataPort > 65535)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                connectionPath, "portRange",
                $"Radio '{radio.Id}' i group '{groupId}': connection.civDataPort {civDataPort} måste vara 1–65535."));

        // The collision test uses the values after the defaults are applied. For example,
        // CivDataPort 50001 with Port unset gives 50001 == 50001 and an error.
        if (controlPort == civDataPort)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                connectionPath, "portCollision",
                $"Radio '{radio.Id}' i group '{groupId}': connection.port och connection.civDataPort är båda {controlPort}; "
                + "kontroll- och CI-V-dataströmmen kräver olika portar."));

        if (string.IsNullOrWhiteSpace(radio.Connection.NetworkUsername))
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                connectionPath, "networkUsername",
                $"Radio '{radio.Id}' i group '{groupId}' saknar connection.networkUsername; "
                + "radions nätverksserver kräver inloggning."));

        // Called for the user name even when it is blank; the length check returns early on empty
        // values, so a missing name draws only the error above.
        ValidateNetworkCredentialLength(radio.Connection.NetworkUsername, "networkUsername",
            radio.Id, groupId, connectionPath, issues);
        ValidateNetworkCredentialLength(radio.Connection.NetworkPassword, "networkPassword",
            radio.Id, groupId, connectionPath, issues);
    }

    /// <summary>
    /// A network credential longer than the radio's 16-character limit is an error.
    /// Only the length is reported, never the value.
    /// </summary>
    private static void ValidateNetworkCredentialLength(
        string? value,
        string field,
        string radioId,
        string groupId,
        string connectionPath,
        List<ValidationIssue> issues)
    {
        // Null or empty values are not length-checked. The exact limit passes and only longer
        // values are reported.
        if (string.IsNullOrEmpty(value) || value.Length <= MaxNetworkCredentialLength)
            return;

        issues.Add(new ValidationIssue(
            ValidationSeverity.Error,
            connectionPath, "credentialLength",
            $"Radio '{radioId}' i group '{groupId}': {field} är {value.Length} tecken lång, "
            + $"radion accepterar högst {MaxNetworkCredentialLength} tecken."));
    }

    // --- Group ---

    /// <summary>
    /// More than one audio-enabled radio in a group is an error. A group's bridge
    /// profile is classified: an unknown or unavailable profile, or a bridge without
    /// an audio radio, is a warning; a requested bridge needs a valid TCP port.
    /// </summary>
    private static void ValidateBridgeProfile(
        GroupConfiguration group,
        string groupPath,
        List<ValidationIssue> issues)
    {
        // The count is taken before the profile is classified, so the more-than-one-audio-radio
        // error applies even when the bridge is disabled or unknown.
        int audioRadioCount = group.Radios.Count(r => r.AudioEnabled);

        if (audioRadioCount > 1)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                groupPath, "audioRadios",
                $"Group '{group.Id}' har {audioRadioCount} radios med audioEnabled; en grupp stöder bara en ljudled."));

        BridgeProfileState state = BridgeProfileCatalog.Classify(group);

        if (state == BridgeProfileState.Unknown)
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                groupPath + ".bridgeProfile", "bridgeProfile",
                $"Group '{group.Id}'.bridgeProfile '{group.BridgeProfile}' är okänd. "
                + "Ange en av de bridge-profiler som stöds."));
            // An unknown profile stops here, so no TCP port or audio-radio check runs for it.
            return;
        }

        if (state == BridgeProfileState.Disabled)
            return;

        // A profile missing from this build only warns and does not return, so the audio and TCP
        // port checks below still apply.
        if (state == BridgeProfileState.NotInBuild)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                groupPath + ".bridgeProfile", "bridgeProfileNotInBuild",
                $"Group '{group.Id}'.bridgeProfile '{group.BridgeProfile}' finns inte i denna version."
                + " Bryggan startas inte."));

        if (audioRadioCount == 0)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Warning,
                groupPath + ".bridgeProfile", "bridgeProfileAudio",
                $"Group '{group.Id}' begär bridge-profil '{group.BridgeProfile}' men har ingen radio med audioEnabled."));

        // Both bounds are inclusive. The bridge port collision with other listeners is checked
        // separately in ValidateEndpointClaims.
        if (group.TcpPort <= 0 || group.TcpPort > 65535)
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                groupPath + ".tcpPort", "tcpPort",
                $"Group '{group.Id}'.tcpPort {group.TcpPort} måste vara 1–65535."));
    }

    /// <summary>
    /// Follow relations within a group: a radio may not follow itself, a missing
    /// radio or a radio that itself follows; a follower is not exposed over TCP,
    /// needs a valid frequency basis, and one leader has at most one follower.
    /// Following a disabled leader is a warning.
    /// </summary>
    private static void ValidateFollowRelations(
        GroupConfiguration group,
        string groupPath,
        List<ValidationIssue> issues)
    {
        // Lookup of the group's radios by id, case-insensitively. With duplicate ids, TryAdd keeps
        // the first radio. Blank ids are left out, so following a blank id counts as a missing
        // leader.
        var radiosById = new Dictionary<string, RadioConfiguration>(StringComparer.OrdinalIgnoreCase);
        foreach (RadioConfiguration candidate in group.Radios)
        {
            if (!string.IsNullOrWhiteSpace(candidate.Id))
                radiosById.TryAdd(candidate.Id, candidate);
        }

        // Ids of every radio that has a follow section; a leader in this set is itself a follower.
        var followers = new HashSet<string>(
            group.Radios.Where(r => r.Follow is not null).Select(r => r.Id),
            StringComparer.OrdinalIgnoreCase);
        var followerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (int ri = 0; ri < group.Radios.Count; ri++)
        {
            var radio = group.Radios[ri];
            FollowConfiguration? follow = radio.Follow;
            if (follow is null)
                continue;

            var radioPath = $"{groupPath}.Radios[{ri}]";

            // A self-follow is reported here. Its own id is in radiosById, so it falls into the
            // else branch below but is excluded from the chain error; it does still add to its own
            // follower count.
            if (!string.IsNullOrWhiteSpace(radio.Id)
                && string.Equals(follow.LeadingRadioId, radio.Id, StringComparison.OrdinalIgnoreCase))
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    radioPath, "followSelf",
                    $"Radio '{radio.Id}' i group '{group.Id}' kan inte följa sig själv."));

            // A missing or unknown leader is an error, and such a follower is not counted toward
            // any leader.
            if (string.IsNullOrWhiteSpace(follow.LeadingRadioId) || !radiosById.ContainsKey(follow.LeadingRadioId))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    radioPath, "followLeader",
                    $"Radio '{radio.Id}' i group '{group.Id}' följer '{follow.LeadingRadioId}' som inte finns i gruppen."));
            }
            else
            {
                // A follower of a follower is an error. For example, A following B while B follows
                // C reports followChain on A.
                if (followers.Contains(follow.LeadingRadioId)
                    && !string.Equals(follow.LeadingRadioId, radio.Id, StringComparison.OrdinalIgnoreCase))
                    issues.Add(new ValidationIssue(
                        ValidationSeverity.Error,
                        radioPath, "followChain",
                        $"Radio '{radio.Id}' i group '{group.Id}' följer '{follow.LeadingRadioId}' som själv följer en annan radio."));

                // TryGetValue leaves count at 0 for a leader seen for the first time.
                followerCounts.TryGetValue(follow.LeadingRadioId, out int count);
                followerCounts[follow.LeadingRadioId] = count + 1;
            }

            if (radio.ExposedAsTcp)
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    radioPath, "followExposed",
                    $"Radio '{radio.Id}' i group '{group.Id}' följer en annan radio och kan inte exponeras som TCP."));

            if (!FrequencyBasisValues.IsValid(follow.FrequencyBasis))
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    radioPath + ".follow.frequencyBasis", "frequencyBasis",
                    $"Radio '{radio.Id}' i group '{group.Id}' har ogiltig follow.frequencyBasis '{follow.FrequencyBasis}'."));

            // The disabled-leader warning applies only to enabled followers with a leader found in
            // the group.
            if (radio.Enabled
                && !string.IsNullOrWhiteSpace(follow.LeadingRadioId)
                && radiosById.TryGetValue(follow.LeadingRadioId, out RadioConfiguration? leader)
                && !leader.Enabled)
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    radioPath, "followLeaderDisabled",
                    $"Radio '{radio.Id}' i group '{group.Id}' följer '{follow.LeadingRadioId}' som är avaktiverad."));
        }

        // One error per leader with several followers, at group level. For example, B and C both
        // following A gives one error for A with count 2.
        foreach (var (leaderId, count) in followerCounts)
        {
            if (count > 1)
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Error,
                    groupPath, "followCount",
                    $"Group '{group.Id}': ledaren '{leaderId}' har {count} följare; högst en är tillåten."));
        }
    }

    // ==========================================================
    // PRE-FLIGHT START VALIDATION
    // ==========================================================

    /// <summary>
    /// A configured audio device that is not among the endpoints present on this
    /// machine is reported as a warning; the group still starts.
    /// </summary>
    private static void ValidateAudioDeviceAvailability(GroupConfiguration group,
        System.Collections.Generic.IReadOnlySet<string> knownAudioDeviceIds,
        List<ValidationIssue> issues)
    {
        // Membership uses the comparer of the set passed in.
        for (int ri = 0; ri < group.Radios.Count; ri++)
        {
            var radio = group.Radios[ri];
            var radioPath = $"Groups[{group.Id}].Radios[{ri}]";

            if (!string.IsNullOrWhiteSpace(radio.AudioCaptureDeviceId)
                && !knownAudioDeviceIds.Contains(radio.AudioCaptureDeviceId))
            {
                // External: name the device so the operator knows what Windows is missing.
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    radioPath + ".audioCaptureDeviceId", "audioDeviceAbsent",
                    $"Radio '{radio.Id}': capture-enheten '{radio.AudioCaptureDeviceName ?? radio.AudioCaptureDeviceId}' "
                    + "finns inte på denna dator; gruppen startar utan den."));
            }

            // As for capture, the message shows the device name when one is set and the id
            // otherwise.
            if (!string.IsNullOrWhiteSpace(radio.AudioRenderDeviceId)
                && !knownAudioDeviceIds.Contains(radio.AudioRenderDeviceId))
            {
                issues.Add(new ValidationIssue(
                    ValidationSeverity.Warning,
                    radioPath + ".audioRenderDeviceId", "audioDeviceAbsent",
                    $"Radio '{radio.Id}': render-enheten '{radio.AudioRenderDeviceName ?? radio.AudioRenderDeviceId}' "
                    + "finns inte på denna dator; gruppen startar utan den."));
            }
        }
    }

    /// <summary>
    /// One resource that the configuration would occupy. Value equality over all five fields is
    /// what ValidateEndpointClaims relies on when it leaves a claim out of its own list of other
    /// owners.
    /// </summary>
    private readonly record struct EndpointClaim(
        string Key,
        EndpointKind Kind,
        string Owner,
        string Path,
        string GroupId);

    /// <summary>
    /// Listener and DialledLocally claims are compared against each other across the whole
    /// configuration. SerialPort and RemoteEndpoint claims are compared only within one group.
    /// </summary>
    private enum EndpointKind
    {
        Listener = 0,
        SerialPort = 1,
        DialledLocally = 2,
        RemoteEndpoint = 3,
    }
}
