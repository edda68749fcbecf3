/*
 * Holds a pasted license string and, after IsValid, what is derived from it for display: expiry,
 * product match, payment type text, user count and version. IsValid runs the shared validator,
 * then reads the application data embedded in the license; within this class the properties with
 * internal setters are filled only there.
 */
using talriVel.License.LicenseShared;
using talriVel.License.LicenseValidator;
using talriVel.ImapDropBox.Shared;
using System;

namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class LicenseViewModel
    {
        public string License { get; set; }
        public LicenseInfo LicenseInfo { get; set; }
        public string BtnRefreshClicked { get; set; }
        public string BtnSaveClicked { get; set; }
        public bool SuccessfulSaved { get; internal set; }
        public bool SuccessfulUpdated { get; internal set; }
        public bool SuccessfulNotUpdated { get; internal set; }
        public bool LicenseIsTooOld { get; internal set; }
        public bool LicenseIsInvalid { get; internal set; }
        public bool WrongProduct { get; internal set; }
        public string PaymentType { get; internal set; }
        public string ProductVersion { get; internal set; }
        public int LicensedUsers { get; internal set; }

        public bool IsValid()
        {
            try
            {
                var licenseValidationResult = Validator.Validate(License, true);
                if (licenseValidationResult.IsValid)
                {
                    LicenseInfo = licenseValidationResult.LicenseInfo;
                    // Expiry is reported but does not make IsValid return false: a license that
                    // expired yesterday still returns true with LicenseIsTooOld set.
                    LicenseIsTooOld = LicenseInfo.ValidUntil <= DateTime.UtcNow;
                    // Only product id 0 is accepted; any other id sets WrongProduct and
                    // LicenseIsInvalid and returns before the payment data is read.
                    if (LicenseInfo.ProductId != 0)
                    {
                        WrongProduct = true;
                        LicenseIsInvalid = true;
                        return false;
                    }
                    else
                    {
                        WrongProduct = false;
                    }

                    var appddata = ApplicationBasedData.GetApplicationBasedData(LicenseInfo.ApplicationBasedData);

                    // Payment codes 0 and 1 get fixed German labels; any other code shows the
                    // label for unknown.
                    switch (appddata.PaymentType)
                    {
                        case 0:
                            PaymentType = "Permanente Lizenz";
                            break;
                        case 1:
                            PaymentType = "Per erfolgreich abgelegter Nachricht";
                            break;
                        default:
                            PaymentType = "Unbekannt";
                            break;
                    }


                    LicensedUsers = appddata.LicensedUsers;
                    ProductVersion = appddata.LicensedVersion;

                    LicenseIsInvalid = false;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Reached when the validator rejects the license or anything in the try block throws,
            // since the exception is discarded.
            LicenseIsInvalid = true;
            return false;
        }
    }
}
