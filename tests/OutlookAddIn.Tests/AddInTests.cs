/*
 * Loads the Outlook add-in into a Host and plays the user through User callbacks that fill in and
 * click its Windows Forms dialogs. All of this runs against one mail-connector service, started
 * lazily for the whole run. That service is built from Program.BuildContainer, configured to ask a
 * Vertec server started by VertecStandIn, and served on a free loopback port. Add-in settings live
 * under a registry key of the current user and jobs go through ConfigPersister, so each test first
 * clears that key. The assembly attribute turns off parallel runs, because every test shares the
 * key, the service and the dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Autofac;
using Microsoft.Win32;
using mineTia;
using OutlookStandIn;
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.WebUI;
using VertecStandIn = VertecServer.VertecStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookAddIn.Tests
{
    public class AddInTests
    {
        /// <summary>The mail-connector service, asking the Vertec stand-in, for the whole run.</summary>
        private static readonly Lazy<string> Service = new Lazy<string>(() =>
        {
            // Runs once, on the first read of Service.Value. It sets XDG_DATA_HOME to a fresh
            // temporary folder before the container is built.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "OutlookAddIn.Tests", Guid.NewGuid().ToString("N")));
            var vertec = VertecStandIn.Start();
            var container = Program.BuildContainer();
            // Stores configuration Id 1, pointing the service at the Vertec XML and login URLs
            // before Program starts.
            container.Resolve<IDataStore>().StoreConfiguration(new ConfigData
            {
                Id = 1, UrlXmlServer = vertec.XmlUrl, UrlXmlAuthServer = vertec.LoginUrl, VertecIsUnicode = true, VertecVersion = "6.6"
            });
            // Binding port 0 lets the system choose a free port, which is released again and
            // handed to the service as its URL.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            new Program(container).Start(url);
            return url;
        });

        /// <summary>Outlook loads the add-in; the user answers its login dialog with a login that the service confirms.</summary>
        internal static (Host host, ThisAddIn addIn) Start(bool login = true)
        {
            var host = new Host();
            // The User answers dialogs only while host.Start runs, so it catches the login dialog
            // the add-in shows on load; with login false it presses cancel instead of OK.
            using (new User(form => Answer(form, login,
                ("tbUsername", "admin"), ("tbPassword", "secret"), ("tbOfficeConnectorUrl", Service.Value), ("nudSyncIntervallInMins", "15"))))
                host.Start(typeof(ThisAddIn).Assembly);
            var addIn = (ThisAddIn)host.AddIn;
            // When logging in, waits up to about five seconds (50 × 100 ms) for AddInEnabled; the
            // pair is returned even if the add-in never turns on.
            for (var i = 0; i < 50 && login && !addIn.AddInEnabled; i++) Thread.Sleep(100);
            return (host, addIn);
        }

        /// <summary>
        /// Fills each named control, searched through the whole control tree of the form. It always
        /// ticks cbAcceptSelfSignedCerts and then presses OK or Cancel.
        /// </summary>
        internal static void Answer(Form form, bool ok, params (string control, string text)[] values)
        {
            foreach (var (control, text) in values) form.Controls.Find(control, true)[0].Text = text;
            ((CheckBox)form.Controls.Find("cbAcceptSelfSignedCerts", true)[0]).Checked = true;
            Click(form, ok ? "btOk" : "btCancel");
        }

        /// <summary>
        /// Passing false means no exception is thrown when the key is already missing.
        /// </summary>
        internal static void ClearRegistry() => Registry.CurrentUser.DeleteSubKeyTree(Constants.RegistryFolderName, false);

        internal static void Click(Form form, string button) => ((Button)form.Controls.Find(button, true)[0]).PerformClick();

        [Fact]
        public void TheServerChecksTheLoginAndTheConfirmedValuesReachTheAddInAndAreKept()
        {
            ClearRegistry();
            var host = new Host();
            var keptOpen = new List<bool>();
            using (var user = new User(form =>
            {
                // One dialog is answered three times: first an unreachable port 1, then a wrong
                // password, then the right one. After each OK the test records whether the dialog
                // stayed open (DialogResult None); it expects open, open, closed.
                foreach (var (url, password) in new[] { ("http://127.0.0.1:1/", "secret"), (Service.Value, "falsch"), (Service.Value, "secret") })
                {
                    Answer(form, true, ("tbUsername", "admin"), ("tbPassword", password), ("tbOfficeConnectorUrl", url), ("nudSyncIntervallInMins", "15"));
                    keptOpen.Add(form.DialogResult == DialogResult.None);
                }
            }))
            {
                host.Start(typeof(ThisAddIn).Assembly);
                Assert.Equal(new[] { true, true, false }, keptOpen);
                // Each refused try shows one message: the first for the unreachable server, the
                // second for the user name or password.
                Assert.Equal(2, user.Messages.Length);
                Assert.Contains("konnte nicht erreicht werden", user.Messages[0]);
                Assert.Contains("Bitte prüfen Sie den eingegebenen Benutzernamen/Passwort.", user.Messages[1]);
            }
            var addIn = (ThisAddIn)host.AddIn;
            for (var i = 0; i < 50 && !addIn.AddInEnabled; i++) Thread.Sleep(100);
            // The confirmed values reach the add-in. Sync stays inactive because no value sets it,
            // and self-signed certificates are accepted because Answer ticks that box.
            Assert.Equal(("admin", "secret", Service.Value, 15, false, true),
                (addIn.Username, addIn.Password, addIn.MailConnectorUrl, addIn.SyncIntervallInMins, addIn.SyncActive, addIn.AcceptSelfSignedCerts));
            Assert.True(addIn.AddInEnabled && addIn.SyncEnabled);

            // A new LoginForm over the same session reads the stored values back, and the password
            // is kept in the registry as a byte array, not a string.
            using (var form = new LoginForm(host.Application.Session))
                Assert.Equal(("admin", "secret", Service.Value, 15, false, true),
                    (form.GetUsername(), form.GetPassword(), form.GetOfficeConnectorUrl(), form.GetSyncIntervallInMins(), form.GetSyncActive(), form.GetAcceptSelfSignedCerts()));
            Assert.IsType<byte[]>(Registry.CurrentUser.OpenSubKey(Constants.RegistryFolderName).GetValue(Constants.RegistryKeyPassword));

            // Cancel turns the add-in off.
            (_, addIn) = Start(login: false);
            Assert.False(addIn.AddInEnabled || addIn.SyncEnabled);
        }

        [Fact]
        public void SyncRunStopsOnTheFirstFailingJobAndRecordsItsState()
        {
            ClearRegistry();
            var (host, addIn) = Start();
            // With port 1 as the service URL, requests to the server cannot connect.
            addIn.MailConnectorUrl = "http://127.0.0.1:1/";
            var contacts = host.Application.Session.AddFolder("Kontakte");
            var tasks = host.Application.Session.AddFolder("Aufgaben");
            // The first job names an Outlook folder id that does not exist; the other two name
            // folders just added to the session.
            var jobs = new List<ConfigObjectHumanReadable>
            {
                Job(SyncObjectType.VertecAddress_OutlookContact, "gelöscht", contacts.StoreID),
                Job(SyncObjectType.VertecAddress_OutlookContact, contacts.EntryID, contacts.StoreID),
                Job(SyncObjectType.VertecActivity_OutlookTasks, tasks.EntryID, tasks.StoreID),
            };
            ConfigPersister.SaveConfig(jobs);

            using (var user = new User(form => { }))
            {
                // The callback answers nothing; the test waits for the error box shown by the run
                // and checks that a message names the missing folder.
                host.Click("btnSync");
                Assert.NotNull(user.WaitFor("Es trat der folgende Fehler"));
                Assert.Contains(user.Messages, m => m.Contains("Outlook-Ordner 'gelöscht' nicht existiert"));
            }
            // Waits up to about five seconds for btnSync to be enabled again before reading the
            // saved job states.
            for (var i = 0; i < 50 && !host.Button("btnSync").Enabled; i++) Thread.Sleep(100);

            var states = ConfigPersister.LoadConfig();
            // Expected states: the missing folder marks the first job Error; the second is Error
            // and Waiting with a WebException in its message; the third ends Successful with no
            // message.
            Assert.Equal(ErrorState.Error, states[0].ErrorState);
            Assert.Equal((ErrorState.Error, SyncState.Waiting), (states[1].ErrorState, states[1].SyncState));
            Assert.Contains("WebException", states[1].LogMessage);
            Assert.Equal((ErrorState.Successful, null), (states[2].ErrorState, states[2].LogMessage));
            Assert.Contains("Unbekannter Fehler", addIn.GetSessionProtocol());
        }

        [Fact]
        public void LoadingAJobSetFromTheServerReportsTheLicenceRefusal()
        {
            ClearRegistry();
            var (host, _) = Start();
            // The callback closes every dialog other than ConfigForm. In ConfigForm it presses
            // load-from-server and then cancel, so whatever was loaded is not saved.
            var user = new User(form =>
            {
                if (!(form is ConfigForm)) form.Close();
                else foreach (var button in new[] { "btLoadFromServer", "btCancel" }) Click(form, button);
            });
            using (user)
                host.Click("btnConfig");
            // The licence check message reaches the user, and the stored job list stays empty.
            Assert.Contains(user.Messages, m => m.Contains("Ihre VertecOfficeConnector-Lizenz konnte nicht erfolgreich geprüft werden."));
            Assert.Empty(ConfigPersister.LoadConfig());
        }

        [Fact]
        public void JobsAddedInTheConfigurationDialogAreKeptShownAgainAndSynchronized()
        {
            ClearRegistry();
            var (host, addIn) = Start();
            host.Application.Session.AddFolder("Kontakte");
            host.Application.Session.AddFolder("Kalender");
            using (new User(form =>
            {
                var jobs = (DataGridView)form.Controls.Find("dgvJobs", true)[0];
                var folder = (ComboBox)form.Controls.Find("cbOutlookFolder", true)[0];
                // Each pass adds a row with btAddJob, fills the cells of the new last row and
                // selects the Outlook folder by exact text. Only the first row also gets the
                // example expression, and OK saves both jobs.
                foreach (var (description, kind, vertecFolder, outlookFolder) in new[] { ("Adressen", ConfigTypes.ObjectTypesHumanReadable[0], 100L, "Kontakte"), ("Termine", ConfigTypes.ObjectTypesHumanReadable[1], 102L, "Kalender") })
                {
                    Click(form, "btAddJob");
                    var row = jobs.Rows[jobs.Rows.Count - 1];
                    row.Cells["Description"].Value = description;
                    row.Cells["SyncObjectTypeHumanReadable"].Value = kind;
                    row.Cells["VertecFolderId"].Value = vertecFolder;
                    folder.SelectedIndex = folder.FindStringExact(outlookFolder);
                    if (row.Index == 0) Click(form, "btAddExampleExpression");
                }
                Click(form, "btOk");
            }))
                host.Click("btnConfig");

            // Reopened: the jobs, and the expressions of the selected job.
            var shown = new List<string>();
            // The reopened dialog records the first five cells of each job row. It then records
            // the first three cells of the expression rows, once for the selected first job and
            // once after the second job is made current.
            using (new User(form =>
            {
                var jobs = (DataGridView)form.Controls.Find("dgvJobs", true)[0];
                var expressions = (DataGridView)form.Controls.Find("dgvExpressions", true)[0];
                string Cells(IEnumerable<DataGridViewRow> rows, int count) => string.Join("|", rows.SelectMany(r => r.Cells.Cast<DataGridViewCell>().Take(count)).Select(c => c.FormattedValue));
                foreach (DataGridViewRow row in jobs.Rows)
                    shown.Add(Cells(new[] { row }, 5));
                shown.Add(Cells(expressions.Rows.Cast<DataGridViewRow>(), 3));
                jobs.CurrentCell = jobs.Rows[1].Cells[0];
                shown.Add(Cells(expressions.Rows.Cast<DataGridViewRow>(), 3));
                Click(form, "btCancel");
            }))
                host.Click("btnConfig");
            // The first job's expression line ends with an empty third cell; the second job has no
            // expression rows, so its entry joins to the empty string.
            Assert.Equal(new[] { "Adressen|Adresseinträge zu Outlook-Kontakte|Vertec nach Outlook|100|Kontakte", "Termine|Aktivitäten zu Outlook-Kalender|Vertec nach Outlook|102|Kalender", "zusatzfeldBlob('Bild')|Kontaktbild|", "" }, shown);

            // Sync runs both jobs; the protocol is polled for up to about ten seconds until the
            // block ends, and both Vertec fetches are reported as unsuccessful.
            host.Click("btnSync");
            for (var i = 0; i < 100 && !addIn.GetSessionProtocol().Contains("Synchronisationsblock beendet"); i++) Thread.Sleep(100);
            var protocol = addIn.GetSessionProtocol();
            Assert.Contains("Das Abholen der Vertec-Kontakte lieferte eine nicht erfolgreiche Antwort.", protocol);
            Assert.Contains("Das Abholen der Vertec-Aktivitäten lieferte eine nicht erfolgreiche Antwort", protocol);
        }

        /// <summary>
        /// Builds a sync job from a fresh entry, using the folder id also as its folder name;
        /// VertecFolderId defaults to 1.
        /// </summary>
        internal static ConfigObjectHumanReadable Job(SyncObjectType type, string folderId, string storeId, long vertecFolderId = 1)
        {
            var job = ConfigObjectHumanReadable.CreateNewEntry();
            job.SyncObjectType = type;
            job.OutlookFolderName = folderId;
            job.OutlookFolderId = folderId;
            job.OutlookFolderStoreId = storeId;
            job.VertecFolderId = vertecFolderId;
            return job;
        }
    }
}
