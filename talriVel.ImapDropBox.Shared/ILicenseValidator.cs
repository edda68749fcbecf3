/*
 * Defines a license validity result and the validator contract that returns it. The constructor
 * starts Messages as an empty list, so callers can add to it at once.
 */
using System.Collections.Generic;

namespace talriVel.ImapDropBox.Shared
{

    public class LicenseInfoMessage
    {
        public LicenseInfoMessage()
        {
            Messages = new List<string>();
        }

        public bool LicenseIsValid { get; set; }
        public List<string> Messages { get; set; }
    }

    public interface ILicenseValidator
    {
        LicenseInfoMessage LicenseIsValid();
    }
}
