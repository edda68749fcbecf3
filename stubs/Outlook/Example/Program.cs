// The short example of the Outlook add-in (stand-in for Outlook starting it, not a product program): Outlook loads the
// add-in and the user logs in through its dialog (a refused login is printed and cancelled). In "Konfiguration" the user
// adds two jobs (Vertec contacts of folder 100 into the folder Kontakte, with an additional expression; activities of
// folder 102 into Kalender), saves them with OK and opens the dialog again, which shows them; then clicks
// "Synchronisieren" and opens the sync protocol. Run under Xvfb; arguments: the mail-connector service's URL, login,
// password.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using mineTia;

namespace OutlookStandIn
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:9001/";
            var host = new Host();
            host.Application.Session.AddFolder("Kontakte");
            host.Application.Session.AddFolder("Kalender");
            // The profile starts without jobs.
            Registry.CurrentUser.CreateSubKey(Constants.RegistryFolderName).DeleteValue(Constants.RegistryKeySyncConfig, false);

            var refused = false;
            using (var user = new User(form =>
            {
                Console.WriteLine("Dialog: " + form.Text);
                form.Controls.Find("tbUsername", true)[0].Text = args.ElementAtOrDefault(1) ?? "";
                form.Controls.Find("tbPassword", true)[0].Text = args.ElementAtOrDefault(2) ?? "";
                form.Controls.Find("tbOfficeConnectorUrl", true)[0].Text = url;
                Click(form, "btOk");
                if (refused = form.DialogResult == DialogResult.None)
                    Click(form, "btCancel");
            }))
            {
                host.Start(typeof(ThisAddIn).Assembly);
                foreach (var message in user.Messages)
                    Console.WriteLine("Message box: " + message);
            }
            if (refused)
            {
                Console.WriteLine("Login refused: the add-in stays off.");
                return;
            }
            Thread.Sleep(1000);

            Console.WriteLine("Click: Konfiguration");
            using (new User(EditJobs))
                host.Click("btnConfig");
            Console.WriteLine("Click: Konfiguration");
            using (new User(form =>
            {
                foreach (DataGridViewRow row in ((DataGridView)form.Controls.Find("dgvJobs", true)[0]).Rows)
                    Console.WriteLine("Job: " + string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Take(5).Select(c => c.FormattedValue)));
                Click(form, "btCancel");
            }))
                host.Click("btnConfig");

            using (var user = new User(form => { }))
            {
                Console.WriteLine("Click: Synchronisieren");
                host.Click("btnSync");
                string protocol;
                do
                {
                    Thread.Sleep(500);
                    host.Click("btnProtocol");
                    protocol = user.Messages.Last();
                } while (!protocol.Contains("Synchronisationsblock beendet"));
                foreach (var message in user.Messages.Where(m => !m.StartsWith("Sync-Protokoll")))
                    Console.WriteLine("Message box: " + message);
                Console.WriteLine(protocol);
            }
            host.Stop();
        }

        private static void Click(Form form, string button) => ((Button)form.Controls.Find(button, true)[0]).PerformClick();

        /// <summary>What the user does in "Konfiguration": adds the two jobs, the first with an example expression, and clicks OK.</summary>
        private static void EditJobs(Form form)
        {
            var jobs = (DataGridView)form.Controls.Find("dgvJobs", true)[0];
            var folder = (ComboBox)form.Controls.Find("cbOutlookFolder", true)[0];
            foreach (var (description, kind, vertecFolder, outlookFolder) in new[] { ("Adressen", 0, 100L, "Kontakte"), ("Termine", 1, 102L, "Kalender") })
            {
                Click(form, "btAddJob");
                var row = jobs.Rows[jobs.Rows.Count - 1];
                row.Cells["Description"].Value = description;
                row.Cells["SyncObjectTypeHumanReadable"].Value = ConfigTypes.ObjectTypesHumanReadable[kind];
                row.Cells["VertecFolderId"].Value = vertecFolder;
                folder.SelectedIndex = folder.FindStringExact(outlookFolder);
                if (row.Index == 0)
                    Click(form, "btAddExampleExpression");
            }
            Click(form, "btOk");
        }
    }
}
