/*
 * Carries the service configuration between the settings form and ConfigData, which AutoMapper
 * maps in both directions. Read-only option lists and flag properties turn enum and integer values
 * into what the view needs for dropdowns and checks. IsValid tests required fields according to
 * whether polling is on and which access mode is chosen, and stores per-field results in
 * ConfigValidationInfo so each faulty input can be marked.
 */
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.WebUI.Helpers;
using System.Collections.Generic;

namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class ConfigDataViewModel
    {
        public AccessMode AccessMode { get; set; }
        /// <summary>
        /// Recomputed on every read from the current AccessMode, whose int value and enum type go
        /// to NancyHtmlEnumOptions.FromEnum; no label array is passed, unlike the recognizer lists.
        /// </summary>
        public List<NancyHtmlEnumOption> AccessModeOptions
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)AccessMode, typeof(AccessMode), false, null);
            }
        }
        /// <summary>
        /// Gates the mailbox part of IsValid: when false, IMAP, SMTP, activity type and poll
        /// interval are not required.
        /// </summary>
        public bool ActivateImapPolling { get; set; }
        public bool DisableNecessaryRecognizedUser { get; set; }
        public bool DisableNecessaryRecognizedAddress { get; set; }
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

        /// <summary>
        /// Integer code rather than an enum; ErrorMode1 and ErrorMode2 below test it for 1 and 2.
        /// </summary>
        public int ErrorMode { get; set; }
        public bool SendMailOnError { get; set; }
        public bool SendMailOnSuccess { get; set; }

        public string ActivityType { get; set; }
        public bool MarkAsDone { get; set; }

        public bool RecognizeProject { get; set; }
        public bool RecognizeInSubject { get; set; }
        public bool RecognizeInBody { get; set; }
        public bool RemoveRecognizerBlock { get; set; }
        public string RecognizePrefixMarkerChars { get; set; }
        public string RecognizePrefixSplitChar { get; set; }
        public string RecognizeSuffixMarkerChars { get; set; }
        /// <summary>
        /// Five numbered recognizer slots follow, each made of a field, a find mode, a not-found
        /// flag and two option lists built from those values; IsValid checks none of them.
        /// </summary>
        public RecognizerField RecognizerField1 { get; set; }
        /// <summary>
        /// Passes true and the six labels of RecognizeFieldTranslation to the helper; the find-mode
        /// lists pass false and the two labels of RecognizeFindModeTranslation.
        /// </summary>
        public List<NancyHtmlEnumOption> RecognizerFieldOptions1 {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerField1, typeof(RecognizerField), true, RecognizeFieldTranslation);
            }
        }
        public RecognizerFindMode RecognizerFindMode1 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFindModeOptions1
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerFindMode1, typeof(RecognizerFindMode), false, RecognizeFindModeTranslation);
            }
        }
        public bool ThrowErrorOnNotFound1 { get; set; }

        /// <summary>
        /// Instance fields initialised at construction, so they are set before any option-list
        /// getter reads them; both arrays are shared by all five slots.
        /// </summary>
        public string[] RecognizeFieldTranslation = new string[] { "keine Auswahl", "Projektnummer", "Verantwortlicher (Kürzel)", "Dauer in min", "Projektcode", "Phasencode" };
        public string[] RecognizeFindModeTranslation = new string[] { "gleich", "enthält" };

        public RecognizerField RecognizerField2 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFieldOptions2
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerField2, typeof(RecognizerField), true, RecognizeFieldTranslation);
            }
        }
        public RecognizerFindMode RecognizerFindMode2 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFindModeOptions2
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerFindMode2, typeof(RecognizerFindMode), false, RecognizeFindModeTranslation);
            }
        }
        public bool ThrowErrorOnNotFound2 { get; set; }

        public RecognizerField RecognizerField3 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFieldOptions3
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerField3, typeof(RecognizerField), true, RecognizeFieldTranslation);
            }
        }
        public RecognizerFindMode RecognizerFindMode3 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFindModeOptions3
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerFindMode3, typeof(RecognizerFindMode), false, RecognizeFindModeTranslation);
            }
        }
        public bool ThrowErrorOnNotFound3 { get; set; }

        public RecognizerField RecognizerField4 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFieldOptions4
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerField4, typeof(RecognizerField), true, RecognizeFieldTranslation);
            }
        }
        public RecognizerFindMode RecognizerFindMode4 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFindModeOptions4
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerFindMode4, typeof(RecognizerFindMode), false, RecognizeFindModeTranslation);
            }
        }
        public bool ThrowErrorOnNotFound4 { get; set; }

        public RecognizerField RecognizerField5 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFieldOptions5
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerField5, typeof(RecognizerField), true, RecognizeFieldTranslation);
            }
        }
        public RecognizerFindMode RecognizerFindMode5 { get; set; }
        public List<NancyHtmlEnumOption> RecognizerFindModeOptions5
        {
            get
            {
                return NancyHtmlEnumOptions.FromEnum((int)RecognizerFindMode5, typeof(RecognizerFindMode), false, RecognizeFindModeTranslation);
            }
        }
        public bool ThrowErrorOnNotFound5 { get; set; }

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
        /// <summary>
        /// Exact string comparisons: "6.6" makes this true, while "6.60" or null makes both version
        /// flags false.
        /// </summary>
        public bool VertecVersion66
        {
            get
            {
                return VertecVersion == "6.6";
            }
        }
        public bool VertecVersion67
        {
            get
            {
                return VertecVersion == "6.7";
            }
        }
        public string VertecCulture { get; set; }
        /// <summary>
        /// Nullable, so an absent timeout stays null instead of becoming 0.
        /// </summary>
        public int? VertecTimeoutSecs { get; set; }
        public bool SupportSenderReceiverChangeOnForwarding { get; set; }

        /// <summary>
        /// Not touched by IsValid.
        /// </summary>
        public bool SuccessfulSaved { get; set; }

        /// <summary>
        /// ErrorMode 0, or any value other than 1 and 2, makes both flags false.
        /// </summary>
        public bool ErrorMode1
        {
            get { return ErrorMode == 1;}
        }
        public bool ErrorMode2
        {
            get { return ErrorMode == 2;}
        }

        /// <summary>
        /// Replaced by a fresh object on each IsValid call; null until the first call.
        /// </summary>
        public ConfigValidationInfo ConfigValidationInfo { get; set; }

        /// <summary>
        /// Returns true when all required fields are set. Every check runs without early return, so
        /// all faulty fields are flagged together, not just the first. Empty strings count the same
        /// as null, and numeric fields fail only at 0.
        /// </summary>
        public bool IsValid()
        {
            var configValidationInfo = new ConfigValidationInfo();
            bool invalid = false;

            // With polling off, only the three server settings at the end are checked: polling off
            // and an empty UrlXmlServer returns false with only UrlXmlServerIsInvalid and Invalid
            // set.
            if (ActivateImapPolling)
            {
                // IMAP mode needs all nine mailbox and SMTP settings, including both port numbers.
                if (AccessMode == AccessMode.Imap)
                {
                    if (string.IsNullOrEmpty(ImapEmailAddress))
                    {
                        invalid = true;
                        configValidationInfo.ImapEmailAddressIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(ImapHost))
                    {
                        invalid = true;
                        configValidationInfo.ImapHostIsInvalid = true;
                    }
                    // Only 0 is rejected; the port is not range-checked, so -1 or 70000 passes.
                    if (ImapPort == 0)
                    {
                        invalid = true;
                        configValidationInfo.ImapPortIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(ImapUsername))
                    {
                        invalid = true;
                        configValidationInfo.ImapUsernameIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(ImapPassword))
                    {
                        invalid = true;
                        configValidationInfo.ImapPasswordIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(SmtpHost))
                    {
                        invalid = true;
                        configValidationInfo.SmtpHostIsInvalid = true;
                    }
                    if (SmtpPort == 0)
                    {
                        invalid = true;
                        configValidationInfo.SmtpPortIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(SmtpUsername))
                    {
                        invalid = true;
                        configValidationInfo.SmtpUsernameIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(SmtpPassword))
                    {
                        invalid = true;
                        configValidationInfo.SmtpPasswordIsInvalid = true;
                    }
                }
                // Graph API mode needs only address, host, username and password, so port 0 and
                // empty SMTP fields pass in this mode.
                if (AccessMode == AccessMode.GraphApi)
                {
                    if (string.IsNullOrEmpty(ImapEmailAddress))
                    {
                        invalid = true;
                        configValidationInfo.ImapEmailAddressIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(ImapHost))
                    {
                        invalid = true;
                        configValidationInfo.ImapHostIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(ImapUsername))
                    {
                        invalid = true;
                        configValidationInfo.ImapUsernameIsInvalid = true;
                    }
                    if (string.IsNullOrEmpty(ImapPassword))
                    {
                        invalid = true;
                        configValidationInfo.ImapPasswordIsInvalid = true;
                    }
                }

                // Checked for any access mode while polling is on, including a mode that is
                // neither IMAP nor Graph API.
                if (string.IsNullOrEmpty(ActivityType))
                {
                    invalid = true;
                    configValidationInfo.ActivityTypeIsInvalid = true;
                }

                // A zero interval is rejected; any other value, negative included, passes.
                if (ImapPollIntervallInMin == 0)
                {
                    invalid = true;
                    configValidationInfo.ImapPollIntervallInMinIsInvalid = true;
                }
            }   

            // These apply regardless of polling or access mode.
            if (string.IsNullOrEmpty(UrlXmlServer))
            {
                invalid = true;
                configValidationInfo.UrlXmlServerIsInvalid = true;
            }
            if (string.IsNullOrEmpty(UrlXmlAuthServer))
            {
                invalid = true;
                configValidationInfo.UrlXmlAuthServerIsInvalid = true;
            }
            if (string.IsNullOrEmpty(VertecUserName))
            {
                invalid = true;
                configValidationInfo.VertecUserNameIsInvalid = true;
            }

            // Holds the inverse of the return value, so the view can test one flag instead of
            // every field flag.
            configValidationInfo.Invalid = invalid;

            // Stored on the model before returning, so callers can read the per-field flags after
            // the boolean result.
            ConfigValidationInfo = configValidationInfo;
            return !invalid;
        }

    }

    /// <summary>
    /// Per-field results of ConfigDataViewModel.IsValid: every flag starts false, IsValid only sets
    /// flags to true, and Invalid is true if any field failed.
    /// </summary>
    public class ConfigValidationInfo
    {
        public bool Invalid { get; set; }
        public bool ImapEmailAddressIsInvalid { get; set; }
        public bool ImapHostIsInvalid { get; set; }
        public bool ImapPortIsInvalid { get; set; }
        public bool ImapUsernameIsInvalid { get; set; }
        public bool ImapPasswordIsInvalid { get; set; }
        public bool ImapPollIntervallInMinIsInvalid { get; set; }

        public bool SmtpHostIsInvalid { get; set; }
        public bool SmtpPortIsInvalid { get; set; }
        public bool SmtpUsernameIsInvalid { get; set; }
        public bool SmtpPasswordIsInvalid { get; set; }

        public bool ActivityTypeIsInvalid { get; set; }

        public bool UrlXmlServerIsInvalid { get; set; }
        public bool UrlXmlAuthServerIsInvalid { get; set; }
        public bool VertecUserNameIsInvalid { get; set; }
        public bool VertecUserPasswordIsInvalid { get; set; }
    }
}
