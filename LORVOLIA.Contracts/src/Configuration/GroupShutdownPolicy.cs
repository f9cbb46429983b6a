using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration
{
    /// <summary>
    /// Global shutdown behavior for bridges hosting one or more groups.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GroupShutdownPolicy
    {
        /// <summary>
        /// Keep the bridge alive so groups can be recreated on demand.
        /// </summary>
        KeepAlive = 0,

        /// <summary>
        /// Shut down automatically when the last active client disconnects from any group.
        /// </summary>
        LastClientDisconnect = 1
    }
}
