using LORVOLIA.Contracts.Configuration;

namespace LORVOLIA.Core.Infrastructure
{
    /// <summary>
    /// Single, explicit statement of whether this build can emit or decode radio audio.
    /// </summary>
    /// <remarks>
    /// Availability is a property of <b>this build</b>, not of any individual configured group
    /// or radio on this host.
    /// </remarks>
    public static class AudioAvailabilityCatalog
    {
        /// <summary>
        /// Process-wide and unsynchronised; Declare is expected before readers rely on IsAvailable,
        /// and the default is unavailable until then.
        /// </summary>
        private static bool _available;

        /// <summary>True when this process has declared audio available.</summary>
        public static bool IsAvailable => _available;

        /// <summary>
        /// Declares, or clears, audio availability for this process. It never
        /// probes hardware or infers availability from configuration text.
        /// </summary>
        public static void Declare(bool available) => _available = available;
    }
}
