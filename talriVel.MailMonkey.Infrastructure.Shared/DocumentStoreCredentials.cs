/*
 * Application id and secret plus the document library URL, grouped as credentials for a document
 * store.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class DocumentStoreCredentials
    {
        public string ApplicationId { get; set; }
        public string ApplicationSecret { get; set; }
        public string DocumentLibraryUrl { get; set; }
    }
}
