/*
 * Decides when a password is required: for a group, only if authentication is enabled with a
 * non-blank password; for management, only if non-blank.
 */
using LORVOLIA.Contracts.Configuration;

namespace LORVOLIA.Core.Infrastructure
{
    public static class AuthenticationRules
    {
        public static bool IsGroupPasswordRequired(AuthenticationSettings? authentication)
            => authentication?.Enabled == true && !string.IsNullOrWhiteSpace(authentication.Password);

        public static bool IsManagementPasswordRequired(string? managementPassword)
            => !string.IsNullOrWhiteSpace(managementPassword);
    }
}
