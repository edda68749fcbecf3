/*
 * Id and MonkeyUrl record, read and stored through IDataStore's integration config methods.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class IntegrationConfig
    {
        public Guid Id { get; set; }
        public string MonkeyUrl { get; set; }
    }
}
