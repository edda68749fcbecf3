/*
 * Holds shared product identity values, the key names used to read application configuration, and
 * the licensing endpoint and refresh interval. The members marked const are copied into every
 * assembly that uses them when that assembly is compiled. The static fields are read when the code
 * runs and are not readonly, so any code can reassign them.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    /// <summary>
    /// Product names, config keys and licensing settings shared across the service.
    /// </summary>
    public class Constants
    {
        public const string ProductVersion = "2026-1";
        /// <summary>
        /// Unlike the const ProductVersion, this is a writable static field, so readers see
        /// whatever value was last assigned.
        /// </summary>
        public static string BuildVersion = "20260629.001";

        public static string ServiceName = "talriVel MailMonkey";
        public const string ProductName = "MailMonkey";
        /// <summary>
        /// The verbatim string keeps the backslash literal, giving a relative path with a Windows
        /// separator.
        /// </summary>
        public const string ScriptNameIntegration = @"Integration\Integration.py";

        /// <summary>
        /// Keys for values read from the application configuration.
        /// </summary>
        public const string AppConfigVertecXmlServer = "VertecXmlServer";
        /// <summary>
        /// Each value is the literal key text. Renaming a constant leaves lookups unchanged, but
        /// editing its string changes which configuration entry is matched.
        /// </summary>
        public const string AppConfigVertecXmlAuthServer = "VertecXmlAuthServer";
        public const string AppConfigWebUIUrl = "WebUIUrl";
        public const string AppConfigAcceptSelfSignedSslCertificates = "AcceptSelfSignedSslCertificates";
        public const string AppConfigVertecXmlServerCulture = "VertecXmlServerCulture";
        public const string AppConfigVertecIsUnicode = "VertecIsUnicode";
        public const string AppConfigActivateSharePointOnlineSupport = "ActivateSharePointOnlineSupport";
        public const string AppConfigVertecTimeOutInSecs = "VertecTimeOutInSecs";
        public const string AppConfigVertecVersion = "VertecVersion";
        public const string AppConfigUseTwoFactor = "UseTwoFactor";
        public const string AppConfigVertecApiToken = "VertecApiToken";
        public const string AppConfigAuthenticationMode = "AuthenticationMode";
        public const string AppConfigGraphAuthorityHost = "GraphAuthorityHost";
        public const string AppConfigGraphBaseUrl = "GraphBaseUrl";
        public const string AppConfigSendGridHost = "SendGridHost";

        /// <summary>
        /// This is a writable static field, like the interval below, so code can reassign either
        /// one when it runs.
        /// </summary>
        public static string CloudPanelLicenseUpdateUrl = "https://licensing.example/api/license/currentcontent";
        /// <summary>
        /// The license is refreshed from the licensing endpoint at most this often.
        /// </summary>
        public static int UpdateLicenseIntervalInHours = 24;

    }
}
