using System;
using System.Collections.Generic;
using System.Linq;

using talriVel.VertecXmlConnector;
using talriVel.ImapDropBox.Shared;

namespace ImapPostmanImpl
{
    /// <summary>
    /// Holds everything needed to create one Vertec activity from a mail, plus whether it may be
    /// created and the reasons if not.
    /// </summary>
    class PreparedActivity
    {

        public PositiveMessageInfo PositiveMessageInfo { get; set; }

        public MailBoxMail Mail { get; set; }

        public bool MailCanBeProcessed { get; set; }

        public string ActivityTitle { get; set; }
        public string ActivityText { get; set; }
        public DateTime ActivityDate { get; set; }
        public long ActivityTypeId { get; set; }

        public bool ActivityDone { get; set; }

        public UsedEmailAddressesInfoBlock UsedEmailAddresses { get; private set; }

        /// <summary>
        /// Only set by a duration, either in the subject or in a recognizer block.
        /// </summary>
        public DateTime? ActivityDoneUntil { get; set; }

        public long? ActivityProjectId { get; set; }

        public long? ActivityPhaseId { get; set; }

        public long? ContactId { get; set; }

        public List<long?> AdditionalContactIds { get; set; }

        public bool ActivityEmailOutgoing { get; set; }

        public List<Recipient> ActivityEmailRecipients { get; set; }

        public string ActivityEmailSender { get; set; }

        public long? ActivityCreateUserId { get; set; }

        public long? ActivityUserId { get; set; }

        public List<string> InvalidMessages { get; set; }

        /// <summary>
        /// The lists start empty so the preparation code can call Count and Where on them without
        /// null checks.
        /// </summary>
        public PreparedActivity()
        {
            InvalidMessages = new List<string>();
            PositiveMessageInfo = new PositiveMessageInfo();
            ActivityEmailRecipients = new List<Recipient>();
            AdditionalContactIds = new List<long?>();
        }

        /// <summary>
        /// Resolution order matters: addresses first, then direction and contact, creating user,
        /// activity type, forwarding swap, recipient fallback, subject, recognizers and finally the
        /// validity checks.
        /// </summary>
        internal static PreparedActivity PrepareActivity(Connector vertecConnector, MailBoxMail mail, ConfigData config, ILoggingService loggingService)
        {
            var preparedActivity = new PreparedActivity();

            preparedActivity.Mail = mail;

            var usedIds = preparedActivity.SearchVertecObjectsForAllMailAddresses(vertecConnector, mail, loggingService);

            preparedActivity.ActivityText = mail.Text;
            preparedActivity.ActivityDate = mail.SendDate;
            preparedActivity.ActivityDone = config.MarkAsDone;

            preparedActivity.UsedEmailAddresses = usedIds;

            // The mailbox address is compared case-insensitively against the direct recipients
            // only. A match means the mail was sent or forwarded to the mailbox, so the contact is
            // looked for among the original recipients first and then among the direct recipients.
            if (mail.Recipients.Any(x => x.ToLowerInvariant() == config.ImapEmailAddress.ToLowerInvariant()))
            {
                preparedActivity.ActivityEmailOutgoing = false;

                var recipient = usedIds.OriginalRecipients.FirstOrDefault(x => x.RecipientType == RecipientType.VertecAddress);

                if (recipient != null)
                {
                    preparedActivity.ActivityEmailSender = recipient.Emailaddress;
                    preparedActivity.ContactId = recipient.ObjectId;
                    // The primary contact is excluded, and each contact id appears once.
                    preparedActivity.AdditionalContactIds = usedIds.OriginalRecipients
                        .Where(x => x.RecipientType == RecipientType.VertecAddress && x.ObjectId != preparedActivity.ContactId)
                        .Select(x => x.ObjectId)
                        .Distinct()
                        .ToList();
                    preparedActivity.PositiveMessageInfo.ActivityContactName = recipient.NameFromVertec;
                }
                else
                {
                    recipient = usedIds.Recipients.FirstOrDefault(x => x.RecipientType == RecipientType.VertecAddress);
                    if (recipient != null)
                    {
                        preparedActivity.ActivityEmailSender = recipient.Emailaddress;
                        preparedActivity.ContactId = recipient.ObjectId;
                        // Even when the primary contact comes from the direct recipients, the
                        // additional contacts are still drawn from the original recipients.
                        preparedActivity.AdditionalContactIds = usedIds.OriginalRecipients
                            .Where(x => x.RecipientType == RecipientType.VertecAddress && x.ObjectId != preparedActivity.ContactId)
                            .Select(x => x.ObjectId)
                            .Distinct()
                            .ToList();
                        preparedActivity.PositiveMessageInfo.ActivityContactName = recipient.NameFromVertec;
                    }
                }

                var receivingUsers = usedIds.OriginalRecipients.Where(x => x.RecipientType == RecipientType.VertecUser).ToList();

                if (receivingUsers.Count > 0)
                {
                    preparedActivity.ActivityEmailRecipients = receivingUsers;
                    preparedActivity.ActivityUserId = receivingUsers.First().ObjectId;
                    preparedActivity.PositiveMessageInfo.ActivityResponsibleUserName = receivingUsers.First().NameFromVertec;
                }
                else
                {
                    receivingUsers = usedIds.Sender.Where(x => x.RecipientType == RecipientType.VertecUser).ToList();
                    if (receivingUsers.Count > 0)
                    {
                        preparedActivity.ActivityEmailRecipients = receivingUsers;
                        preparedActivity.ActivityUserId = receivingUsers.First().ObjectId;
                        preparedActivity.PositiveMessageInfo.ActivityResponsibleUserName = receivingUsers.First().NameFromVertec;
                    }

                    // With no user among the original recipients, the responsible user comes from
                    // the sender and the mail counts as outgoing.
                    preparedActivity.ActivityEmailOutgoing = true;
                }
            }
            else
            {
                // The mailbox is not a direct recipient, so the mail is recorded as sent by its
                // sender. The sender address is stored even if Vertec does not know it.
                preparedActivity.ActivityEmailOutgoing = true;
                preparedActivity.ActivityEmailSender = ExtractEmail(mail.Sender);

                preparedActivity.ActivityEmailRecipients = usedIds.Recipients.Where(x => x.RecipientType == RecipientType.VertecAddress).ToList();

                if (usedIds.Recipients.Any(x => x.RecipientType == RecipientType.VertecAddress))
                {
                    preparedActivity.ContactId = usedIds.Recipients.Where(x => x.RecipientType == RecipientType.VertecAddress).First().ObjectId;
                    preparedActivity.AdditionalContactIds = usedIds.OriginalRecipients
                        .Where(x => x.RecipientType == RecipientType.VertecAddress && x.ObjectId != preparedActivity.ContactId)
                        .Select(x => x.ObjectId)
                        .Distinct()
                        .ToList();
                    preparedActivity.PositiveMessageInfo.ActivityContactName = usedIds.Recipients.Where(x => x.RecipientType == RecipientType.VertecAddress).First().NameFromVertec;
                }

                // Falls back to the original recipients when no direct recipient is a Vertec
                // contact.
                if(preparedActivity.ContactId == null)
                {
                    var recipient = usedIds.OriginalRecipients.Where(x => x.RecipientType == RecipientType.VertecAddress).FirstOrDefault();
                    if (recipient != null)
                    {
                        preparedActivity.ContactId = recipient.ObjectId;
                        preparedActivity.PositiveMessageInfo.ActivityContactName = recipient.NameFromVertec;
                        preparedActivity.AdditionalContactIds = usedIds.OriginalRecipients
                            .Where(x => x.RecipientType == RecipientType.VertecAddress && x.ObjectId != preparedActivity.ContactId)
                            .Select(x => x.ObjectId)
                            .Distinct()
                            .ToList();
                    }
                }

                if (usedIds.Sender.Any(x => x.RecipientType == RecipientType.VertecUser))
                {
                    preparedActivity.ActivityUserId = usedIds.Sender.Where(x => x.RecipientType == RecipientType.VertecUser).First().ObjectId;
                    preparedActivity.PositiveMessageInfo.ActivityResponsibleUserName = usedIds.Sender.Where(x => x.RecipientType == RecipientType.VertecUser).First().NameFromVertec;
                }
            }

            // The creating user is always looked up from the sender, whatever the direction. It
            // stays null when the sender is not a Vertec user.
            var createUserAddress = GetUserByEmailAddress(vertecConnector, ExtractEmail(mail.Sender));

            if (createUserAddress != null)
            {
                preparedActivity.ActivityCreateUserId = createUserAddress.ObjectId;
            }

            // Throws when the configured type is unknown, which aborts the whole preparation
            // before any validity check.
            IdentifyActivityType(vertecConnector, config, preparedActivity);

            if (config.SupportSenderReceiverChangeOnForwarding && !preparedActivity.ActivityEmailOutgoing && usedIds.OriginalRecipients.Count > 0)
            {
                if( usedIds.OriginalRecipients.First().RecipientType == RecipientType.VertecUser )
                {
                    preparedActivity.ActivityEmailOutgoing = !preparedActivity.ActivityEmailOutgoing;
                    preparedActivity.ActivityEmailSender = preparedActivity.ActivityEmailRecipients.First().Emailaddress;
                    preparedActivity.ActivityEmailRecipients = usedIds.OriginalRecipients.Where(x => x.RecipientType == RecipientType.VertecAddress).ToList();
                }
            }

            // Falls back first to the contacts among the direct recipients, then to those among
            // the original recipients.
            if(preparedActivity.ActivityEmailRecipients.Count() == 0)
            {
                preparedActivity.ActivityEmailRecipients = usedIds.Recipients.Where(x => x.RecipientType == RecipientType.VertecAddress).Distinct().ToList();
                if (preparedActivity.ActivityEmailRecipients.Count() == 0)
                {
                    preparedActivity.ActivityEmailRecipients = usedIds.OriginalRecipients.Where(x => x.RecipientType == RecipientType.VertecAddress).Distinct().ToList();
                }
            }

            Boolean canBeProcessed = true;

            List<string> invalidMessages = new List<string>();

            // Must run before the subject recognizers, because they read ActivityTitle, which is
            // only set here. A project, user or duration from the subject can then be overwritten
            // by a recognizer block.
            preparedActivity.ParseSubject(vertecConnector, config, mail.Subject);

            if (config.RecognizeInSubject)
            {
                // If a block yields any message, the title keeps the raw block text, and the mail
                // is marked as not processable.
                var result = preparedActivity.ParseConfigurableRecognizers(vertecConnector, config, preparedActivity.ActivityTitle, loggingService);
                if (result.invalidMessages.Count > 0)
                {
                    canBeProcessed = false;
                    invalidMessages.AddRange(result.invalidMessages);
                }
                else
                {
                    preparedActivity.ActivityTitle = result.parsedText;
                }
            }

            if (config.RecognizeInBody)
            {
                var result = preparedActivity.ParseConfigurableRecognizers(vertecConnector, config, preparedActivity.ActivityText, loggingService);
                if (result.invalidMessages.Count > 0)
                {
                    canBeProcessed = false;
                    invalidMessages.AddRange(result.invalidMessages);
                }
                else
                {
                    preparedActivity.ActivityText = result.parsedText;
                }
            }

            // These checks run after all recognizers, so a user or project found in a recognizer
            // block counts. Every failing check adds its own message instead of stopping at the
            // first one.
            if (!preparedActivity.ContactId.HasValue && config.DisableNecessaryRecognizedAddress == false)
            {
                canBeProcessed = false;
                invalidMessages.Add("Es konnte kein Adresseintrag zu den mitgelieferten Emailadressen in Vertec gefunden werden.");
            }

            if (!preparedActivity.ActivityUserId.HasValue && config.DisableNecessaryRecognizedUser == false)
            {
                canBeProcessed = false;
                invalidMessages.Add("Es konnte kein Benutzer zu den mitgelieferten Emailadressen in Vertec gefunden werden.");
            }

            // The recipient check is switched off by the same setting as the contact check.
            if (preparedActivity.ActivityEmailRecipients.Count == 0 && config.DisableNecessaryRecognizedAddress == false)
            {
                canBeProcessed = false;
                invalidMessages.Add("Es konnte keine Emailadresse in Vertec identifiziert werden.");
            }

            preparedActivity.MailCanBeProcessed = canBeProcessed;
            // Replaces the empty list from the constructor with the messages gathered above.
            preparedActivity.InvalidMessages = invalidMessages;

            return preparedActivity;
        }



        #region Parsing of whole Block of PostParts

        private RecognizerResult ParseConfigurableRecognizers(Connector vertecConnector, ConfigData config, String textToParse, ILoggingService loggingService)
        {
            List<string> invalids = new List<string>();

            var prefIdx = textToParse.IndexOf(config.RecognizePrefixMarkerChars);

            if (prefIdx == -1)
            {
                var validResult = new RecognizerResult(textToParse, invalids);
                return validResult;
            }

            // The suffix is searched only after the end of the prefix, and only the first
            // prefix/suffix pair is evaluated. With either marker missing, the text is returned
            // unchanged with no messages. Example with prefix "[[", suffix "]]" and split char
            // ";": "Hi [[4711; DEV]] there" gives the parts "4711" and "DEV". With
            // RemoveRecognizerBlock set, the text becomes "Hi  there".
            var suffIdx = textToParse.IndexOf(config.RecognizeSuffixMarkerChars, prefIdx + config.RecognizePrefixMarkerChars.Length);

            if (suffIdx == -1)
            {
                var validResult = new RecognizerResult(textToParse, invalids);
                return validResult;
            }

            var parsePart = textToParse.Substring(prefIdx + config.RecognizePrefixMarkerChars.Length, suffIdx - prefIdx - config.RecognizePrefixMarkerChars.Length);

            var parts = parsePart.Split(config.RecognizePrefixSplitChar.ToCharArray());

            Int32 i = 0;
            // Part i is handled by config.Recognizer[i]. Parts beyond the configured slots are
            // ignored, and the index still advances over skipped slots. A project slot placed
            // before a phase slot restricts the phase search to that project.
            foreach (var part in parts)
            {
                var partTrimmed = part.Trim();

                // A slot left at "keine Auswahl" (0) recognizes nothing.
                if (i < config.Recognizer.Count && config.Recognizer[i].RecognizerField != 0)
                {
                    var recog = config.Recognizer[i];
                    invalids.AddRange(RecognizeRecognizerBlock(partTrimmed, recog, vertecConnector, loggingService));
                }
                i++;
            }

            if (config.RemoveRecognizerBlock)
            {
                textToParse = textToParse.Substring(0, prefIdx) + textToParse.Substring(suffIdx + config.RecognizeSuffixMarkerChars.Length);
            }

            var result = new RecognizerResult(textToParse, invalids);

            return result;
        }

        /// <summary>
        /// A miss is logged at Debug and only becomes a message when ThrowErrorOnNotFound is set. A
        /// hit overwrites whatever ParseSubject or an earlier slot stored. An unknown field type
        /// throws instead of returning.
        /// </summary>
        List<string> RecognizeRecognizerBlock(string toRecog, Recognizer assocRecog, Connector vertecConnector, ILoggingService loggingService)
        {
            List<string> invalids = new List<string>();

            switch (assocRecog.RecognizerField)
            {
                case RecognizerField.ProjectNumber:

                    var projectByNumberId = GetProjectIdByProjectNumber(vertecConnector, toRecog,assocRecog.RecognizerFindMode);
                    if (projectByNumberId != null)
                    {
                        ActivityProjectId = projectByNumberId;
                        PositiveMessageInfo.ActivityProjectName = GetProjectCodeById(vertecConnector, this.ActivityProjectId);
                        break;
                    }

                    loggingService.Log(LogSeverity.Debug, "String '" + toRecog + "' not recognized as a known project number.");

                    if (assocRecog.ThrowErrorOnNotFound)
                        invalids.Add("Projekt per Projektnummer nicht erkannt.");

                    break;

                case RecognizerField.ProjectCode:

                    var projectByCodeId = GetProjectIdByProjectCode(vertecConnector, toRecog, assocRecog.RecognizerFindMode);
                    if (projectByCodeId != null)
                    {
                        this.ActivityProjectId = projectByCodeId;
                        PositiveMessageInfo.ActivityProjectName = GetProjectCodeById(vertecConnector, this.ActivityProjectId);
                        break;
                    }

                    loggingService.Log(LogSeverity.Debug, "String '" + toRecog + "' not recognized as a known project code.");

                    if (assocRecog.ThrowErrorOnNotFound)
                        invalids.Add("Projekt per Projektcode nicht erkannt.");

                    break;

                case RecognizerField.PhaseCode:

                    var phaseByCodeId = GetPhaseIdByPhaseCode(vertecConnector, toRecog, assocRecog.RecognizerFindMode);
                    if (phaseByCodeId != null)
                    {
                        this.ActivityPhaseId = phaseByCodeId;
                        // The phase name shown is the text as written in the block, not the code
                        // stored in Vertec.
                        PositiveMessageInfo.ActivityProjectPhaseName = toRecog;
                        break;
                    }

                    loggingService.Log(LogSeverity.Debug, "String '" + toRecog + "' not recognized as a known project phase code.");

                    if (assocRecog.ThrowErrorOnNotFound)
                        invalids.Add("Projektphase per Code nicht erkannt.");

                    break;

                case RecognizerField.ResponsibleUser:

                    var userByKuerzelId = GetUserByKuerzel(vertecConnector, toRecog);
                    if (userByKuerzelId != null)
                    {
                        this.ActivityUserId = userByKuerzelId;
                        PositiveMessageInfo.ActivityResponsibleUserName = GetUsernameById(vertecConnector, ActivityUserId);
                        break;
                    }

                    loggingService.Log(LogSeverity.Debug, "String '" + toRecog + "' not recognized as a known user.");

                    if (assocRecog.ThrowErrorOnNotFound)
                        invalids.Add("Bearbeiter per Kürzel nicht erkannt.");

                    break;

                case RecognizerField.DurationInMin:

                    long durationDays;
                    if (Int64.TryParse(toRecog, out durationDays))
                    {
                        // The parsed integer is added as days to the current time, and a negative
                        // value gives a date in the past. Any duration clears ActivityDone,
                        // overriding config.MarkAsDone.
                        this.ActivityDoneUntil = DateTime.Now.AddDays(durationDays);
                        this.ActivityDone = false;
                        break;
                    }

                    loggingService.Log(LogSeverity.Debug, "String '" + toRecog + "' not recognized as a duration integer.");

                    if (assocRecog.ThrowErrorOnNotFound)
                        invalids.Add("Dauer als Zahl nicht erkannt.");
                    break;

                default:
                    throw new GeneralVertecException("Unknown configured RecognizerField-Type.");
            }

            return invalids;
        }

        #endregion

        #region Static Helper Functions

        public static string ExtractEmail(string sender)
        {
            //Extracts the address from a sender like: username <email>

            if (sender.Contains("<"))
            {
                int pos = sender.IndexOf("<");

                if (pos > -1)
                {
                    int pos2 = sender.IndexOf(">", pos);
                    if (pos2 > -1)
                    {
                        return sender.Substring(pos + 1, pos2 - pos - 1);
                    }

                    return sender;
                }
                return sender;
            }

            return sender;
        }

        #endregion

        #region Access Vertec

        /// <summary>
        /// Recipients, original recipients and sender are resolved separately. The sender is first
        /// reduced to its bare address.
        /// </summary>
        private UsedEmailAddressesInfoBlock SearchVertecObjectsForAllMailAddresses(Connector vertecConnector, MailBoxMail mail, ILoggingService loggingService)
        {
            var result = new UsedEmailAddressesInfoBlock()
            {
                Recipients = IdentifyEmailAddresses(vertecConnector,mail.Recipients, loggingService),
                OriginalRecipients = IdentifyEmailAddresses(vertecConnector,mail.OriginalRecipients, loggingService),
                Sender = IdentifyEmailAddresses(vertecConnector,new List<string>() { ExtractEmail(mail.Sender) }, loggingService)
            };

            return result;
        }

        private static List<Recipient> IdentifyEmailAddresses(Connector vertecConnector, List<string> emailAddresses, ILoggingService loggingService)
        {
            var result = new List<Recipient>();

            // Duplicates are removed before trimming and with case-sensitive comparison. Entries
            // that differ only in whitespace or case are therefore looked up separately. Input
            // order is kept, which matters because callers take First().
            foreach (var email in emailAddresses.Distinct())
            {
                var address = email.Trim();

                loggingService.Log(LogSeverity.Debug, "Trying to identify email '" + address + "'.");

                // A user match takes precedence, so a contact is only searched for when no user
                // has this address. Unmatched addresses are logged and left out.
                var vertecUser = GetUserByEmailAddress(vertecConnector, address);
                if (vertecUser != null)
                {
                    loggingService.Log(LogSeverity.Debug, String.Format("Email '{0}' identified as user with id '{1}'.", address, vertecUser.ObjectId));
                    result.Add(new Recipient(address) { ObjectId = vertecUser.ObjectId, RecipientType = RecipientType.VertecUser, NameFromVertec = vertecUser.Name } );
                }

                if (vertecUser == null)
                {
                    var vertecContact = GetContactByEmailAddress(vertecConnector, address);
                    if (vertecContact != null)
                    {
                        loggingService.Log(LogSeverity.Debug, String.Format("Email '{0}' identified as contact with id '{1}'.", address, vertecContact.ObjectId));
                        var item = new Recipient(address) { ObjectId = vertecContact.ObjectId, RecipientType = RecipientType.VertecAddress, NameFromVertec = vertecContact.Name };
                        result.Add(item);
                    }
                    else
                    {
                        loggingService.Log(LogSeverity.Debug, "Email '" + address + "' could not be identified.");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Expected subject form: "number:user:days // title". Example: "4711:ab:5 // Offer" gives
        /// project number "4711", a user whose name contains "ab", done-until now plus 5 days, and
        /// title "Offer". Only the first "//" splits. Without it, or with RecognizeProject off, the
        /// whole untrimmed subject becomes the title.
        /// </summary>
        private void ParseSubject(Connector vertecConnector, ConfigData config,  string subject)
        {

            //es muss
            //  enthalten sein
            //  und
            //  der activitytitle entspricht dann nur den teil nach //

            if (!config.RecognizeProject | !subject.Contains("//"))
            {
                this.ActivityTitle = subject;
                return;
            }


            var splitpos = subject.IndexOf("//");

            var firstPart = subject.Substring(0, splitpos);
            var secondPart = subject.Substring(splitpos + 2);

            ActivityTitle = secondPart.Trim();

            var allTokens = firstPart.Split(':');

            if (allTokens.Length >= 1)
            {
                var projectNumber = allTokens[0].Trim();

                // Uses the default exact match, independent of the recognizer find mode.
                var preparedActivityProjectId = GetProjectIdByProjectNumber(vertecConnector, projectNumber);

                if (preparedActivityProjectId != null)
                {
                    this.ActivityProjectId = preparedActivityProjectId;
                    PositiveMessageInfo.ActivityProjectName = GetProjectCodeById(vertecConnector, this.ActivityProjectId);
                }
            }

            if (allTokens.Length >= 2)
            {
                var userName = allTokens[1].Trim();

                var preparedUserId = GetUserBySubstring(vertecConnector, userName);

                if (preparedUserId != null)
                {
                    this.ActivityUserId = preparedUserId;
                    PositiveMessageInfo.ActivityResponsibleUserName = GetUsernameById(vertecConnector, ActivityUserId);
                }
            }

            if (allTokens.Length >= 3)
            {
                var durationText = allTokens[2].Trim();

                long durationDays;
                if (Int64.TryParse(durationText, out durationDays))
                {
                    ActivityDoneUntil = DateTime.Now.AddDays(durationDays);
                    ActivityDone = false;
                }
            }


        }

        /// <summary>
        /// Apostrophes are removed because the value is placed inside a quoted OCL literal. The "%"
        /// wildcards make this a case-insensitive containment match, and the first hit is returned.
        /// </summary>
        private long? GetUserBySubstring(Connector vertecConnector, string userName)
        {
            userName = userName.Replace("'", String.Empty);

            var userQueryResult = vertecConnector.Query()
                .SetOcl("Projektbearbeiter.allInstances->select(asString.toLower->sqllike('%" + userName.ToLowerInvariant() + "%'))->first")
                .AcceptAllVertecTypesInResult()
                .Execute();

            if (userQueryResult.Results.Count > 0)
            {
                return userQueryResult.Results[0].ObjectId;
            }

            return null;
        }

        /// <summary>
        /// Exact case-insensitive match on the abbreviation. Ordering by bold_id makes the lowest
        /// id win when several users match.
        /// </summary>
        private long? GetUserByKuerzel(Connector vertecConnector, string kuerzel)
        {
            kuerzel = kuerzel.Replace("'", String.Empty);

            var userQueryResult = vertecConnector.Query()
                .SetOcl("Projektbearbeiter")
                .UseSqlOrderBy("bold_id")
                .UseSqlWhere("upper(kuerzel)='" + kuerzel.ToUpperInvariant() + "'")
                .AcceptAllVertecTypesInResult()
                .Execute();

            if (userQueryResult.Results.Count > 0)
            {
                return userQueryResult.Results[0].ObjectId;
            }

            return null;
        }

        /// <summary>
        /// IsEqual compares the whole number case-insensitively, while Contains matches any number
        /// containing the text. Several hits resolve to the lowest bold_id, and an unknown mode
        /// throws.
        /// </summary>
        private long? GetProjectIdByProjectNumber(Connector vertecConnector, String projectNumberString, RecognizerFindMode findMode = RecognizerFindMode.IsEqual)
        {
            projectNumberString = projectNumberString.Replace("'", String.Empty);

            var projectQuery = vertecConnector.Query();

            projectQuery = projectQuery.SetOcl("Projekt");
            projectQuery = projectQuery.UseSqlOrderBy("bold_id");

            switch (findMode)
            {
                case RecognizerFindMode.IsEqual:
                    projectQuery = projectQuery.UseSqlWhere("upper(projektnummer)='" + projectNumberString.ToUpperInvariant() + "'");
                    break;
                case RecognizerFindMode.Contains:
                    projectQuery = projectQuery.UseSqlWhere("upper(projektnummer) like '%" + projectNumberString.ToUpperInvariant() + "%'");
                    break;
                default:
                    throw new GeneralVertecException("Unknown RecognizerFindMode in GetProjectIdByProjectNumber.");
            }

            VertecQueryResult queryResult = projectQuery.AcceptAllVertecTypesInResult().Execute();

            if (queryResult.Results.Count > 0)
            {
                return queryResult.Results[0].ObjectId;
            }

            return null;
        }

        private long? GetProjectIdByProjectCode(Connector vertecConnector, string projectCode, RecognizerFindMode findMode = RecognizerFindMode.IsEqual)
        {
            projectCode = projectCode.Replace("'", String.Empty);

            var projectQuery = vertecConnector.Query();

            projectQuery = projectQuery.SetOcl("Projekt");
            projectQuery = projectQuery.UseSqlOrderBy("bold_id");

            switch (findMode)
            {
                case RecognizerFindMode.IsEqual:
                    projectQuery = projectQuery.UseSqlWhere("upper(code)='" + projectCode.ToUpperInvariant() + "'");
                    break;
                case RecognizerFindMode.Contains:
                    projectQuery = projectQuery.UseSqlWhere("upper(code) like '%" + projectCode.ToUpperInvariant() + "%'");
                    break;
                default:
                    throw new GeneralVertecException("Unknown RecognizerFindMode in GetProjectIdByProjectCode.");
            }

            VertecQueryResult queryResult = projectQuery.AcceptAllVertecTypesInResult().Execute();

            if (queryResult.Results.Count > 0)
            {
                return queryResult.Results[0].ObjectId;
            }

            return null;
        }

        private long? GetPhaseIdByPhaseCode(Connector vertecConnector, string projectCode, RecognizerFindMode findMode = RecognizerFindMode.IsEqual)
        {
            projectCode = projectCode.Replace("'", String.Empty);

            var projectQuery = vertecConnector.Query();

            projectQuery = projectQuery.SetOcl("ProjektPhase");
            projectQuery = projectQuery.UseSqlOrderBy("bold_id");

            switch (findMode)
            {
                case RecognizerFindMode.IsEqual:
                    
                    // Once a project is known, from the subject or an earlier slot, the phase must
                    // belong to it.
                    if (this.ActivityProjectId == null)
                        projectQuery = projectQuery.UseSqlWhere("upper(code)='" + projectCode.ToUpperInvariant() + "'");
                    else
                        projectQuery = projectQuery.UseSqlWhere(String.Format("upper(code)='{0}' AND projekt={1}", projectCode.ToUpperInvariant(), this.ActivityProjectId));
                    break;
                
                case RecognizerFindMode.Contains:
                    
                    if (this.ActivityProjectId == null)
                        projectQuery = projectQuery.UseSqlWhere("upper(code) like '%" + projectCode.ToUpperInvariant() + "%' or upper(code)='" + projectCode.ToUpperInvariant() + "'");
                    else
                        projectQuery = projectQuery.UseSqlWhere(String.Format("upper(code) like '%{0}%' AND projekt={1}", projectCode.ToUpperInvariant(), this.ActivityProjectId));
                    
                    break;

                default:
                    throw new GeneralVertecException("Unknown RecognizerFindMode in GetProjectIdByProjectCode.");
            }


            VertecQueryResult queryResult = projectQuery.AcceptAllVertecTypesInResult().Execute();

            if (queryResult.Results.Count > 0)
            {
                return queryResult.Results[0].ObjectId;
            }

            return null;
        }

        /// <summary>
        /// Kontakt is tried before Firma. Null is returned when the id is null or neither type
        /// matches.
        /// </summary>
        private static string GetContactNameById(Connector vertecConnector, long? contactId)
        {
            if (!contactId.HasValue)
                return null;

            //Suche AdresseintragId
            VertecQueryResult adresseEintragQueryResult = vertecConnector.Query()
                .SetOcl(String.Format("Kontakt.allInstances->select(boldid={0})->first", contactId))
                .AcceptAllVertecTypesInResult()
                .AddExpression("asString", VertecFieldType.String, "asString")
                .Execute();

            if (adresseEintragQueryResult.Results.Count > 0)
            {
                return adresseEintragQueryResult.Results[0]["asString"];
            }

            VertecQueryResult adresseEintragQueryResult2 = vertecConnector.Query()
                .SetOcl(String.Format("Firma.allInstances->select(boldid={0})->first", contactId))
                .AcceptAllVertecTypesInResult()
                .AddExpression("asString", VertecFieldType.String, "asString")
                .Execute();

            if (adresseEintragQueryResult2.Results.Count > 0)
            {
                return adresseEintragQueryResult2.Results[0]["asString"];
            }

            return null;
        }

        private static string GetUsernameById(Connector vertecConnector, long? activityUserId)
        {
            if (!activityUserId.HasValue)
                return null;

            VertecQueryResult queryResult = vertecConnector.Query()
                .UseBaseObjectId(activityUserId.Value)
                .AddField("name", VertecFieldType.String)
                .AcceptAllVertecTypesInResult()
                .Execute();

            if (queryResult.Results.Count > 0)
            {
                return queryResult.Results[0]["Name"];
            }

            return null;
        }

        private string GetProjectCodeById(Connector vertecConnector, long? activityProjectId)
        {
            if (!activityProjectId.HasValue)
                return null;

            VertecQueryResult queryResult = vertecConnector.Query()
                .SetOcl("Projekt")
                .UseSqlOrderBy("bold_id")
                .UseSqlWhere(String.Format("bold_id={0}", activityProjectId))
                .AcceptAllVertecTypesInResult()
                .AddField("code", VertecFieldType.String)
                .Execute();

            if (queryResult.Results.Count > 0)
            {
                return queryResult.Results[0]["Code"];
            }

            return null;
        }

        /// <summary>
        /// Matches the user's email field case-insensitively and picks the lowest bold_id. The
        /// display name is taken from asString.
        /// </summary>
        private static VertecUser GetUserByEmailAddress(Connector vertecConnector, String address)
        {
            address = address.Replace("'", String.Empty);

            var emailSearchquery = vertecConnector.Query()
                .SetOcl("Projektbearbeiter")
                .UseSqlOrderBy("bold_id")
                .UseSqlWhere("upper(briefEMail)='" + address.ToUpperInvariant() + "'")
                .AcceptAllVertecTypesInResult()
                .AddExpression("asString", VertecFieldType.String, "asString")
                .Execute();

            if (emailSearchquery.Results.Count > 0)
            {
                var person = new VertecUser();
                person.ObjectId = emailSearchquery.Results[0].ObjectId.Value;
                person.Name = emailSearchquery.Results[0]["asString"];

                return person;
            }

            return null;
        }

        /// <summary>
        /// Only communication entries of the email type are searched. Hits whose entry is a Person
        /// or Kontakt are preferred, otherwise the first hit is used. The returned id is that of
        /// the address entry, not of the communication entry.
        /// </summary>
        private static VertecAddress GetContactByEmailAddress(Connector vertecConnector, string address)
        {
            address = address.Replace("'", String.Empty);

            var result = vertecConnector.Query()
                .SetOcl("KommMittel")
                .UseSqlWhere("upper(zieladresse)='" + address.ToUpperInvariant() + "' and typ in (select bold_id FROM KOMMMITTELTYP WHERE INTERNERTYP='E')")
                .UseSqlOrderBy("bold_id")
                .AcceptAllVertecTypesInResult()
                .AddExpression("asString", VertecFieldType.String, "eintrag.asString")
                .AddExpression("adresseintrag", VertecFieldType.Integer, "eintrag.oclAsType(Adresseintrag).boldid")
                .AddExpression("ispersonorkontakt", VertecFieldType.Boolean, "(eintrag.oclIsTypeOf(Person)) or (eintrag.oclIsTypeOf(Kontakt))")
                .Execute();

            if (result.Results.Count > 0)
            {
                //Suche Ergebnis welches auch Boolean true ist

                var positiveResults = result.Results.Where(x => x.Values.Exists(y => y.Name == "ispersonorkontakt" && y.Value)).ToList();

                if (positiveResults.Count() > 0)
                {
                    return new VertecAddress() { ObjectId = (long)positiveResults[0]["adresseintrag"], Name = positiveResults[0]["asString"] };
                }

                return new VertecAddress() { ObjectId = (long)result.Results[0]["adresseintrag"], Name = result.Results[0]["asString"] };
            }

            return null;
        }

        private static void IdentifyActivityType(Connector vertecConnector, ConfigData config, PreparedActivity preparedActivity)
        {
            // This writes the stripped name back into the shared config, so the change persists
            // for later mails.
            config.ActivityType = config.ActivityType.Replace("'", String.Empty);
            // The activity type name is matched case-insensitively, and the first match is used.
            var activityQuery = vertecConnector.Query()
                .SetOcl("AktivitaetsTyp.allInstances->select(bezeichnung.toLower='" + config.ActivityType.ToLowerInvariant() + "')->first")
                .AcceptAllVertecTypesInResult()
                .Execute();

            if (activityQuery.Results.Count > 0)
            {
                preparedActivity.ActivityTypeId = activityQuery.Results[0].ObjectId.Value;
            }
            else
            {
                throw new GeneralVertecException("ActivityType with name '" + config.ActivityType + "' not found in Vertec");
            }
        }

        #endregion
    }
}
