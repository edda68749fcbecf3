using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using mineTia;
using OutlookStandIn;
using talriVel.ImapDropBox.WebUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookAddIn.Tests
{
    public class AddInTests
    {
        /// <summary>Outlook loads the add-in; the user answers its login dialog with these values.</summary>
        internal static (Host host, ThisAddIn addIn) Start(string url, bool login = true)
        {
            var host = new Host();
            using (new User(form => Answer(form, login,
                ("tbUsername", "alice"), ("tbPassword", "geheim"), ("tbOfficeConnectorUrl", url), ("nudSyncIntervallInMins", "15"))))
                host.Start(typeof(ThisAddIn).Assembly);
            var addIn = (ThisAddIn)host.AddIn;
            for (var i = 0; i < 50 && login && !addIn.AddInEnabled; i++) Thread.Sleep(100);
            return (host, addIn);
        }

        internal static void Answer(Form form, bool ok, params (string control, string text)[] values)
        {
            foreach (var (control, text) in values) form.Controls.Find(control, true)[0].Text = text;
            ((CheckBox)form.Controls.Find("cbAcceptSelfSignedCerts", true)[0]).Checked = true;
            ((Button)form.Controls.Find(ok ? "btOk" : "btCancel", true)[0]).PerformClick();
        }

        internal static void ClearRegistry() => Registry.CurrentUser.DeleteSubKeyTree(Constants.RegistryFolderName, false);

        [Fact]
        public void LoginDialogValuesReachTheAddInAndAreKept()
        {
            ClearRegistry();
            var (host, addIn) = Start("http://127.0.0.1:1/");
            Assert.Equal(("alice", "geheim", "http://127.0.0.1:1/", 15, false, true),
                (addIn.Username, addIn.Password, addIn.MailConnectorUrl, addIn.SyncIntervallInMins, addIn.SyncActive, addIn.AcceptSelfSignedCerts));
            Assert.True(addIn.AddInEnabled && addIn.SyncEnabled);

            using (var form = new LoginForm(host.Application.Session))
                Assert.Equal(("alice", "geheim", "http://127.0.0.1:1/", 15, false, true),
                    (form.GetUsername(), form.GetPassword(), form.GetOfficeConnectorUrl(), form.GetSyncIntervallInMins(), form.GetSyncActive(), form.GetAcceptSelfSignedCerts()));
            Assert.IsType<byte[]>(Registry.CurrentUser.OpenSubKey(Constants.RegistryFolderName).GetValue(Constants.RegistryKeyPassword));

            // Cancel turns the add-in off.
            (_, addIn) = Start("http://127.0.0.1:1/", login: false);
            Assert.False(addIn.AddInEnabled || addIn.SyncEnabled);
        }

        [Fact]
        public void SyncRunStopsOnTheFirstFailingJobAndRecordsItsState()
        {
            ClearRegistry();
            var (host, addIn) = Start("http://127.0.0.1:1/");
            var contacts = host.Application.Session.AddFolder("Kontakte");
            var tasks = host.Application.Session.AddFolder("Aufgaben");
            var jobs = new List<ConfigObjectHumanReadable>
            {
                Job(SyncObjectType.VertecAddress_OutlookContact, "gelöscht", contacts.StoreID),
                Job(SyncObjectType.VertecAddress_OutlookContact, contacts.EntryID, contacts.StoreID),
                Job(SyncObjectType.VertecActivity_OutlookTasks, tasks.EntryID, tasks.StoreID),
            };
            ConfigPersister.SaveConfig(jobs);

            using (var user = new User(form => { }))
            {
                host.Click("btnSync");
                Assert.NotNull(user.WaitFor("Es trat der folgende Fehler"));
                Assert.Contains(user.Messages, m => m.Contains("Outlook-Ordner 'gelöscht' nicht existiert"));
            }
            for (var i = 0; i < 50 && !host.Button("btnSync").Enabled; i++) Thread.Sleep(100);

            var states = ConfigPersister.LoadConfig();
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
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "OutlookAddIn.Tests", Guid.NewGuid().ToString("N")));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var service = new Program(Program.BuildContainer());
            service.Start(url);
            try
            {
                var (host, _) = Start(url);
                var user = new User(form =>
                {
                    if (!(form is ConfigForm)) form.Close();
                    else foreach (var button in new[] { "btLoadFromServer", "btCancel" }) ((Button)form.Controls.Find(button, true)[0]).PerformClick();
                });
                using (user)
                    host.Click("btnConfig");
                Assert.Contains(user.Messages, m => m.Contains("Ihre VertecOfficeConnector-Lizenz konnte nicht erfolgreich geprüft werden."));
                Assert.Empty(ConfigPersister.LoadConfig());
            }
            finally
            {
                service.Stop();
            }
        }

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
