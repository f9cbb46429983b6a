using LORVOLIA.Contracts.Configuration;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Infrastructure
{
    /// <summary>
    /// The bridge-participation states a configured group can be in, from operator intent and
    /// what this build can actually supply.
    /// </summary>
    public enum BridgeProfileState
    {
        /// <summary>The configured value is outside <c>disabled</c> and the supported profiles.</summary>
        Unknown,

        /// <summary>The operator chose <c>disabled</c>; the bridge worker never starts.</summary>
        Disabled,

        /// <summary>The configured profile is a contract profile this build does not implement.</summary>
        NotInBuild,

        /// <summary>The configured profile is registered and the bridge worker starts for it.</summary>
        Available,
    }

    /// <summary>
    /// Maps an operator-configured bridge profile to the state this build can satisfy.
    /// </summary>
    /// <remarks>
    /// A configured value that is not in the supported/defined set is
    /// <see cref="BridgeProfileState.Unknown"/>, never aliased onto another profile.
    /// </remarks>
    public static class BridgeProfileCatalog
    {
        /// <summary>
        /// Empty until DeclareSupportedProfiles runs, so every bridge-requesting profile is
        /// NotInBuild until then.
        /// </summary>
        private static IReadOnlyList<string> _supportedProfiles = Array.Empty<string>();

        /// <summary>The defined profile set this build can satisfy.</summary>
        public static IReadOnlyList<string> SupportedProfiles => _supportedProfiles;

        /// <summary>
        /// Declares the defined profile names this build's bridge stack supports.
        /// Duplicates are coalesced (ordinal, case-insensitive) and blanks are dropped.
        /// </summary>
        public static void DeclareSupportedProfiles(params string[] profiles)
            => _supportedProfiles = profiles is null
                ? Array.Empty<string>()
                : profiles
                    .Where(profile => !string.IsNullOrWhiteSpace(profile))
                    .Select(profile => profile.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

        /// <summary>
        /// True when <paramref name="profile"/> asks for shared-visibility bridge service and any
        /// declared registration uses that profile name.
        /// </summary>
        public static bool Implements(string? profile)
            => BridgeProfiles.RequestsBridge(profile) && _supportedProfiles.Any(declared =>
                string.Equals(declared, profile, StringComparison.OrdinalIgnoreCase));

        /// <summary>Classifies a group's configured bridge profile against this build.</summary>
        public static BridgeProfileState Classify(GroupConfiguration group)
        {
            // Order matters: undefined values are reported as Unknown before the disabled check,
            // so a typo is never read as disabled or as another profile.
            string profile = group.BridgeProfile;
            if (!BridgeProfiles.IsDefined(profile))
                return BridgeProfileState.Unknown;

            if (!BridgeProfiles.RequestsBridge(profile))
                return BridgeProfileState.Disabled;

            // Matching is ordinal and case-insensitive, so a declared profile matches the
            // configured name in any casing.
            return Implements(profile)
                ? BridgeProfileState.Available
                : BridgeProfileState.NotInBuild;
        }

        /// <summary>
        /// The bridge factory name to start for <paramref name="group"/>.
        /// </summary>
        /// <remarks>
        /// An available profile resolves to itself.
        /// </remarks>
        public static string? ResolveFactoryName(GroupConfiguration group)
        {
            // Every state other than Available gives the same fixed fallback name, not null.
            if (Classify(group) != BridgeProfileState.Available)
                return j.us(-1576708871);

            // Returned as configured, so its casing may differ from the declared entry it matched.
            return group.BridgeProfile;
        }
    }
}
