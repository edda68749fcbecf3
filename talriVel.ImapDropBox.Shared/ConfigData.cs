/*
 * Holds one settings record for the mail drop box: mailbox access by IMAP or Graph API, SMTP
 * settings and success or error mails, the handling of failed mails, recognition of project and
 * other fields in subject or body, and Vertec login details. The only logic is IsPost66LoginUsed,
 * which reads VertecVersion to decide whether the version is 6.7 or later.
 */
using System.Collections.Generic;
using System.Linq;

namespace talriVel.ImapDropBox.Shared
{
    /// <summary>
    /// Values start at 1, so an unset ErrorMode of 0 matches neither member.
    /// </summary>
    public enum ErrorMode
    {
        MoveToErrorFolder = 1,
        Delete = 2
    }

    /// <summary>
    /// Imap is 0, so a new ConfigData defaults to IMAP access.
    /// </summary>
    public enum AccessMode
    {
        Imap = 0,
        GraphApi = 1
    }

    public class ConfigData
    {
        public int Id { get; set; }

        public bool ActivateImapPolling { get; set; }
        public AccessMode AccessMode { get; set; }
        public string ImapEmailAddress { get; set; }

        public string ImapHost { get; set; }
        public int ImapPort { get; set; }
        public bool UseSsl { get; set; }
        public string ImapUsername { get; set; }
        public string ImapPassword { get; set; }

        public int ImapPollIntervallInMin { get; set; }

        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool UseSslForSmtp { get; set; }

        public ErrorMode ErrorMode { get; set; }
        public bool SendMailOnError { get; set; }
        public bool SendMailOnSuccess { get; set; }

        public string ActivityType { get; set; }
        public bool MarkAsDone { get; set; }

        public bool DisableNecessaryRecognizedUser { get; set; }
        public bool DisableNecessaryRecognizedAddress { get; set; }

        public bool RecognizeProject { get; set; }
        public bool RecognizeInSubject { get; set; }
        public bool RecognizeInBody { get; set; }
        public bool RemoveRecognizerBlock { get; set; }
        public string RecognizePrefixMarkerChars { get; set; }
        public string RecognizeSuffixMarkerChars { get; set; }
        public string RecognizePrefixSplitChar { get; set; }
        public List<Recognizer> Recognizer { get; set; }

        public bool AttachEml { get; set; }
        public bool AttachEmlInContentField { get; set; }


        public string ShellScriptNetwork { get; set; }
        public string UrlXmlServer { get; set; }
        public string UrlXmlAuthServer { get; set; }
        public bool IgnoreXmlServerCertificate { get; set; }

        public string VertecUserName { get; set; }
        public string VertecUserPassword { get; set; }
        public bool VertecIsUnicode { get; set; }
        public string VertecVersion { get; set; }
        public string VertecCulture { get; set; }
        public int? VertecTimeoutSecs { get; set; }

        public bool SupportSenderReceiverChangeOnForwarding { get; set; }


        /// <summary>
        /// Returns true for versions 6.7 and above: "6.7" and "7.0" give true, "6.6" gives false,
        /// and a non-numeric major or minor part gives false. VertecVersion must not be null,
        /// because Split is called on it directly.
        /// </summary>
        public bool IsPost66LoginUsed()
        {
            var parts = VertecVersion.Split('.');
            // A version with no dot, such as "7", counts by its major number alone.
            if (parts.Count() < 2) { return int.TryParse(parts[0], out int major) && major > 6; }
            // Only the first two parts count, so "6.10.2" is read as 6.10 and passes.
            if (!int.TryParse(parts[0], out int mainVersion)) { return false; }
            if (!int.TryParse(parts[1], out int subVersion)) { return false; }
            if (mainVersion == 6 && subVersion >= 7) { return true; }
            if (mainVersion > 6) { return true; }
            return false;
        }
    }
}
