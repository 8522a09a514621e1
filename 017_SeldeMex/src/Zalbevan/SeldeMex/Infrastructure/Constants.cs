/*
 * Holds shared string constants and builds a per-user name for license data.
 */
namespace Zalbevan.SeldeMex.Infrastructure
{
    public class Constants
    {
        public const string TOKEN = "Token";
        public const string USER_EMAIL = "USER_EMAIL";
        public const string USER_CRED = "USER_CRED";
        public const string USER_DATA = "USER_DATA";
        private const string LIC_DATA = "LIC_DATA";
        internal static string GetLicDataPathForUser(string email) => $@"{email.ToLowerInvariant()}{LIC_DATA}";
    }
}
