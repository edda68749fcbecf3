using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using MimeKit;
using talriVel.ImapDropBox.Shared;
using VertecServer;
using Xunit;

namespace MailConnector.Tests
{
    /// <summary>
    /// The shared collection gives every class the same Service. xUnit runs these tests one after
    /// another, which matters because they change its configuration.
    /// </summary>
    [Collection("service")]
    public class MailFilingTests
    {
        private readonly Service _service;

        public MailFilingTests(Service service)
        {
            _service = service;
        }

        private VObject Activity(string token)
        {
            var store = _service.Vertec.Store;
            // Null when no activity holds the token in its title. Throws when more than one does.
            return store.AllInstances(store.GetClass("Aktivitaet")).SingleOrDefault(a => a.Values.TryGetValue("titel", out var titel) && ((string)titel).Contains(token));
        }

        /// <summary>Sends the mail to the connector's inbox and runs one delivery as the start's polling does.</summary>
        private VObject File(string subject, string token, Action<ConfigData> change, string from = "alice@mail.test")
        {
            Mail.Send(from, Mail.Connector, subject, "Von bob@mail.test");
            Mail.WaitFor(Mail.Connector, "INBOX", token);
            _service.Configure(change);
            // Each delivery resolves the postman in its own lifetime scope.
            using (var scope = _service.Container.BeginLifetimeScope())
            {
                scope.Resolve<IImapPostman>().DeliverMailsToVertec();
            }
            return Activity(token);
        }

        private static Recognizer Recognizer(RecognizerField field, RecognizerFindMode mode = RecognizerFindMode.IsEqual)
        {
            // With ThrowErrorOnNotFound set, a recognizer that finds nothing refuses the whole
            // mail.
            return new Recognizer { RecognizerField = field, RecognizerFindMode = mode, ThrowErrorOnNotFound = true };
        }

        [Fact]
        public void The_start_files_a_mail_of_the_IMAP_inbox_as_a_Vertec_activity_and_notifies_the_sender()
        {
            // This mail was filed by the service's own polling when it started, not by File.
            var activity = Activity(_service.PolledToken);

            Assert.Equal("Angebot " + _service.PolledToken, activity.Values["titel"]);
            Assert.Equal(31L, activity.Values["adresseintrag"]);
            Assert.Equal(10L, activity.Values["zustaendig"]);
            Assert.Equal(10L, activity.Values["erfasser"]);
            Assert.Equal(70L, activity.Values["typ"]);
            Assert.Equal("bob@mail.test", activity.Values["emailSender"]);
            Assert.Contains("Bitte um ein Angebot.", (string)activity.Values["text"]);
            Assert.Empty(Mail.Find(Mail.Connector, "INBOX", _service.PolledToken));
            var notification = Mail.Find("alice@mail.test", "INBOX", _service.PolledToken).Single();
            Assert.Equal("talriVel OfficeConnector: Ihre Nachricht wurde erfolgreich als Aktivität abgelegt", notification.Subject);
            Assert.Contains($"vertec://{activity.Id}", notification.HtmlBody);
            Assert.Contains("Berger, Bob", notification.HtmlBody);
        }

        [Fact]
        public void A_mail_that_cannot_be_filed_is_moved_to_the_error_folder_and_the_reasons_are_mailed()
        {
            var token = Mail.NewToken();

            // Sent from bob, whose address matches no Vertec user, so no activity is created.
            Assert.Null(File("Frage " + token, token, c => { }, "bob@mail.test"));

            Assert.Single(Mail.Find(Mail.Connector, "INBOX/Fehlerhaft", token));
            Assert.Empty(Mail.Find(Mail.Connector, "INBOX", token));
            // Waited for, because the notification arrives over SMTP after delivery.
            var notification = Mail.WaitFor("bob@mail.test", "INBOX", token).Single();
            Assert.Contains("konnte leider nicht erfolgreich", notification.Subject);
            Assert.Contains("Es konnte kein Benutzer zu den mitgelieferten Emailadressen in Vertec gefunden werden.", notification.HtmlBody);
        }

        [Fact]
        public void Through_Graph_a_mail_is_filed_and_the_sender_notified_and_one_that_cannot_be_filed_is_moved()
        {
            // In Graph mode, each mailbox folder is a directory under the cloud state, and each
            // .eml file in it is one message.
            string Folder(string user, string folder) => Path.Combine(_service.CloudState, "mailboxes", user, folder);
            var filed = Mail.NewToken();
            var refused = Mail.NewToken();
            foreach (var (from, subject) in new[] { ("alice@mail.test", "Angebot " + filed), ("bob@mail.test", "Frage " + refused) })
            {
                var message = new MimeMessage(new[] { MailboxAddress.Parse(from) }, new[] { MailboxAddress.Parse(Mail.Connector) }, subject, new TextPart("plain") { Text = "Von bob@mail.test" });
                Directory.CreateDirectory(Folder(Mail.Connector, "Inbox"));
                // Each file is named after its token, which is the subject's second word. The
                // check for the error folder relies on this.
                message.WriteTo(Path.Combine(Folder(Mail.Connector, "Inbox"), subject.Split(' ')[1] + ".eml"));
            }
            _service.Configure(c => { c.AccessMode = AccessMode.GraphApi; c.ImapHost = "talrivel.onmicrosoft.com"; c.ImapUsername = "connector-graph"; });

            using (var scope = _service.Container.BeginLifetimeScope())
            {
                scope.Resolve<IImapPostman>().DeliverMailsToVertec();
            }

            var activity = Activity(filed);
            Assert.Equal(31L, activity.Values["adresseintrag"]);
            Assert.Equal(10L, activity.Values["zustaendig"]);
            Assert.Empty(Directory.GetFiles(Folder(Mail.Connector, "Inbox")));
            Assert.True(System.IO.File.Exists(Path.Combine(Folder(Mail.Connector, "Fehlerhaft"), refused + ".eml")));
            string Notification(string user, string token)
            {
                // Sent before the delivery run returns.
                var found = Directory.Exists(Folder(user, "Inbox")) ? Directory.GetFiles(Folder(user, "Inbox")).Select(f => MimeMessage.Load(f)).FirstOrDefault(m => m.HtmlBody.Contains(token)) : null;
                return found?.Subject;
            }
            Assert.Contains("erfolgreich als Aktivität abgelegt", Notification("alice@mail.test", filed));
            Assert.Contains("konnte leider nicht erfolgreich", Notification("bob@mail.test", refused));
        }

        [Fact]
        public void In_delete_mode_a_mail_that_cannot_be_filed_is_deleted()
        {
            var token = Mail.NewToken();

            Assert.Null(File("Frage " + token, token, c => c.ErrorMode = ErrorMode.Delete, "bob@mail.test"));

            Assert.Empty(Mail.Find(Mail.Connector, "INBOX", token));
            Assert.Empty(Mail.Find(Mail.Connector, "INBOX/Fehlerhaft", token));
        }

        [Fact]
        public void A_subject_projnr_user_days_slash_slash_title_links_project_and_user_and_sets_the_due_date()
        {
            var token = Mail.NewToken();

            // The "project : user : days // title" form is parsed only when RecognizeProject is
            // set. Its days value of 2 sets the due date to today plus 2.
            var activity = File($"P-1002 : carol : 2 // Projektstart {token}", token, c => { c.RecognizeProject = true; c.MarkAsDone = true; });

            Assert.Equal("Projektstart " + token, activity.Values["titel"]);
            Assert.Equal(51L, activity.Values["projekt"]);
            Assert.Equal(11L, activity.Values["zustaendig"]);
            Assert.Equal(DateTime.Now.AddDays(2).Date, ((DateTime)activity.Values["termin"]).Date);
            Assert.Equal(false, activity.Values["erledigt"]);

            var unparsed = Mail.NewToken();
            // With the default configuration, the same subject is kept whole as the title and
            // links no project.
            var plain = File($"P-1002 // Projektstart {unparsed}", unparsed, c => { });
            Assert.Equal($"P-1002 // Projektstart {unparsed}", plain.Values["titel"]);
            Assert.False(plain.Values.ContainsKey("projekt"));
        }

        [Fact]
        public void A_recognizer_block_in_the_subject_links_project_phase_and_user_and_is_removed()
        {
            var token = Mail.NewToken();

            var activity = File($"Besprechung {token} [[ERP/KONZEPT/CC]]", token, c =>
            {
                c.RecognizeInSubject = c.RemoveRecognizerBlock = true;
                c.Recognizer = new List<Recognizer> { Recognizer(RecognizerField.ProjectCode), Recognizer(RecognizerField.PhaseCode), Recognizer(RecognizerField.ResponsibleUser) };
            });

            // The block is cut out, but the space before it stays in the title.
            Assert.Equal($"Besprechung {token} ", activity.Values["titel"]);
            Assert.Equal(51L, activity.Values["projekt"]);
            Assert.Equal(57L, activity.Values["phase"]);
            Assert.Equal(11L, activity.Values["zustaendig"]);

            // The same marker before and after the block; a slot left at "keine Auswahl" as the web admin saves it.
            var same = Mail.NewToken();
            var marked = File($"Besprechung {same} ##ERP/KONZEPT##", same, c =>
            {
                c.RecognizeInSubject = true;
                c.RecognizePrefixMarkerChars = c.RecognizeSuffixMarkerChars = "##";
                c.Recognizer = new List<Recognizer> { Recognizer(RecognizerField.ProjectCode), Recognizer(0) };
            });
            Assert.Equal(51L, marked.Values["projekt"]);
        }

        [Fact]
        public void A_recognizer_finds_a_part_only_in_contains_mode_and_a_miss_refuses_the_mail()
        {
            var equal = Mail.NewToken();
            // In equal mode, "WE" matches no project code exactly, so the mail is refused and
            // moved to the error folder.
            Assert.Null(File($"Notiz {equal} [[WE]]", equal, c =>
            {
                c.RecognizeInSubject = true;
                c.Recognizer = new List<Recognizer> { Recognizer(RecognizerField.ProjectCode) };
            }));
            Assert.Single(Mail.Find(Mail.Connector, "INBOX/Fehlerhaft", equal));

            var contains = Mail.NewToken();
            var activity = File($"Notiz {contains} [[WE]]", contains, c =>
            {
                c.RecognizeInSubject = true;
                c.Recognizer = new List<Recognizer> { Recognizer(RecognizerField.ProjectCode, RecognizerFindMode.Contains) };
            });
            Assert.Equal(50L, activity.Values["projekt"]);
            // RemoveRecognizerBlock is not set, so the block stays in the title.
            Assert.Equal($"Notiz {contains} [[WE]]", activity.Values["titel"]);
        }
    }
}
