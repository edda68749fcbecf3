/*
 * Holds the XML server connection settings for the integration and validates them. IsValid records
 * failures in a new VertecConfigValidationInfo stored on the model and returns true only when none
 * occurred. The view model itself is internal, while the validation type is public.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    internal class VertecConfigViewModel : MasterViewModel
    {
        public List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>()
        {
            new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
            new BreadCrumb() { Name = "Vertec-Anbindung", Url = "/Config/Vertec", IsActive = true},
        };
        public Guid Id { get; set; }
        public string UrlXmlServer { get; set; }
        public string UrlXmlAuthServer { get; set; }
        public string XmlServerCulture { get; set; }
        public bool IgnoreXmlServerCertificate { get; set; }
        public bool ExecuteShellCommandBeforeOrder { get; set; }
        public bool DeactivateAuthTokenCacheForOrder { get; set; }
        public string ShellCommand { get; set; }
        
        public VertecConfigValidationInfo VertecConfigValidationInfo { get; set; }
        public bool SuccessfulSaved { get; set; }

        /// <summary>
        /// Only one rule is enforced: when ExecuteShellCommandBeforeOrder is set, ShellCommand must
        /// be non-empty. The URLs and culture are not checked, so an empty UrlXmlServer still
        /// validates.
        /// </summary>
        internal bool IsValid()
        {
            var validationInfo = new VertecConfigValidationInfo();
            bool invalid = false;

            if (ExecuteShellCommandBeforeOrder)
            {
                // Whitespace-only commands pass, since only null or empty fails.
                if(string.IsNullOrEmpty(ShellCommand))
                {
                    invalid = true;
                    validationInfo.ShellCommandIsInvalid = true;
                }
            }

            validationInfo.Invalid = invalid;
            VertecConfigValidationInfo = validationInfo;

            return !invalid;
        }
    }

    /// <summary>
    /// The setters for the per-field flags are internal, so only this assembly can set them.
    /// </summary>
    public class VertecConfigValidationInfo
    {
        public bool Invalid { get; set; }
        public bool UrlXmlServerIsInvalid { get; internal set; }
        public bool UrlXmlAuthServerIsInvalid { get; internal set; }
        public bool ShellCommandIsInvalid { get; internal set; }
    }
}
