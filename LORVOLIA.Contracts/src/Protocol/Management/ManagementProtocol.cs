/*
 * Collects the management WebSocket action names in one nested static class, so the sender and the
 * receiver share a single spelling of each.
 */
namespace LORVOLIA.Contracts.Protocol.Management;

/// <summary>
/// Management WebSocket vocabulary.
/// </summary>
public static class ManagementProtocol
{
    /// <summary>
    /// Action names in lower case: the server lower-cases the action it reads before matching,
    /// so a client may send them in any case (for example "getStatus").
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// A value containing an upper-case letter could never match, because the incoming action
        /// is lower-cased first. For example, "getStatus" becomes "getstatus" and then equals this
        /// constant.
        /// </summary>
        public const string GetStatus = "getstatus";
        public const string GetConfiguration = "getconfiguration";
        public const string UpdateConfiguration = "updateconfiguration";
        public const string GetHandbooks = "gethandbooks";
        public const string GetBridgeProfiles = "getbridgeprofiles";
        public const string StartGroup = "startgroup";
        public const string StopGroup = "stopgroup";
        public const string RemoveGroup = "removegroup";
        public const string ForceStopAll = "forcestopall";
        public const string StopRadio = "stopradio";
        public const string RemoveRadio = "removeradio";
        public const string ProbeRadio = "proberadio";
        public const string RestartRadio = "restartradio";
        public const string PowerOnRadio = "poweronradio";
        public const string PowerOffRadio = "poweroffradio";
        public const string TestRadio = "testradio";
        public const string GetLogs = "getlogs";
        public const string GetAvailableSerialPorts = "getavailableserialports";
        public const string GetAudioDevices = "getaudiodevices";
        /// <summary>
        /// Start begins a stream of AudioLevelMessage readings for a device, and Stop ends it.
        /// </summary>
        public const string AudioCaptureStart = "audiocapturestart";
        public const string AudioCaptureStop = "audiocapturestop";
        /// <summary>
        /// These three actions share the support bundle: one starts it, one fetches a chunk, one
        /// clears it.
        /// </summary>
        public const string StartSupportBundle = "startsupportbundle";
        public const string GetSupportBundleChunk = "getsupportbundlechunk";
        public const string ClearSupportBundle = "clearsupportbundle";
        public const string SubscribeEvents = "subscribeevents";
        public const string UnsubscribeEvents = "unsubscribeevents";
    }
}
