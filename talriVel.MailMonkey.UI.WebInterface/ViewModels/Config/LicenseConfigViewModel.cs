/*
 * Carries the licence page: the posted licence text, the values of its two buttons, and the
 * details and flags that IsValid derives from the licence validator and from the application data
 * packed into the licence. The page reads these flags after IsValid has run.
 */
using talriVel.License.LicenseShared;
using talriVel.License.LicenseValidator;
using talriVel.MailMonkey.Infrastructure.Shared;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class LicenseConfigViewModel : MasterViewModel
    {
        public List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>()
        {
            new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
            new BreadCrumb() { Name = "Lizenz", Url = "/Config/License", IsActive = true},
        };
        public Guid Id { get; set; }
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
        public string LicensedVersion { get; internal set; }
        public int LicensedUsers { get; internal set; }

        /// <summary>
        /// A posted licence needs some text; its details and whether the validator accepts it are
        /// set for the page. The executing engine checks the stored licence before every run.
        /// </summary>
        public bool IsValid()
        {
            // Starts as invalid, so a licence the validator rejects, or any exception below,
            // leaves it set. The catch drops the exception, and fields set before the throw keep
            // their values.
            LicenseIsInvalid = true;
            try
            {
                var licenseValidationResult = Validator.Validate(License, true);
                if (licenseValidationResult.IsValid)
                {
                    LicenseInfo = licenseValidationResult.LicenseInfo;
                    // Expiry is only reported: an expired licence for the right product still ends
                    // with LicenseIsInvalid false.
                    LicenseIsTooOld = LicenseInfo.ValidUntil <= DateTime.UtcNow;
                    // Any product id other than 3 counts as the wrong product and, through the
                    // line below, as invalid.
                    WrongProduct = LicenseInfo.ProductId != 3;

                    // The licensed user count and version come from the application data inside
                    // the licence, not from LicenseInfo itself.
                    var appData = ApplicationBasedData.GetApplicationBasedData(LicenseInfo.ApplicationBasedData);
                    LicensedUsers = appData.LicensedUsers;
                    LicensedVersion = appData.LicensedVersion;
                    LicenseIsInvalid = WrongProduct;
                }
            }
            catch (Exception)
            {
            }

            // The result depends only on the text being non-empty, so a rejected licence still
            // returns true; the verdict is in LicenseIsInvalid.
            return !string.IsNullOrEmpty(License);
        }
    }
}
