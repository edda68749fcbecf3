/*
 * Record that holds a schema VersionNo under an Id.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class SchemaVersion
    {
        public Guid Id { get; set; }
        public int VersionNo { get; set; }
    }
}
