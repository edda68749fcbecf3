/*
 * Holds the outcome of a license check, a validity flag plus the license data, both set once by
 * the constructor.
 */
using talriVel.License.LicenseShared;

namespace talriVel.License.LicenseValidator
{
    public class LicenseValidationResult
    {
        public bool IsValid { get; private set; }
        public LicenseInfo LicenseInfo { get; private set; }
        public LicenseValidationResult(bool isValid, LicenseInfo info)
        {
            IsValid = isValid;
            LicenseInfo = info;
        }
    }
}
