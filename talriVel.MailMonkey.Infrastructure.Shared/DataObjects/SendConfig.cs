/*
 * Settings for one way of sending mail, chosen by SendMode: SMTP host, port, credentials, SSL and
 * a no-credentials flag, a SendGrid key, and send pacing values. It also has IMAP access settings
 * used for bounce recognition, and a flag that marks it for system messages. IDataStore finds the
 * system-message config and the active configs, and IBounceRecognizer takes a config id.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class SendConfig
    {
        public Guid Id { get; set; }
        public SendMode SendMode { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool UseSslForSmtp { get; set; }
        public bool WithoutUsernamePassword { get; set; }
        public string SendGridKey { get; set; }
        /// <summary>
        /// SendingPauseAfterXMessages and SendingPauseXSeconds are stored as a pair of ints for
        /// pacing the send.
        /// </summary>
        public int SendingPauseAfterXMessages { get; set; }
        public int SendingPauseXSeconds { get; set; }
        public string Name { get; set; }

        //Imap for bounce recognizer
        public bool ActivateImapForBounce { get; set; }
        public string ImapEmailAddress { get; set; }
        public string ImapUsername { get; set; }
        public string ImapPassword { get; set; }
        public string ImapHostname { get; set; }
        public int ImapPort { get; set; }
        public bool ImapUseSsl { get; set; }

        //System Messages
        public bool UseForSystemMessages { get; set; }
        public string SmtpEmailAddress { get; set; }
    }
}
