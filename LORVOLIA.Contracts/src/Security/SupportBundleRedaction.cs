/*
 * Masks secret values before support data is shared: RedactSecrets walks a JSON tree and edits it
 * in place, and RedactLogLine rewrites text lines by regex, both matching the same four key names
 * case-insensitively.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LORVOLIA.Contracts.Security
{
    public static class SupportBundleRedaction
    {
        private static readonly string[] SensitiveKeys =
        {
            "token",
            "secret",
            "session_key",
            "sessionkey"
        };

        private static readonly Regex SensitiveHeaderRegex = new(
            $@"(?im)^(\s*)({string.Join('|', SensitiveKeys)})\s*:\s*(.+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex SensitiveJsonRegex = new(
            $@"(?im)""({string.Join('|', SensitiveKeys)})""\s*:\s*""[^""]*""",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static void RedactSecrets(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                // Iterates a snapshot of the properties, because assigning obj[key] while
                // enumerating obj itself would throw.
                foreach (var property in obj.ToList())
                {
                    // The key must equal a listed name exactly, so "access_token" is not masked; a
                    // null value is left null rather than masked.
                    if (Array.Exists(SensitiveKeys, key => string.Equals(key, property.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (property.Value != null)
                        {
                            obj[property.Key] = "******";
                        }

                        continue;
                    }

                    RedactSecrets(property.Value!);
                }
                return;
            }

            if (node is JsonArray array)
            {
                foreach (var item in array)
                {
                    RedactSecrets(item!);
                }
            }
        }

        public static string RedactLogLine(string line)
        {
            var redacted = SensitiveHeaderRegex.Replace(line, "$1$2: ******");
            // The header form runs first, so "  Token: abc" becomes "  Token: ******"; the JSON
            // form catches only string values, so "token": 5 stays.
            return SensitiveJsonRegex.Replace(redacted, "\"$1\":\"******\"");
        }
    }
}
