/*
 * Holds the edit form for one send configuration and validates it. IsValid runs every check that
 * applies to the chosen SendMode, plus the IMAP checks when bounce handling is on. It sets one
 * flag per failing field on a fresh SendConfigValidationInfo, stores that object in
 * SendConfigValidationInfo, and returns true only when nothing failed. That property stays null
 * until IsValid has been called, so a view reading its flags depends on IsValid having run first.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Config
{
    public class SendConfigViewModel : MasterViewModel
    {
        /// <summary>
        /// Recomputed on each read, so the active crumb follows edits to Name.
        /// </summary>
        public List<BreadCrumb> BreadCrumb {
            get {
                return new List<BreadCrumb>() {
                    new BreadCrumb() { Name = "Administration", Url = "/Config", IsActive = false},
                    new BreadCrumb() { Name = "Sendeeinstellungen", Url = "/Config/SendConfigs", IsActive = false},
                    new BreadCrumb() { Name = "Sendeeinstellung '" + Name + "'", Url = "", IsActive = true},
                };
            }
        }
        public bool SuccessfulSaved { get; set; }
        public SendMode SendMode { get; set; }
        /// <summary>
        /// On every read, the current SendMode (cast to int) and the enum type are passed to the
        /// helper, so the options always reflect the current SendMode.
        /// </summary>
        public List<Helpers.NancyHtmlEnumOption> SendModeOptions => Helpers.NancyHtmlEnumOptions.FromEnum((int)SendMode, typeof(SendMode));


        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool WithoutUsernamePassword { get; set; }
        public bool UseSslForSmtp { get; set; }
        public string SendGridKey { get; set; }
        public int SendingPauseAfterXMessages { get; set; }
        public int SendingPauseXSeconds { get; set; }
        public bool ActivateImapForBounce { get; set; }
        public string ImapEmailAddress { get; set; }
        public string ImapUsername { get; set; }
        public string ImapPassword { get; set; }
        public string ImapHostname { get; set; }
        public int ImapPort { get; set; }
        public bool ImapUseSsl { get; set; }

        public bool UseForSystemMessages { get; set; }
        public string SmtpEmailAddress { get; set; }

        public SendConfigValidationInfo SendConfigValidationInfo { get; set; }

        /// <summary>
        /// Validation does not stop at the first failure: every applicable check runs, so several
        /// flags can be set at once. For example, an SMTP config with an empty Name and port 0 sets
        /// both NameIsInvalid and SmtpPortIsInvalid.
        /// </summary>
        public bool IsValid()
        {
            // A new object is created on each call, so flags from an earlier call never carry
            // over.
            var validationInfo = new SendConfigValidationInfo();
            bool invalid = false;

            // Checks
            if (string.IsNullOrEmpty(Name))
            {
                // Name is required in every SendMode.
                invalid = true;
                validationInfo.NameIsInvalid = true;
            }

            // SmtpPort is rejected only when it is 0; negative or out-of-range values pass this
            // check.
            if (SendMode == SendMode.Smtp)
            {
                // Only null or empty fails here; a whitespace-only host passes.
                if (string.IsNullOrEmpty(SmtpHost))
                {
                    invalid = true;
                    validationInfo.SmtpHostIsInvalid = true;
                }

                if (SmtpPort == 0)
                {
                    invalid = true;
                    validationInfo.SmtpPortIsInvalid = true;
                }

                // When WithoutUsernamePassword is set, empty SMTP credentials are accepted in this
                // mode.
                if (!WithoutUsernamePassword)
                {
                    if (string.IsNullOrEmpty(SmtpUsername))
                    {
                        invalid = true;
                        validationInfo.SmtpUsernameIsInvalid = true;
                    }

                    if (string.IsNullOrEmpty(SmtpPassword))
                    {
                        invalid = true;
                        validationInfo.SmtpPasswordIsInvalid = true;
                    }
                }
                // If this is used for system messages, ensure it has a valid email address
                if (UseForSystemMessages)
                {
                    // Missing and invalid are exclusive: an empty address sets only
                    // SmtpEmailAddressIsMissing, while a non-empty one such as "abc" reaches
                    // IsValidEmail and sets SmtpEmailAddressIsInvalid.
                    if (string.IsNullOrEmpty(SmtpEmailAddress))
                    {
                        invalid = true;
                        validationInfo.SmtpEmailAddressIsMissing = true;
                    }
                    else if (! IsValidEmail(SmtpEmailAddress))
                    {
                        invalid = true;
                        validationInfo.SmtpEmailAddressIsInvalid = true;
                    }
                }
            }

            // In SendGrid mode only the key is required, and it is only checked for being
            // non-empty.
            if (SendMode == SendMode.Sendgrid)
            {
                if (string.IsNullOrEmpty(SendGridKey))
                {
                    invalid = true;
                    validationInfo.SendGridKeyIsInvalid = true;
                }
            }

            // Graph mail needs host, username and password, but the port is not checked here.
            if (SendMode == SendMode.SendEmailWithGraph)
            {
                // If this is used for system messages, ensure it has a valid email address
                if (UseForSystemMessages)
                {
                    if (string.IsNullOrEmpty(SmtpEmailAddress))
                    {
                        invalid = true;
                        validationInfo.SmtpEmailAddressIsMissing = true;
                    }
                    else if (! IsValidEmail(SmtpEmailAddress))
                    {
                        invalid = true;
                        validationInfo.SmtpEmailAddressIsInvalid = true;
                    }
                }                

                // Unlike in the SMTP branch, these credential checks ignore
                // WithoutUsernamePassword.
                if (string.IsNullOrEmpty(SmtpHost))
                {
                    invalid = true;
                    validationInfo.SmtpHostIsInvalid = true;
                }

                if (string.IsNullOrEmpty(SmtpUsername))
                {
                    invalid = true;
                    validationInfo.SmtpUsernameIsInvalid = true;
                }

                if (string.IsNullOrEmpty(SmtpPassword))
                {
                    invalid = true;
                    validationInfo.SmtpPasswordIsInvalid = true;
                }
            }

            // The Teams channel checks nothing beyond the sender address for system messages.
            if (SendMode == SendMode.SendChatToTeamsChannel)
            {
                // If this is used for system messages, ensure it has a valid email address
                if (UseForSystemMessages)
                {
                    // The same missing-or-invalid rule applies as in the SMTP branch.
                    if (string.IsNullOrEmpty(SmtpEmailAddress))
                    {
                        invalid = true;
                        validationInfo.SmtpEmailAddressIsMissing = true;
                    }
                    else if (!IsValidEmail(SmtpEmailAddress))
                    {
                        invalid = true;
                        validationInfo.SmtpEmailAddressIsInvalid = true;
                    }
                }
            }

            // This block applies in every SendMode. The four IMAP text fields only need to be
            // non-empty, and ImapEmailAddress is not passed to IsValidEmail.
            if (ActivateImapForBounce)
            {
                // Validate IMAP checkbox if this is defined
                if (string.IsNullOrEmpty(ImapHostname))
                {
                    invalid = true;
                    validationInfo.ImapHostNameIsInvalid = true;
                }

                if (string.IsNullOrEmpty(ImapUsername))
                {
                    invalid = true;
                    validationInfo.ImapUsernameIsInvalid = true;
                }

                if (string.IsNullOrEmpty(ImapPassword))
                {
                    invalid = true;
                    validationInfo.ImapPasswordIsInvalid = true;
                }

                if (string.IsNullOrEmpty(ImapEmailAddress))
                {
                    invalid = true;
                    validationInfo.ImapEmailAddressIsInvalid = true;
                }
            }

            // Invalid is always the negation of the return value.
            validationInfo.Invalid = invalid;
            // Replaces any earlier result, whether valid or not.
            SendConfigValidationInfo = validationInfo;

            return !invalid;
        }

        /// <summary>
        /// Delegates to the DataAnnotations EmailAddressAttribute; within IsValid it is only
        /// reached with a non-empty address.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            var emailCheck = new System.ComponentModel.DataAnnotations.EmailAddressAttribute();
            return emailCheck.IsValid(email);
        }
    }

    /// <summary>
    /// Holds the per-field failure flags filled in by SendConfigViewModel.IsValid. The internal
    /// setters mean only code in this assembly can set them, while Invalid is publicly settable.
    /// </summary>
    public class SendConfigValidationInfo
    {
        public bool Invalid { get; set; }
        public bool NameIsInvalid { get; internal set; }
        public bool SmtpHostIsInvalid { get; internal set; }
        public bool SmtpPortIsInvalid { get; internal set; }
        public bool SmtpUsernameIsInvalid { get; internal set; }
        public bool SmtpPasswordIsInvalid { get; internal set; }
        public bool SendGridKeyIsInvalid { get; internal set; }
        public bool ImapHostNameIsInvalid { get; internal set; }
        public bool ImapPortIsInvalid { get; internal set; }
        public bool ImapUsernameIsInvalid { get; internal set; }
        public bool ImapPasswordIsInvalid { get; internal set; }
        public bool ImapEmailAddressIsInvalid { get; internal set; }
        public bool SmtpEmailAddressIsMissing { get; internal set; }
        public bool SmtpEmailAddressIsInvalid { get; internal set; }
        
    }

    
}
