/*
 * Fills the dialog from the registry, exposes the entered values through the Get methods, and on
 * Anmelden posts the user name and password as JSON to the server's logintest path. Only a reply
 * with LoginSuccessful true writes all six values back and lets the OK result close the form. Any
 * other reply, or any exception, shows a message and keeps the dialog open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using talriVel.MailConnector.SharedDTOs;

namespace mineTia
{
    /// <summary>
    /// Asks for the login to the mail-connector server and the sync settings at start-up. Shows the values kept in the
    /// registry and keeps the confirmed ones there; the password is stored encrypted. Only a login that the server
    /// confirms closes the dialog.
    /// </summary>
    public class LoginForm : Form
    {
        private TextBox tbUsername;
        private TextBox tbPassword;
        private TextBox tbOfficeConnectorUrl;
        private NumericUpDown nudSyncIntervallInMins;
        private CheckBox cbSyncActive;
        private CheckBox cbAcceptSelfSignedCerts;
        private Button btOk;
        private Button btCancel;

        public LoginForm(NameSpace session)
        {
            InitializeComponent();

            tbUsername.Text = ConfigPersister.RestoreValue(Constants.RegistryKeyUserName, false) ?? "";
            tbPassword.Text = ConfigPersister.RestoreValue(Constants.RegistryKeyPassword, true) ?? "";
            tbOfficeConnectorUrl.Text = ConfigPersister.RestoreValue(Constants.RegistryKeyMailConnectorServerUrl, false) ?? "";
            // A missing or non-numeric value keeps the default of 60; a stored number is clamped
            // to 1..1440, since assigning a value outside Minimum and Maximum throws: 0 becomes 1,
            // 5000 becomes 1440.
            if (int.TryParse(ConfigPersister.RestoreValue(Constants.RegistryKeySyncIntervallInMins, false), out int minutes))
            {
                nudSyncIntervallInMins.Value = Math.Max(nudSyncIntervallInMins.Minimum, Math.Min(nudSyncIntervallInMins.Maximum, minutes));
            }
            // btOk_Click writes bool.ToString(), so only the exact text "True" checks these boxes.
            cbSyncActive.Checked = ConfigPersister.RestoreValue(Constants.RegistryKeySyncActive, false) == bool.TrueString;
            cbAcceptSelfSignedCerts.Checked = ConfigPersister.RestoreValue(Constants.RegistryKeyAcceptSelfSignedCerts, false) == bool.TrueString;
        }

        public string GetUsername() => tbUsername.Text;

        public string GetPassword() => tbPassword.Text;

        public string GetOfficeConnectorUrl() => tbOfficeConnectorUrl.Text;

        public int GetSyncIntervallInMins() => (int)nudSyncIntervallInMins.Value;

        public bool GetSyncActive() => cbSyncActive.Checked;

        public bool GetAcceptSelfSignedCerts() => cbAcceptSelfSignedCerts.Checked;

        private void btOk_Click(object sender, EventArgs e)
        {
            if (!this.TestLogin())
            {
                // btOk carries DialogResult.OK, which would close the form after this handler;
                // None keeps it open for another try.
                this.DialogResult = DialogResult.None;

                return;
            }

            // Reached only after the server confirmed the login, so this dialog stores no rejected
            // combination.
            ConfigPersister.PersistValue(GetUsername(), Constants.RegistryKeyUserName, false);
            ConfigPersister.PersistValue(GetPassword(), Constants.RegistryKeyPassword, true);
            ConfigPersister.PersistValue(GetOfficeConnectorUrl(), Constants.RegistryKeyMailConnectorServerUrl, false);
            ConfigPersister.PersistValue(GetSyncIntervallInMins().ToString(), Constants.RegistryKeySyncIntervallInMins, false);
            ConfigPersister.PersistValue(GetSyncActive().ToString(), Constants.RegistryKeySyncActive, false);
            ConfigPersister.PersistValue(GetAcceptSelfSignedCerts().ToString(), Constants.RegistryKeyAcceptSelfSignedCerts, false);
        }

        private bool TestLogin()
        {
            try
            {
                Uri loginUrl      = new Uri(GetOfficeConnectorUrl());
                // A relative Uri replaces the last path segment unless the base ends in a slash: a
                // base path /api resolves to /logintest, a base path /api/ to /api/logintest.
                Uri requestUrl    = new Uri(loginUrl, "logintest");
                var httpWebRequest = (HttpWebRequest) WebRequest.Create(requestUrl);

                if (GetAcceptSelfSignedCerts() == true)
                {
                    // Accepts a certificate with no error or with only chain errors, as a
                    // self-signed one has; a name mismatch, or a chain error combined with another
                    // one, is still refused.
                    httpWebRequest.ServerCertificateValidationCallback =
                        (sender, certificate, chain, errors) =>
                                                               errors == SslPolicyErrors.None ||
                                                               errors == SslPolicyErrors.RemoteCertificateChainErrors;
                }

                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method      = "POST";

                LoginDtoRequest loginRequest = new LoginDtoRequest()
                {
                    Username = GetUsername(),
                    Password = GetPassword()
                };

                Logger.Log(LogLevel.Info, $"Testing the login of '{loginRequest.Username}' at the VertecOfficeConnector.");

                // Disposing the writer flushes the JSON and closes the request stream, which has
                // to happen before GetResponse.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(JsonConvert.SerializeObject(loginRequest));
                }

                // An HTTP error status throws WebException here, so it is reported as an
                // unreachable server, not as a wrong password.
                var httpResponse = (HttpWebResponse) httpWebRequest.GetResponse();

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    LoginDtoResponse response = JsonConvert.DeserializeObject<LoginDtoResponse>(streamReader.ReadToEnd());

                    // An empty reply body deserializes to null and throws here, which also ends in
                    // the catch.
                    if (response.LoginSuccessful == true)
                    {
                        return true;
                    }
                }

                MessageBox.Show("Bitte prüfen Sie den eingegebenen Benutzernamen/Passwort.");
            }
            catch (System.Exception ex)
            {
                Logger.Log(LogLevel.Error, $"Login test at the VertecOfficeConnector failed: {ex}.");
                MessageBox.Show("Der VertecOfficeConnector-Server konnte nicht erreicht werden: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The two-column TableLayoutPanel fills row by row, so each label lands beside the control
        /// added after it, and the two checkboxes span both columns.
        /// </summary>
        private void InitializeComponent()
        {
            this.tbUsername = new TextBox { Name = "tbUsername" };
            this.tbPassword = new TextBox { Name = "tbPassword", UseSystemPasswordChar = true };
            this.tbOfficeConnectorUrl = new TextBox { Name = "tbOfficeConnectorUrl" };
            this.nudSyncIntervallInMins = new NumericUpDown { Name = "nudSyncIntervallInMins", Minimum = 1, Maximum = 1440, Value = 60 };
            this.cbSyncActive = new CheckBox { Name = "cbSyncActive", Text = "Automatisch synchronisieren", AutoSize = true };
            this.cbAcceptSelfSignedCerts = new CheckBox { Name = "cbAcceptSelfSignedCerts", Text = "Selbstsignierte Zertifikate akzeptieren", AutoSize = true };
            this.btOk = new Button { Name = "btOk", Text = "Anmelden", DialogResult = DialogResult.OK };
            this.btCancel = new Button { Name = "btCancel", Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            this.btOk.Click += new EventHandler(this.btOk_Click);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(9) };
            layout.Controls.Add(new Label { Text = "Benutzername:", AutoSize = true });
            layout.Controls.Add(this.tbUsername);
            layout.Controls.Add(new Label { Text = "Passwort:", AutoSize = true });
            layout.Controls.Add(this.tbPassword);
            layout.Controls.Add(new Label { Text = "Server-URL:", AutoSize = true });
            layout.Controls.Add(this.tbOfficeConnectorUrl);
            layout.Controls.Add(new Label { Text = "Intervall (Minuten):", AutoSize = true });
            layout.Controls.Add(this.nudSyncIntervallInMins);
            layout.Controls.Add(this.cbSyncActive);
            layout.SetColumnSpan(this.cbSyncActive, 2);
            layout.Controls.Add(this.cbAcceptSelfSignedCerts);
            layout.SetColumnSpan(this.cbAcceptSelfSignedCerts, 2);
            layout.Controls.Add(this.btOk);
            layout.Controls.Add(this.btCancel);
            foreach (var textBox in new Control[] { tbUsername, tbPassword, tbOfficeConnectorUrl })
                textBox.Width = 260;

            this.AcceptButton = this.btOk;
            this.CancelButton = this.btCancel;
            this.ClientSize = new Size(420, 250);
            this.Controls.Add(layout);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "LoginForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "talriVel VertecOfficeConnector - Anmeldung";
        }
    }
}
