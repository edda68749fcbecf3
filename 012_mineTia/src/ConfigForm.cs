using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace mineTia
{
    /// <summary>
    /// Edits the sync configuration: the server to load a job set from, and the job set that is saved on OK. The server
    /// URL and the certificate choice are kept in the registry like the login's.
    /// </summary>
    public class ConfigForm : Form
    {
        private List<ConfigObjectHumanReadable> _config;

        private TextBox tbOfficeConnectorUrl;
        private CheckBox cbAcceptSelfSignedCerts;
        private Button btLoadFromServer;
        private Button btOk;
        private Button btCancel;

        public ConfigForm()
        {
            InitializeComponent();

            tbOfficeConnectorUrl.Text = ConfigPersister.RestoreValue(Constants.RegistryKeyMailConnectorServerUrl, false) ?? "";
            cbAcceptSelfSignedCerts.Checked = ConfigPersister.RestoreValue(Constants.RegistryKeyAcceptSelfSignedCerts, false) == bool.TrueString;
            SetConfig(ConfigPersister.LoadConfig(true));
        }

        public string OfficeConnectorUrl => tbOfficeConnectorUrl.Text;

        public bool AcceptSelfSignedCerts => cbAcceptSelfSignedCerts.Checked;

        public void SetConfig(List<ConfigObjectHumanReadable> config)
        {
            _config = config;
        }

        private void btLoadFromServer_Click(object sender, EventArgs e)
        {
            using (var form = new LoadConfigFromServer(this))
                form.ShowDialog(this);
        }

        private void btOk_Click(object sender, EventArgs e)
        {
            ConfigPersister.PersistValue(OfficeConnectorUrl, Constants.RegistryKeyMailConnectorServerUrl, false);
            ConfigPersister.PersistValue(AcceptSelfSignedCerts.ToString(), Constants.RegistryKeyAcceptSelfSignedCerts, false);
            ConfigPersister.SaveConfig(_config);
        }

        private void InitializeComponent()
        {
            this.tbOfficeConnectorUrl = new TextBox { Name = "tbOfficeConnectorUrl", Width = 300 };
            this.cbAcceptSelfSignedCerts = new CheckBox { Name = "cbAcceptSelfSignedCerts", Text = "Selbstsignierte Zertifikate akzeptieren", AutoSize = true };
            this.btLoadFromServer = new Button { Name = "btLoadFromServer", Text = "Vom Server holen", AutoSize = true };
            this.btOk = new Button { Name = "btOk", Text = "OK", DialogResult = DialogResult.OK };
            this.btCancel = new Button { Name = "btCancel", Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            this.btLoadFromServer.Click += new EventHandler(this.btLoadFromServer_Click);
            this.btOk.Click += new EventHandler(this.btOk_Click);

            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(9) };
            layout.Controls.Add(new Label { Text = "Server-URL:", AutoSize = true });
            layout.Controls.AddRange(new Control[] { tbOfficeConnectorUrl, cbAcceptSelfSignedCerts, btLoadFromServer, btOk, btCancel });

            this.AcceptButton = this.btOk;
            this.CancelButton = this.btCancel;
            this.ClientSize = new Size(420, 130);
            this.Controls.Add(layout);
            this.Name = "ConfigForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Synchronisations-Konfiguration";
        }
    }
}
