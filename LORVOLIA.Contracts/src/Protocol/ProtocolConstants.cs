namespace LORVOLIA.Contracts.Protocol;

/// <summary>
/// Protocol constants and versioning for LORVOLIA Bridge protocol.
/// </summary>
public static class ProtocolConstants
{
    /// <summary>
    /// Current protocol version (major.minor.patch).
    /// Clients and servers check compatibility based on the major version.
    /// </summary>
    public const string Version = "1.0.0";

    /// <summary>
    /// Major version number. Breaking changes require major version increment.
    /// </summary>
    public const int MajorVersion = 1;

    /// <summary>
    /// Minor version number. Backward-compatible additions increment minor version.
    /// </summary>
    public const int MinorVersion = 0;

    /// <summary>
    /// Management endpoint identifier (ws://host:port/management).
    /// </summary>
    public const string ManagementEndpoint = "management";

    /// <summary>
    /// Control endpoint identifier (ws://host:port/control).
    /// </summary>
    public const string ControlEndpoint = "control";

    /// <summary>
    /// Endpoint named in a control welcome.
    /// </summary>
    public const string ModernEndpoint = ControlEndpoint;

    /// <summary>
    /// Protocol version named in a control welcome.
    /// </summary>
    public const string CurrentVersion = Version;

    /// <summary>
    /// Default role named in a control welcome.
    /// </summary>
    public const string RoleClient = "client";

    /// <summary>
    /// Message type of the welcome that a group sends to a control client.
    /// </summary>
    public const string TypeMasterWelcome = "ptt.v1.welcome";

    /// <summary>
    /// Supported feature flags for control endpoint.
    /// </summary>
    public static readonly IReadOnlyList<string> ControlFeatures = new[]
    {
        Features.StateUpdateSequence,    // Status updates include a monotonic sequence number.
        Features.CommandCompleted,       // Commands send a completion/error indication.
        Features.TxSafetyLock,           // TX requests use an explicit client lock.
        Features.Diagnostics,            // Bridge/radio-group health diagnostics.
        Features.CwKeyer,                // CW keying and text sending.
        Features.Tune,                   // Compatible amplifier tune command.
        Features.RawCommands,            // Explicit raw/debug commands.
        Features.BridgeExclusiveControl, // Bridge exclusive control protocol
        Features.AudioStreaming,          // Audio streaming capability
        Features.ReceiveSignal,          // Combined S/meter + RF power in one response
    };

    /// <summary>
    /// Supported feature flags for management endpoint.
    /// </summary>
    public static readonly IReadOnlyList<string> ManagementFeatures = new[]
    {
        Features.StatusSubscription,      // Can subscribe to real-time status updates.
        Features.ConfigurationValidation, // Can validate configuration.
        Features.LogLevelControl,          // Can change log levels.
        Features.HandbookCatalog,          // Can list/import/export handbooks.
        Features.DeviceDiscovery,          // Can query COM/LAN radio discovery.
        Features.ConnectionTest,           // Can probe radio connectivity before persisting.
        Features.Lifecycle,                // Can stop/start/restart the bridge runtime.
        Features.SupportBundle,             // Can collect diagnostics for support hand-off.
        Features.ServerDiscovery,           // Server announces itself via UDP broadcast.
        Features.AudioLevelMonitor,        // Can stream rx/tx/cw peak audio levels for a group.
    };

    /// <summary>
    /// Canonical authentication schemes supported by management/control endpoints.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedAuthSchemes = new[]
    {
        AuthSchemes.Password
    };

    /// <summary>
    /// Authentication scheme identifiers.
    /// </summary>
    public static class AuthSchemes
    {
        /// <summary>
        /// Values here are wire identifiers compared as strings, so changing one breaks older
        /// peers.
        /// </summary>
        public const string Password = "password";
    }

    /// <summary>
    /// Feature flag constants.
    /// </summary>
    public static class Features
    {
        // Control endpoint features
        public const string StateUpdateSequence = "stateUpdateSeq";
        /// <summary>
        /// These strings go out in the welcome features list; clients test for them by exact match,
        /// so they must stay stable.
        /// </summary>
        public const string CommandCompleted = "commandCompleted";
        public const string TxSafetyLock = "txSafetyLock";
        public const string Diagnostics = "diagnostics";
        public const string CwKeyer = "cwKeyer";
        public const string Tune = "tune";
        public const string RawCommands = "rawCommands";
        public const string BridgeExclusiveControl = "bridgeExclusiveControl";
        public const string AudioStreaming = "audioStreaming";
        public const string ReceiveSignal = "receiveSignal";
        
        // Management endpoint features
        public const string StatusSubscription = "statusSubscription";
        /// <summary>
        /// Listed before its neighbours here but last in ManagementFeatures; the order of the list,
        /// not of these constants, is what gets sent.
        /// </summary>
        public const string AudioLevelMonitor = "audioLevelMonitor";
        public const string ConfigurationValidation = "configurationValidation";
        public const string LogLevelControl = "logLevelControl";
        public const string HandbookCatalog = "handbookCatalog";
        public const string DeviceDiscovery = "deviceDiscovery";
        public const string ConnectionTest = "connectionTest";
        public const string Lifecycle = "lifecycle";
        public const string SupportBundle = "supportBundle";
        public const string ServerDiscovery = "serverDiscovery";
    }

    /// <summary>
    /// Parses a protocol version string (major.minor.patch) into components.
    /// </summary>
    /// <param name="version">Version string to parse (e.g., "1.0.0")</param>
    /// <param name="major">Major version number (output)</param>
    /// <param name="minor">Minor version number (output)</param>
    /// <param name="patch">Patch version number (output)</param>
    /// <returns>True if parsing succeeded, false otherwise</returns>
    public static bool TryParseVersion(string version, out int major, out int minor, out int patch)
    {
        // Out parameters are set first so every early return leaves them at zero.
        major = 0;
        minor = 0;
        patch = 0;
        
        // Null, empty and whitespace-only input all fail here, before any split.
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        // The parsing below does not throw on bad text; the catch only guards against unexpected
        // exceptions.
        try
        {
            // Remove any pre-release suffix (e.g., "1.0.0-beta" -> "1.0.0")
            var cleanVersion = version.Trim();
            // Cuts at the first dash, so "1.2.3-beta.1" becomes "1.2.3".
            var dashIndex = cleanVersion.IndexOf('-');
            if (dashIndex >= 0)
            {
                cleanVersion = cleanVersion.Substring(0, dashIndex);
            }

            // Split into major.minor.patch
            var parts = cleanVersion.Split('.');
            // Split always returns at least one element, so parts[0] exists; "" or "x.1" fail
            // here. Negative majors are rejected.
            if (parts.Length == 0 || 
                !int.TryParse(parts[0], out major) || 
                major < 0)
            {
                // TryParse may have written a negative value into major, so it is reset to zero.
                major = 0; // Ensure out parameters are set to default values on every parse failure
                return false;
            }

            // A bad or negative minor does not fail the parse; it becomes 0. For example "1.x.5"
            // gives 1.0.5 and "1" gives 1.0.0.
            if (parts.Length > 1 && (!int.TryParse(parts[1], out minor) || minor < 0))
            {
                minor = 0;
            }

            if (parts.Length > 2 && (!int.TryParse(parts[2], out patch) || patch < 0))
            {
                patch = 0;
            }

            return true;
        }
        catch (Exception)
        {
            // Reset so a caller that ignores the return value still sees zeros.
            major = 0;
            minor = 0;
            patch = 0;
            return false;
        }
    }

    /// <summary>
    /// Checks if a peer protocol version is compatible with this implementation.
    /// Compatible = same major version.
    /// </summary>
    /// <param name="peerVersion">Peer's protocol version</param>
    /// <param name="reason">Reason if incompatible (null if compatible)</param>
    /// <param name="peerIsNewer">True when the peer reports a newer version
    /// than this implementation (same major, higher minor). False for
    /// identical versions and for parse failures/different majors - the
    /// caller uses this to tell "the other side is newer, please update it"
    /// apart from every other incompatibility.</param>
    /// <returns>True if compatible, false otherwise</returns>
    public static bool IsCompatible(string peerVersion, out string? reason, out bool peerIsNewer)
    {
        reason = null;
        peerIsNewer = false;

        // Patch is ignored; only major and minor affect compatibility.
        if (!TryParseVersion(peerVersion, out var peerMajor, out var peerMinor, out _))
        {
            // Gives a different message for a missing version, which points to a peer too old to
            // send one.
            reason = !string.IsNullOrWhiteSpace(peerVersion)
                ? $"Peer protocol version '{peerVersion}' is invalid or unsupported. " +
                  $"Expected protocol {Version} (major version {MajorVersion})."
                : $"Peer did not provide a valid protocol version. " +
                  $"This may be an older client. Expected protocol {Version} (major version {MajorVersion}).";
            return false;
        }

        // For example, peer "2.0.0" fails here against major 1, while "1.7.0" passes.
        if (peerMajor != MajorVersion)
        {
            reason = $"Incompatible protocol version: peer uses {peerVersion}, " +
                    $"but this implementation supports major version {MajorVersion} (protocol {Version}). " +
                    $"Major version mismatch prevents communication.";
            return false;
        }

        // Same major version - compatible
        // Minor version differences are OK (minor changes are backward compatible)
        peerIsNewer = peerMinor > MinorVersion;
        return true;
    }

    /// <summary>
    /// Checks if a peer protocol version is compatible with this implementation.
    /// </summary>
    /// <param name="peerVersion">Peer's protocol version</param>
    /// <param name="reason">Reason if incompatible (null if compatible)</param>
    /// <returns>True if compatible, false otherwise</returns>
    public static bool IsCompatible(string peerVersion, out string? reason)
    {
        // Same check for callers that do not need the newer-peer flag.
        return IsCompatible(peerVersion, out reason, out _);
    }
}
