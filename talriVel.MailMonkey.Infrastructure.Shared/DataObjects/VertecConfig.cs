/*
 * Stored XML server settings: endpoints, certificate and culture options, an optional shell
 * command tied to order start, and a switch for the auth token cache during orders.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class VertecConfig
    {
        public Guid Id { get; set; }
        public string UrlXmlServer { get; set; }
        public string UrlXmlAuthServer { get; set; }
        public bool IgnoreXmlServerCertificate { get; set; }
        public bool ExecuteShellCommandBeforeOrder { get; set; }
        public bool DeactivateAuthTokenCacheForOrder { get; set; }
        public string ShellCommand { get; set; }
        public string XmlServerCulture { get; set; }
    }
}
