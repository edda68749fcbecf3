/*
 * Wires three ribbon buttons to the add-in. On load, the ribbon hands itself to
 * ThisAddIn.SetRibbon. The sync and protocol buttons go through the static _ourAddin, so
 * SetOurAddin must have run before they are clicked. The add-in drives the sync button's label and
 * enabled state through SetSyncState and SetSyncButtonEnabled.
 */
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace mineTia
{
    /// <summary>
    /// The add-in's ribbon: starts a sync, opens the sync configuration and shows the session protocol.
    /// </summary>
    public class OfficeConnectorRibbon : RibbonBase
    {
        private static ThisAddIn _ourAddin;

        private RibbonButton btnSync = new RibbonButton { Name = "btnSync", Label = "Synchronisieren" };
        private RibbonButton btnConfig = new RibbonButton { Name = "btnConfig", Label = "Konfiguration" };
        private RibbonButton btnProtocol = new RibbonButton { Name = "btnProtocol", Label = "Sync-Protokoll" };

        public OfficeConnectorRibbon()
        {
            this.Load += (sender, e) => ThisAddIn.SetRibbon(this);
            btnSync.Click += (sender, e) => _ourAddin.ExecuteAllSyncTasksInBackground();
            btnConfig.Click += (sender, e) =>
            {
                // The dialog's result is not read here, because ConfigForm saves on OK itself.
                using (var form = new ConfigForm())
                    form.ShowDialog();
            };
            btnProtocol.Click += (sender, e) => MessageBox.Show(_ourAddin.GetSessionProtocol(), "Sync-Protokoll");
        }

        internal static void SetOurAddin(ThisAddIn addIn)
        {
            _ourAddin = addIn;
        }

        internal void SetSyncState(SyncState state)
        {
            btnSync.Label = state == SyncState.Running ? "Synchronisiert..." : "Synchronisieren";
        }

        internal void SetSyncButtonEnabled(bool enabled)
        {
            btnSync.Enabled = enabled;
        }
    }
}
