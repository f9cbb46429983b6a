namespace LORVOLIA.Contracts.Configuration
{
    /// <summary>
    /// Default configuration values for Icom network connections.
    /// </summary>
    public static class IcomNetworkDefaults
    {
        /// <summary>
        /// Default control port for Icom network radio connections.
        /// </summary>
        public const int ControlPort = 50001;

        /// <summary>
        /// Default CI-V data port for Icom network radio connections.
        /// </summary>
        public const int CivDataPort = 50002;

        /// <summary>
        /// Maximum length for Icom network credentials (username/password).
        /// </summary>
        public const int MaxCredentialLength = 16;
    }
}
