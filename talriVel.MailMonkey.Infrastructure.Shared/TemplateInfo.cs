/*
 * List entry for a template: display name, a value string, own flag, and creation and change
 * times.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class TemplateInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsOwnTemplate { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
