/*
 * Holds the state of the integration page. Whether the integration counts as installed depends
 * only on whether InstalledVersion is set, and the three button-disabled properties follow from
 * that: before installation only install is enabled, and afterwards only update and uninstall are
 * enabled.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class IntegrationConfigViewModel : MasterViewModel
    {
        /// <summary>
        /// Each instance gets its own list, and the last crumb is the active one.
        /// </summary>
        public List<BreadCrumb> BreadCrumb { get; set; } = new List<BreadCrumb>()
        {
            new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
            new BreadCrumb() { Name = "Vertec-Integration", Url = "/Config/Integration", IsActive = true},
        };
        public string MonkeyUrl { get; set; }
        public bool MonkeyUrlIsInvalid { get; set; }

        public string InstalledVersionHumanReadable { get { return "Installierte Version: " + InstalledVersion; } }
        public bool btInstall { get; set; }
        public bool btUpdate { get; set; }
        public bool btDeinstall { get; set; }
        public bool Unsuccessful { get; set; }
        public bool SuccessfulInstalled { get; set; }
        public bool SuccessfulUninstalled { get; set; }
        public bool SuccessfulUpdated { get; set; }

        /// <summary>
        /// Any non-null value, even an empty string, counts as installed.
        /// </summary>
        public bool IsInstalled { get { return InstalledVersion != null; } }

        public string InstalledVersion { get; set; }

        public bool btInstallDisabled { get { if (IsInstalled) return true; return false; } }
        public bool btUpdateDisabled { get { if (!IsInstalled) return true; return false; } }
        public bool btDeinstallDisabled { get { return btUpdateDisabled; } }
    }
}
