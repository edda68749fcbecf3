// The short example of the Outlook add-in (stand-in for Outlook starting it, not a product program): Outlook loads the
// add-in, the user logs in through its dialog, has one contact job in the profile and clicks "Synchronisieren", then
// opens the sync protocol. Run under Xvfb; arguments: the mail-connector service's URL, login, password.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using mineTia;
using Newtonsoft.Json;

namespace OutlookStandIn
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:9001/";
            var host = new Host();
            var contacts = host.Application.Session.AddFolder("Kontakte");
            var job = new ConfigObjectHumanReadable
            {
                Id = Guid.NewGuid(), SyncObjectType = SyncObjectType.VertecAddress_OutlookContact, VertecFolderId = 100,
                OutlookFolderName = contacts.Name, OutlookFolderId = contacts.EntryID, OutlookFolderStoreId = contacts.StoreID
            };
            Registry.CurrentUser.CreateSubKey(Constants.RegistryFolderName)
                .SetValue(Constants.RegistryKeySyncConfig, JsonConvert.SerializeObject(new[] { job }));

            using (var user = new User(form =>
            {
                Console.WriteLine("Dialog: " + form.Text);
                form.Controls.Find("tbUsername", true)[0].Text = args.ElementAtOrDefault(1) ?? "";
                form.Controls.Find("tbPassword", true)[0].Text = args.ElementAtOrDefault(2) ?? "";
                form.Controls.Find("tbOfficeConnectorUrl", true)[0].Text = url;
                ((Button)form.Controls.Find("btOk", true)[0]).PerformClick();
            }))
            {
                host.Start(typeof(ThisAddIn).Assembly);
                Thread.Sleep(1000);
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
    }
}
