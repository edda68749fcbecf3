/*
 * A named attachment whose bytes sit in a MemoryStream. ShouldSerializeContent always returns
 * false, which keeps Content out of serialized output.
 */
using System.IO;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class AttachedFile
    {
        public string FileName { get; set; }
        public MemoryStream Content { get; set; }

        public bool ShouldSerializeContent()
        {
            return false;
        }
    }
}
