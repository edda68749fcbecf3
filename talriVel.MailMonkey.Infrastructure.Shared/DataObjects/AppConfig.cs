/*
 * Application-wide settings returned by IDataStore.GetAppConfig: XML server endpoints,
 * certificate, culture and timeout options, login mode flags, an API token, the authentication
 * mode and service host overrides.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class AppConfig
    {
        /// <summary>
        /// These XML server fields also exist on VertecConfig, which IDataStore can store. This
        /// class has only a getter there.
        /// </summary>
        public string UrlXmlServer { get; set; }
        public string UrlXmlAuthServer { get; set; }
        public bool IgnoreXmlServerCertificate { get; set; }
        public bool VertecIsUnicode { get; set; }
        public string XmlServerCulture { get; set; }
        public int VertecTimeOutInSecs { get; set; }
        public string VertecVersion { get; set; }
        public bool UsePost66Login { get; set; }
        public bool UseTwoFactor { get; set; }
        public string VertecApiToken { get; set; }
        public MailMonkeyAuthenticationMode AuthenticationMode { get; set; }
        /// <summary>
        /// Sign-in authority, Graph base URL and SendGrid host; null keeps the public services.
        /// </summary>
        public string GraphAuthorityHost { get; set; }
        public string GraphBaseUrl { get; set; }
        public string SendGridHost { get; set; }
    }
}
