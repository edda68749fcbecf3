/*
 * Shows the sync jobs loaded by ConfigPersister in a grid bound through bsJobs, and the current
 * job's expression maps in a second grid bound through bsExpressions. Whenever the current job
 * changes, bsJobs_CurrentChanged rebinds the expressions and selects the matching Outlook folder.
 * Picking another folder writes its ids back into the job. Grid edits, added and deleted jobs and
 * expressions change the job objects of the list directly. Nothing reaches the registry or
 * ConfigPersister until OK, which first ends pending grid edits and then saves the server URL, the
 * certificate choice and the whole list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace mineTia
{
    /// <summary>
    /// Edits the sync configuration: the server to load a job set from, and the job set that is saved on OK. The server
    /// URL and the certificate choice are kept in the registry like the login's. Each job gets its Outlook folder from
    /// the session's folders and may carry additional expressions.
    /// </summary>
    public class ConfigForm : Form
    {
        /// <summary>
        /// The list bound to bsJobs: BindingSource.Add and RemoveCurrent act on this same list, so
        /// btOk_Click saves it with every change.
        /// </summary>
        private List<ConfigObjectHumanReadable> _config;

        private Panel panelServer;
        private Label lblUrl;
        private TextBox tbOfficeConnectorUrl;
        private CheckBox cbAcceptSelfSignedCerts;
        private Button btLoadFromServer;
        private DataGridView dgvJobs;
        private BindingSource bsJobs;
        private Panel panelJob;
        private Button btAddJob;
        private Button btDeleteJob;
        private Label lblOutlookFolder;
        private ComboBox cbOutlookFolder;
        private DataGridView dgvExpressions;
        private BindingSource bsExpressions;
        private Panel panelExpressions;
        private Button btAddExpression;
        private Button btAddExampleExpression;
        private Button btDeleteExpression;
        private Panel panelButtons;
        private Button btOk;
        private Button btCancel;

        public ConfigForm()
        {
            InitializeComponent();

            // A missing registry value leaves the box empty instead of setting null.
            tbOfficeConnectorUrl.Text = ConfigPersister.RestoreValue(Constants.RegistryKeyMailConnectorServerUrl, false) ?? "";
            // btOk_Click writes bool.ToString(), so only the exact text "True" checks the box, and
            // a missing value leaves it unchecked.
            cbAcceptSelfSignedCerts.Checked = ConfigPersister.RestoreValue(Constants.RegistryKeyAcceptSelfSignedCerts, false) == bool.TrueString;

            var outlookFolders = new List<OutlookFolder>();
            // Walks every store depth first, so each folder is followed in the drop-down by its
            // own subfolders.
            AddOutlookFolders(Globals.ThisAddIn.Application.Session.Folders, outlookFolders);
            // Set before SetConfig below, because bsJobs_CurrentChanged casts this DataSource to a
            // folder list.
            cbOutlookFolder.DataSource = outlookFolders;
            cbOutlookFolder.DisplayMember = "Name";

            SetConfig(ConfigPersister.LoadConfig(true));
        }

        public string OfficeConnectorUrl => tbOfficeConnectorUrl.Text;

        public bool AcceptSelfSignedCerts => cbAcceptSelfSignedCerts.Checked;

        /// <summary>
        /// Replaces the list that the grids edit and that OK saves, so edits made after this call
        /// go to the new list.
        /// </summary>
        public void SetConfig(List<ConfigObjectHumanReadable> config)
        {
            _config = config;
            bsJobs.DataSource = _config;
        }

        private static void AddOutlookFolders(Folders folders, List<OutlookFolder> outlookFolders)
        {
            foreach (MAPIFolder folder in folders)
            {
                outlookFolders.Add(new OutlookFolder { FolderMAPIId = folder.EntryID, Name = folder.Name, FolderMAPIStoreId = folder.StoreID });
                AddOutlookFolders(folder.Folders, outlookFolders);
            }
        }

        private ConfigObjectHumanReadable CurrentJob => bsJobs.Current as ConfigObjectHumanReadable;

        private void bsJobs_CurrentChanged(object sender, EventArgs e)
        {
            var job = CurrentJob;
            // The cast lets ?? pick between a list and a Type: with no current job, or a job whose
            // list is null, the grid is bound to the element type and shows its columns with no
            // rows.
            bsExpressions.DataSource = (object) job?.ExpressionMapsFromVertec ?? typeof(ExpressionMapFromVertec);
            // Matches on EntryID and StoreID together; when no folder of the session has the job's
            // ids, nothing is selected.
            cbOutlookFolder.SelectedItem = ((List<OutlookFolder>) cbOutlookFolder.DataSource)
                .FirstOrDefault(x => job != null && IsFolderOf(x, job));
        }

        private static bool IsFolderOf(OutlookFolder folder, ConfigObjectHumanReadable job) =>
            folder.FolderMAPIId == job.OutlookFolderId && folder.FolderMAPIStoreId == job.OutlookFolderStoreId;

        private void cbOutlookFolder_SelectedIndexChanged(object sender, EventArgs e)
        {
            var job = CurrentJob;
            var folder = cbOutlookFolder.SelectedItem as OutlookFolder;
            // Returns when the selection already matches the job, as it does right after
            // bsJobs_CurrentChanged selected it, so switching jobs leaves their folder fields
            // alone.
            if (job == null || folder == null || IsFolderOf(folder, job))
                return;

            job.OutlookFolderId = folder.FolderMAPIId;
            job.OutlookFolderStoreId = folder.FolderMAPIStoreId;
            job.OutlookFolderName = folder.Name;
            // Refreshes the job's row so the read-only Outlook-Ordner column shows the new folder
            // name.
            bsJobs.ResetCurrentItem();
        }

        private void btAddJob_Click(object sender, EventArgs e)
        {
            bsJobs.Add(ConfigObjectHumanReadable.CreateNewEntry());
            // Moving to the new job lets bsJobs_CurrentChanged bind its expressions and folder.
            bsJobs.MoveLast();
        }

        private void btDeleteJob_Click(object sender, EventArgs e)
        {
            if (CurrentJob != null)
                bsJobs.RemoveCurrent();
        }

        private void AddExpression(ExpressionMapFromVertec expressionMap)
        {
            var job = CurrentJob;
            if (job == null)
                return;

            // A job without expressions has no list, and bsExpressions is then bound to the
            // element type; the list is created on the job and bound first, so that the added
            // entry lands in the job.
            if (job.ExpressionMapsFromVertec == null)
            {
                job.ExpressionMapsFromVertec = new List<ExpressionMapFromVertec>();
                bsExpressions.DataSource = job.ExpressionMapsFromVertec;
            }
            bsExpressions.Add(expressionMap);
            bsExpressions.MoveLast();
        }

        private void btAddExpression_Click(object sender, EventArgs e)
        {
            AddExpression(ExpressionMapFromVertec.CreateNewEntry());
        }

        private void btAddExampleExpression_Click(object sender, EventArgs e)
        {
            AddExpression(ExpressionMapFromVertec.CreateNewExampleEntry());
        }

        private void btDeleteExpression_Click(object sender, EventArgs e)
        {
            // The type test removes nothing when there is no current expression, for example when
            // no job is selected.
            if (bsExpressions.Current is ExpressionMapFromVertec)
                bsExpressions.RemoveCurrent();
        }

        private void btLoadFromServer_Click(object sender, EventArgs e)
        {
            using (var form = new LoadConfigFromServer(this))
                form.ShowDialog(this);
        }

        private void btOk_Click(object sender, EventArgs e)
        {
            // Commits cells still in edit mode before the list is saved, so the last typed value
            // is not lost.
            this.dgvJobs.EndEdit();
            this.dgvExpressions.EndEdit();
            // Same registry keys as LoginForm, so a URL or certificate choice saved here is what
            // the login dialog shows next time.
            ConfigPersister.PersistValue(OfficeConnectorUrl, Constants.RegistryKeyMailConnectorServerUrl, false);
            ConfigPersister.PersistValue(AcceptSelfSignedCerts.ToString(), Constants.RegistryKeyAcceptSelfSignedCerts, false);
            ConfigPersister.SaveConfig(_config);
        }

        /// <summary>
        /// Binds a column to a property of the row object; Name equals DataPropertyName, so a
        /// column can be found by its property name.
        /// </summary>
        private static DataGridViewColumn Column(DataGridViewColumn column, string dataPropertyName, string headerText, bool readOnly = false)
        {
            column.Name             = dataPropertyName;
            column.DataPropertyName = dataPropertyName;
            column.HeaderText       = headerText;
            column.ReadOnly         = readOnly;
            return column;
        }

        /// <summary>
        /// A bound value that is not among these texts makes the grid raise DataError for the cell.
        /// </summary>
        private static DataGridViewComboBoxColumn ComboBoxColumn(string[] items)
        {
            var column = new DataGridViewComboBoxColumn();
            column.Items.AddRange(items);
            return column;
        }

        /// <summary>
        /// Docking follows the Controls order in reverse: dgvJobs, added first, fills what is left,
        /// and panelButtons, added last, sits at the very bottom, with panelExpressions,
        /// dgvExpressions and panelJob stacked above it.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelServer             = new Panel();
            this.lblUrl                  = new Label();
            this.tbOfficeConnectorUrl    = new TextBox();
            this.cbAcceptSelfSignedCerts = new CheckBox();
            this.btLoadFromServer        = new Button();
            this.dgvJobs                 = new DataGridView();
            this.bsJobs                  = new BindingSource();
            this.panelJob                = new Panel();
            this.btAddJob                = new Button();
            this.btDeleteJob             = new Button();
            this.lblOutlookFolder        = new Label();
            this.cbOutlookFolder         = new ComboBox();
            this.dgvExpressions          = new DataGridView();
            this.bsExpressions           = new BindingSource();
            this.panelExpressions        = new Panel();
            this.btAddExpression         = new Button();
            this.btAddExampleExpression  = new Button();
            this.btDeleteExpression      = new Button();
            this.panelButtons            = new Panel();
            this.btOk                    = new Button();
            this.btCancel                = new Button();
            this.SuspendLayout();
            //
            // panelServer
            //
            this.panelServer.Controls.Add(this.lblUrl);
            this.panelServer.Controls.Add(this.tbOfficeConnectorUrl);
            this.panelServer.Controls.Add(this.cbAcceptSelfSignedCerts);
            this.panelServer.Controls.Add(this.btLoadFromServer);
            this.panelServer.Dock = DockStyle.Top;
            this.panelServer.Name = "panelServer";
            this.panelServer.Size = new Size(860, 40);
            //
            // lblUrl
            //
            this.lblUrl.AutoSize = true;
            this.lblUrl.Location = new Point(9, 12);
            this.lblUrl.Name     = "lblUrl";
            this.lblUrl.Text     = "Server-URL:";
            //
            // tbOfficeConnectorUrl
            //
            this.tbOfficeConnectorUrl.Location = new Point(90, 9);
            this.tbOfficeConnectorUrl.Name     = "tbOfficeConnectorUrl";
            this.tbOfficeConnectorUrl.Size     = new Size(300, 20);
            //
            // cbAcceptSelfSignedCerts
            //
            this.cbAcceptSelfSignedCerts.AutoSize = true;
            this.cbAcceptSelfSignedCerts.Location = new Point(400, 11);
            this.cbAcceptSelfSignedCerts.Name     = "cbAcceptSelfSignedCerts";
            this.cbAcceptSelfSignedCerts.Text     = "Selbstsignierte Zertifikate akzeptieren";
            //
            // btLoadFromServer
            //
            this.btLoadFromServer.AutoSize = true;
            this.btLoadFromServer.Location = new Point(680, 7);
            this.btLoadFromServer.Name     = "btLoadFromServer";
            this.btLoadFromServer.Text     = "Vom Server holen";
            this.btLoadFromServer.Click   += new EventHandler(this.btLoadFromServer_Click);
            //
            // dgvJobs
            //
            this.dgvJobs.AllowUserToAddRows  = false;
            this.dgvJobs.AutoGenerateColumns = false;
            this.dgvJobs.Columns.AddRange(new DataGridViewColumn[]
            {
                Column(new DataGridViewTextBoxColumn(), "Description", "Beschreibung"),
                Column(ComboBoxColumn(ConfigTypes.ObjectTypesHumanReadable), "SyncObjectTypeHumanReadable", "Art"),
                Column(ComboBoxColumn(ConfigTypes.SyncTypesHumanReadable), "SyncTypeHumanReadable", "Richtung"),
                Column(new DataGridViewTextBoxColumn(), "VertecFolderId", "Vertec-Ordner"),
                Column(new DataGridViewTextBoxColumn(), "OutlookFolderName", "Outlook-Ordner", true),
                Column(new DataGridViewTextBoxColumn(), "SyncState", "Status", true),
                Column(new DataGridViewTextBoxColumn(), "ErrorState", "Fehlerstatus", true),
                Column(new DataGridViewTextBoxColumn(), "LogMessage", "Meldung", true)
            });
            this.dgvJobs.DataSource = this.bsJobs;
            this.dgvJobs.Dock       = DockStyle.Fill;
            this.dgvJobs.MultiSelect = false;
            this.dgvJobs.Name       = "dgvJobs";
            //
            // bsJobs
            //
            this.bsJobs.DataSource      = typeof(ConfigObjectHumanReadable);
            this.bsJobs.CurrentChanged += new EventHandler(this.bsJobs_CurrentChanged);
            //
            // panelJob
            //
            this.panelJob.Controls.Add(this.btAddJob);
            this.panelJob.Controls.Add(this.btDeleteJob);
            this.panelJob.Controls.Add(this.lblOutlookFolder);
            this.panelJob.Controls.Add(this.cbOutlookFolder);
            this.panelJob.Dock = DockStyle.Bottom;
            this.panelJob.Name = "panelJob";
            this.panelJob.Size = new Size(860, 40);
            //
            // btAddJob
            //
            this.btAddJob.AutoSize = true;
            this.btAddJob.Location = new Point(9, 7);
            this.btAddJob.Name     = "btAddJob";
            this.btAddJob.Text     = "Synchronisation hinzufügen";
            this.btAddJob.Click   += new EventHandler(this.btAddJob_Click);
            //
            // btDeleteJob
            //
            this.btDeleteJob.AutoSize = true;
            this.btDeleteJob.Location = new Point(200, 7);
            this.btDeleteJob.Name     = "btDeleteJob";
            this.btDeleteJob.Text     = "Synchronisation löschen";
            this.btDeleteJob.Click   += new EventHandler(this.btDeleteJob_Click);
            //
            // lblOutlookFolder
            //
            this.lblOutlookFolder.AutoSize = true;
            this.lblOutlookFolder.Location = new Point(400, 12);
            this.lblOutlookFolder.Name     = "lblOutlookFolder";
            this.lblOutlookFolder.Text     = "Outlook-Ordner:";
            //
            // cbOutlookFolder
            //
            this.cbOutlookFolder.DropDownStyle         = ComboBoxStyle.DropDownList;
            this.cbOutlookFolder.Location              = new Point(500, 9);
            this.cbOutlookFolder.Name                  = "cbOutlookFolder";
            this.cbOutlookFolder.Size                  = new Size(300, 21);
            this.cbOutlookFolder.SelectedIndexChanged += new EventHandler(this.cbOutlookFolder_SelectedIndexChanged);
            //
            // dgvExpressions
            //
            this.dgvExpressions.AllowUserToAddRows  = false;
            this.dgvExpressions.AutoGenerateColumns = false;
            this.dgvExpressions.Columns.AddRange(new DataGridViewColumn[]
            {
                Column(new DataGridViewTextBoxColumn(), "OclExpression", "OCL-Ausdruck"),
                Column(ComboBoxColumn(OutlookFields.OutlookFieldsHumanReadable), "MapToOutlookFieldHumanReadable", "Outlook-Feld"),
                Column(new DataGridViewTextBoxColumn(), "Description", "Beschreibung")
            });
            this.dgvExpressions.DataSource = this.bsExpressions;
            this.dgvExpressions.Dock       = DockStyle.Bottom;
            this.dgvExpressions.MultiSelect = false;
            this.dgvExpressions.Name       = "dgvExpressions";
            this.dgvExpressions.Size       = new Size(860, 130);
            //
            // bsExpressions
            //
            this.bsExpressions.DataSource = typeof(ExpressionMapFromVertec);
            //
            // panelExpressions
            //
            this.panelExpressions.Controls.Add(this.btAddExpression);
            this.panelExpressions.Controls.Add(this.btAddExampleExpression);
            this.panelExpressions.Controls.Add(this.btDeleteExpression);
            this.panelExpressions.Dock = DockStyle.Bottom;
            this.panelExpressions.Name = "panelExpressions";
            this.panelExpressions.Size = new Size(860, 40);
            //
            // btAddExpression
            //
            this.btAddExpression.AutoSize = true;
            this.btAddExpression.Location = new Point(9, 7);
            this.btAddExpression.Name     = "btAddExpression";
            this.btAddExpression.Text     = "Ausdruck hinzufügen";
            this.btAddExpression.Click   += new EventHandler(this.btAddExpression_Click);
            //
            // btAddExampleExpression
            //
            this.btAddExampleExpression.AutoSize = true;
            this.btAddExampleExpression.Location = new Point(200, 7);
            this.btAddExampleExpression.Name     = "btAddExampleExpression";
            this.btAddExampleExpression.Text     = "Beispiel hinzufügen";
            this.btAddExampleExpression.Click   += new EventHandler(this.btAddExampleExpression_Click);
            //
            // btDeleteExpression
            //
            this.btDeleteExpression.AutoSize = true;
            this.btDeleteExpression.Location = new Point(400, 7);
            this.btDeleteExpression.Name     = "btDeleteExpression";
            this.btDeleteExpression.Text     = "Ausdruck löschen";
            this.btDeleteExpression.Click   += new EventHandler(this.btDeleteExpression_Click);
            //
            // panelButtons
            //
            this.panelButtons.Controls.Add(this.btOk);
            this.panelButtons.Controls.Add(this.btCancel);
            this.panelButtons.Dock = DockStyle.Bottom;
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new Size(860, 49);
            //
            // btOk
            //
            this.btOk.DialogResult = DialogResult.OK;
            this.btOk.Location     = new Point(9, 9);
            this.btOk.Name         = "btOk";
            this.btOk.Size         = new Size(95, 31);
            this.btOk.Text         = "OK";
            this.btOk.Click       += new EventHandler(this.btOk_Click);
            //
            // btCancel
            //
            this.btCancel.DialogResult = DialogResult.Cancel;
            this.btCancel.Location     = new Point(755, 9);
            this.btCancel.Name         = "btCancel";
            this.btCancel.Size         = new Size(95, 31);
            this.btCancel.Text         = "Abbrechen";
            //
            // ConfigForm
            //
            this.AcceptButton = this.btOk;
            this.CancelButton = this.btCancel;
            this.ClientSize   = new Size(860, 480);
            this.Controls.Add(this.dgvJobs);
            this.Controls.Add(this.panelServer);
            this.Controls.Add(this.panelJob);
            this.Controls.Add(this.dgvExpressions);
            this.Controls.Add(this.panelExpressions);
            this.Controls.Add(this.panelButtons);
            this.Name          = "ConfigForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text          = "Synchronisations-Konfiguration";
            this.ResumeLayout(false);
        }
    }
}
