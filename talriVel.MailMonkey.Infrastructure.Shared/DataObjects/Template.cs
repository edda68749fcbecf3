/*
 * Stored record for a mail template: name, file name and translated file name, public and own
 * flags, and creation and change times. IDataStore looks templates up by path.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class Template
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string TranslatedFileName { get; set; }
        public bool IsPublic { get; set; }
        public bool IsOwnTemplate { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }
}
