/*
 * Lets the user pick one of the sync configurations stored on a server and passes it to the
 * ConfigForm given at construction. The constructor builds the controls and then posts a request
 * for the configuration names, which fill the drop-down. Clicking the fetch button posts a second
 * request for the selected name. On success the returned configuration is deserialized, handed to
 * ConfigForm.SetConfig, and the dialog closes with OK. Both requests take the server address and
 * the certificate setting from the ConfigForm and handle errors the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Windows.Forms;
using talriVel.MailConnector.SharedDTOs;
using Newtonsoft.Json;

namespace mineTia
{
    public class LoadConfigFromServer : Form
    {
        /// <summary>
        /// Both requests read from this form and the loaded configuration is written back to it; if
        /// it is null, each request fails inside its try block and is only logged.
        /// </summary>
        private ConfigForm _configForm;

        private Panel panelMain;
        private Label lblName;
        private Panel panelButtons;
        private Button btClose;
        private CheckBox cbLogging;
        private Button btConfig;
        private Button btCancel;
        private ComboBox cbConfigNames;
        private IContainer components = null;

        public LoadConfigFromServer(ConfigForm configForm)
        {
            this._configForm = configForm;
            InitializeComponent();

            // This runs after InitializeComponent because it adds items to cbConfigNames. The call
            // is synchronous, so the constructor does not return until the server answers or the
            // request fails.
            this.RetrieveExistingConfigs();
        }

        private void btConfig_Click(object sender, EventArgs e)
        {
            this.FetchSelectedConfig();
        }

        private void FetchSelectedConfig()
        {
            // The drop-down is a DropDownList, so nothing is selected until the user picks an
            // entry. The list is also empty when loading the names failed.
            if (this.cbConfigNames.SelectedItem == null)
            {
                MessageBox.Show("Bitte wählen Sie zuerst eine vorhandene Konfiguration aus.");

                return;
            }

            string selectedConfigName = (string) cbConfigNames.SelectedItem;

            try
            {
                Uri loginUrl      = new Uri(this._configForm.OfficeConnectorUrl);
                // The path is resolved relative to the base URL. A base path ending in /api/ gives
                // /api/outlookconfig/getconfig. A base path ending in /api without the slash loses
                // the api segment and gives /outlookconfig/getconfig.
                Uri requestUrl    = new Uri(loginUrl, "outlookconfig/getconfig");
                var httpWebRequest = (HttpWebRequest) WebRequest.Create(requestUrl);

                if (this._configForm.AcceptSelfSignedCerts == true)
                {
                    // The certificate is accepted only when there are no errors or the chain error
                    // is the only error. SslPolicyErrors is a flags enum compared with ==, so a
                    // chain error combined with a name mismatch is still rejected.
                    httpWebRequest.ServerCertificateValidationCallback =
                        (sender, certificate, chain, errors) =>
                                                               errors == SslPolicyErrors.None ||
                                                               errors == SslPolicyErrors.RemoteCertificateChainErrors;
                }

                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method      = "POST";

                GetOutlookConfigRequest configRequest = new GetOutlookConfigRequest()
                {
                    Type = "outlooksyncconfig",
                    Name = selectedConfigName
                };

                Logger.Log(LogLevel.Info, $"Fetching sync config with Name '{selectedConfigName}' from VertecOfficeConnector.");

                // Disposing the writer flushes and closes the request stream, and the whole JSON
                // body is sent before GetResponse is called.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    var serializedRequest = JsonConvert.SerializeObject(configRequest);

                    streamWriter.Write(serializedRequest);
                }

                // GetResponse throws a WebException for non-success HTTP status codes, so those
                // cases go to the catch block instead of the checks below.
                var httpResponse = (HttpWebResponse) httpWebRequest.GetResponse();

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var serializedResponse = streamReader.ReadToEnd();

                    GetOutlookConfigResponse response = JsonConvert.DeserializeObject<GetOutlookConfigResponse>(serializedResponse);

                    // The checks run in order: success, then licence, then login, then the generic
                    // message. If a response flags several problems, the user sees only the first
                    // one that applies.
                    if (response.Successful == true)
                    {
                        // Configuration holds JSON text, so it is deserialized a second time into
                        // the list of config objects.
                        List<ConfigObjectHumanReadable> configObjects = JsonConvert.DeserializeObject<List<ConfigObjectHumanReadable>>(response.Configuration);
                        _configForm.SetConfig(configObjects);
                        // btConfig has DialogResult.None, so OK is set only here after a
                        // successful fetch. btClose closes the dialog with Cancel through its own
                        // DialogResult.
                        this.DialogResult = DialogResult.OK;
                        this.Close();

                        return;
                    }

                    if (response.LicenseIsValid == false)
                    {
                        MessageBox.Show("Ihre VertecOfficeConnector-Lizenz konnte nicht erfolgreich geprüft werden.");

                        return;
                    }

                    if (response.LoginSuccessful == false)
                    {
                        MessageBox.Show("Bitte prüfen Sie den eingegebenen Benutzernamen/Passwort.");

                        return;
                    }

                    // Unbekannter Fehler beim Vertec-Abfragen auf Server.
                    MessageBox.Show("Unbekannter Fehler: " + response.ErrorMessage + ".");
                }
            }
            catch (Exception ex)
            {
                // Failures in URL parsing, the network or JSON, and a null response, are only
                // logged. The user gets no message and the dialog stays open.
                Logger.Log(LogLevel.Error, $"Unbekannter Fehler beim Holen einer SyncConfig vom VertecOfficeConnector-Server: {ex}.");

                return;
            }

        }

        private void RetrieveExistingConfigs()
        {
            try
            {
                Uri loginUrl      = new Uri(this._configForm.OfficeConnectorUrl);
                Uri requestUrl    = new Uri(loginUrl, "outlookconfig/getconfigs");
                var httpWebRequest = (HttpWebRequest) WebRequest.Create(requestUrl);

                if (this._configForm.AcceptSelfSignedCerts == true)
                {
                    httpWebRequest.ServerCertificateValidationCallback =
                        (sender, certificate, chain, errors) =>
                                                               errors == SslPolicyErrors.None ||
                                                               errors == SslPolicyErrors.RemoteCertificateChainErrors;
                }

                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method      = "POST";

                GetOutlookConfigsRequest configsRequest = new GetOutlookConfigsRequest()
                {
                    Type = "outlooksyncconfig"
                };

                Logger.Log(LogLevel.Info, "Fetching sync configs from VertecOfficeConnector.");

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    var serializedRequest = JsonConvert.SerializeObject(configsRequest);

                    streamWriter.Write(serializedRequest);
                }

                var httpResponse = (HttpWebResponse) httpWebRequest.GetResponse();

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var serializedResponse = streamReader.ReadToEnd();

                    GetOutlookConfigsResponse response = JsonConvert.DeserializeObject<GetOutlookConfigsResponse>(serializedResponse);

                    if (response.Successful == true)
                    {
                        // Null names are skipped, and duplicate names are added as they arrive. A
                        // null Names list makes Where throw, which ends in the catch block.
                        foreach (string configName in response.Names.Where(x => x != null))
                            this.cbConfigNames.Items.Add(configName);

                        // No message is shown on success, so an empty result leaves the user with
                        // an empty drop-down.
                        return;
                    }

                    if (response.LicenseIsValid == false)
                    {
                        MessageBox.Show("Ihre VertecOfficeConnector-Lizenz konnte nicht erfolgreich geprüft werden.");

                        return;
                    }

                    if (response.LoginSuccessful == false)
                    {
                        MessageBox.Show("Bitte prüfen Sie den eingegebenen Benutzernamen/Passwort.");

                        return;
                    }

                    // Unbekannter Fehler beim Vertec-Abfragen auf Server.
                    MessageBox.Show("Unbekannter Fehler: " + response.ErrorMessage + ".");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, $"Unbekannter Fehler beim Holen der SyncConfigs vom VertecOfficeConnector-Server: {ex}.");

                return;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a bottom-docked button bar and a main panel that fills the form. btConfig is the
        /// only control given a Click handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelMain     = new Panel();
            this.lblName       = new Label();
            this.panelButtons  = new Panel();
            this.btClose       = new Button();
            this.cbLogging     = new CheckBox();
            this.btConfig      = new Button();
            this.btCancel      = new Button();
            this.cbConfigNames = new ComboBox();
            this.panelMain.SuspendLayout();
            this.panelButtons.SuspendLayout();
            this.SuspendLayout();
            //
            // panelMain
            //
            this.panelMain.Controls.Add(this.cbConfigNames);
            this.panelMain.Controls.Add(this.lblName);
            this.panelMain.Dock     = DockStyle.Fill;
            this.panelMain.Location = new Point(0, 0);
            this.panelMain.Name     = "panelMain";
            this.panelMain.Size     = new Size(418, 105);
            this.panelMain.TabIndex = 0;
            //
            // lblName
            //
            this.lblName.AutoSize = true;
            this.lblName.Font     = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
            this.lblName.Location = new Point(14, 16);
            this.lblName.Name     = "lblName";
            this.lblName.Size     = new Size(81, 14);
            this.lblName.TabIndex = 0;
            this.lblName.Text     = "Konfiguration:";
            //
            // panelButtons
            //
            this.panelButtons.BackColor   = Color.FromArgb(101, 95, 170);
            this.panelButtons.BorderStyle = BorderStyle.FixedSingle;
            this.panelButtons.Controls.Add(this.btClose);
            this.panelButtons.Controls.Add(this.cbLogging);
            this.panelButtons.Controls.Add(this.btConfig);
            this.panelButtons.Controls.Add(this.btCancel);
            this.panelButtons.Dock     = DockStyle.Bottom;
            this.panelButtons.Location = new Point(0, 56);
            this.panelButtons.Name     = "panelButtons";
            this.panelButtons.Size     = new Size(418, 49);
            this.panelButtons.TabIndex = 7;
            //
            // btClose
            //
            this.btClose.BackColor               = Color.FromArgb(61, 78, 93);
            this.btClose.DialogResult            = DialogResult.Cancel;
            this.btClose.Font                    = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
            this.btClose.ForeColor               = Color.White;
            this.btClose.Location                = new Point(310, 9);
            this.btClose.Name                    = "btClose";
            this.btClose.Size                    = new Size(95, 31);
            this.btClose.TabIndex                = 5;
            this.btClose.Text                    = "Abbrechen";
            this.btClose.UseVisualStyleBackColor = false;
            //
            // cbLogging
            //
            this.cbLogging.AutoSize                = true;
            this.cbLogging.ForeColor               = Color.White;
            this.cbLogging.Location                = new Point(596, 19);
            this.cbLogging.Name                    = "cbLogging";
            this.cbLogging.Size                    = new Size(168, 17);
            this.cbLogging.TabIndex                = 4;
            this.cbLogging.Text                    = "Erweitertes Logging aktivieren";
            this.cbLogging.UseVisualStyleBackColor = true;
            //
            // btConfig
            //
            this.btConfig.BackColor               = Color.FromArgb(61, 78, 93);
            this.btConfig.DialogResult            = DialogResult.None;
            this.btConfig.Font                    = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
            this.btConfig.ForeColor               = Color.White;
            this.btConfig.Location                = new Point(9, 9);
            this.btConfig.Name                    = "btConfig";
            this.btConfig.Size                    = new Size(138, 31);
            this.btConfig.TabIndex                = 3;
            this.btConfig.Text                    = "Konfiguration holen";
            this.btConfig.UseVisualStyleBackColor = false;
            this.btConfig.Click                  += new EventHandler(this.btConfig_Click);
            //
            // btCancel
            //
            this.btCancel.BackColor               = Color.FromArgb(61, 78, 93);
            this.btCancel.Font                    = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
            this.btCancel.ForeColor               = Color.White;
            this.btCancel.Location                = new Point(770, 9);
            this.btCancel.Name                    = "btCancel";
            this.btCancel.Size                    = new Size(92, 31);
            this.btCancel.TabIndex                = 0;
            this.btCancel.Text                    = "Abbrechen";
            this.btCancel.UseVisualStyleBackColor = false;
            //
            // cbConfigNames
            //
            this.cbConfigNames.DropDownStyle     = ComboBoxStyle.DropDownList;
            this.cbConfigNames.FormattingEnabled = true;
            this.cbConfigNames.Location          = new Point(101, 13);
            this.cbConfigNames.Name              = "cbConfigNames";
            this.cbConfigNames.Size              = new Size(305, 21);
            this.cbConfigNames.TabIndex          = 2;
            //
            // LoadConfigFromServer
            //
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize    = new Size(418, 105);
            this.Controls.Add(this.panelButtons);
            this.Controls.Add(this.panelMain);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.Name            = "LoadConfigFromServer";
            this.StartPosition   = FormStartPosition.CenterScreen;
            this.Text            = "Konfiguration vom Server holen";
            this.panelMain.ResumeLayout(false);
            this.panelMain.PerformLayout();
            this.panelButtons.ResumeLayout(false);
            this.panelButtons.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
