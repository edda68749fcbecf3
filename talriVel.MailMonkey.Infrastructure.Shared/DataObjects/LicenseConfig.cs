/*
 * Id and license text record, read and stored through IDataStore's license config methods.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class LicenseConfig
    {
        public Guid Id { get; set; }
        public string License { get; set; }
    }
}
