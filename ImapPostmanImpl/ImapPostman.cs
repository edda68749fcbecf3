/*
 * Moves mails from a mailbox into Vertec as activity records, one mail at a time. The constructor
 * chooses an IMAP or Graph mailbox connector. DeliverMailsToVertec then reads the configuration,
 * fetches all mails and builds a Vertec connector. For each mail it optionally loads the raw EML
 * into memory, prepares the activity and creates it, then deletes the mail, moves it or reports it
 * to the sender. CreateActivity writes the activity and, depending on flags, stores the EML as
 * content or document data, or copies it to the activity's document path after running a
 * configured shell script. Each outcome is recorded for pay-per-use in the data store and can be
 * reported to the sender by HTML mail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using talriVel.ImapDropBox.MailBoxConnectorImpl;
using talriVel.ImapDropBox.Shared;
using talriVel.VertecXmlConnector;


namespace ImapPostmanImpl
{
	public class ImapPostman : IImapPostman
	{
		private ILoggingService _loggingService;
		private IDataStore _dataStore;
		/// <summary>
		/// Chosen once in the constructor from the access mode, while every other method reads the
		/// configuration again per call, so a changed access mode only takes effect for a new
		/// instance.
		/// </summary>
		private IMailBoxConnector _mailBoxConnector;

		/// <summary>
		/// Only the Imap and GraphApi access modes assign a connector here; both connectors get the
		/// same data store and logger.
		/// </summary>
		public ImapPostman(ILoggingService loggingService, IDataStore dataStore)
		{
			this._loggingService = loggingService;
			this._dataStore = dataStore;

			ConfigData config = this._dataStore.RetrieveConfiguration();

			if (config.AccessMode == AccessMode.Imap)
			{
				this._mailBoxConnector = new MailBoxConnectorImap(this._dataStore, this._loggingService);
			}

			if (config.AccessMode == AccessMode.GraphApi)
			{
				this._mailBoxConnector = new MailBoxConnectorGraph(this._dataStore, this._loggingService);
			}
		}


		/// <summary>
		/// Mails are handled strictly one after another over a single Vertec connector built for
		/// this run; the mail sequence is enumerated once for the count in the log and again by the
		/// loop.
		/// </summary>
		public void DeliverMailsToVertec()
		{
			ConfigData config = this._dataStore.RetrieveConfiguration();
			IEnumerable<MailBoxMail> mails = this._mailBoxConnector.GetMails();

			this._loggingService.Log(LogSeverity.Information, string.Format("{0} E-Mails im Postfach gefunden.", mails.Count()));

			Connector vertecConnector = this.GetVertecConnection(config);

			foreach (MailBoxMail mail in mails)
			{
				try
				{
					// A stream is created for every mail even when neither attach flag is set, so
					// CreateActivity always receives one, empty in that case.
					using (MemoryStream emailAsEml = new MemoryStream())
					{
						if (config.AttachEml || config.AttachEmlInContentField)
						{
							this.GetMailAsEml(mail, emailAsEml);
						}

						PreparedActivity activity = PreparedActivity.PrepareActivity(vertecConnector, mail, config, this._loggingService);
						this._loggingService.LogObject(LogSeverity.Debug, "This is the 'prepared activity'", activity);

						if (activity.MailCanBeProcessed)
						{
							try
							{
								// The mail is deleted only after the activity was created. An
								// exception from any of these four calls, including one raised
								// after creation, goes to the catch below, which then treats the
								// mail as failed.
								long activityId = this.CreateActivity(vertecConnector, activity, emailAsEml, config.AttachEml, config.AttachEmlInContentField, config.IsPost66LoginUsed());
								this.DeleteMail(mail);
								this.RememberMailForPayPerUse(activityId, true);
								this.SendInfoMessageToSender(mail, config, activity, true, activityId);
							}
							catch (Exception ex)
							{
								this._loggingService.Log(LogSeverity.Error, "Exception while processing message with the subject '" + mail.Subject + "'", ex);
								// On failure the configured ErrorMode decides between deleting the
								// mail and moving it to the error folder, and the pay-per-use
								// record gets no activity id.
								if (config.ErrorMode == ErrorMode.Delete)
								{
									this.DeleteMail(mail);
								}
								else
								{
									this.MoveToErrorFolder(mail);
								}

								this.RememberMailForPayPerUse(null, false);
								this.SendInfoMessageToSender(mail, config, activity, false, null);
							}
						}
						else
						{
							// Mails that preparation rejects take the same delete-or-move path as
							// mails whose creation threw, and the sender's notice lists the
							// invalid messages.
							if (config.ErrorMode == ErrorMode.Delete)
							{
								this.DeleteMail(mail);
							}
							else
							{
								this.MoveToErrorFolder(mail);
							}
							this.RememberMailForPayPerUse(null, false);
							this.SendInfoMessageToSender(mail, config, activity, false, null);
						}
					}
				}
				catch (Exception ex)
				{
					// This outer catch keeps one broken mail from stopping the remaining ones. A
					// mail whose EML download or preparation throws lands here and is neither
					// deleted nor moved by this method.
					this._loggingService.Log(LogSeverity.Error, "Exception while processing message with the subject '" + mail.Subject + "'", ex);
				}
			}
		}

		/// <summary>
		/// Builds a new connector on every call. Unicode installations use the server URLs as they
		/// are, while the other kind converts request encoding and uses code page 28591.
		/// </summary>
		Connector GetVertecConnection(ConfigData config)
		{
			Connector vertecConnector;
			if (config.VertecIsUnicode)
			{
				vertecConnector = new Connector(VertecVersion.Unicode)
					.UseVertecXmlServerUrl(config.UrlXmlServer)
					.UseVertecXmlServerAuthUrl(config.UrlXmlAuthServer);
			}
			else
			{
				vertecConnector = new Connector(VertecVersion.NonUnicode)
					.ConvertRequestEncodingBeforeSendingToVertec(true)
					.UseVertecXmlServerUrl(config.UrlXmlServer)
					.UseVertecXmlServerAuthUrl(config.UrlXmlAuthServer)
					.UseVertecEncoding(28591);
			}

			// With a Post66 login the value stored as the user password is sent as an API token;
			// otherwise user name and password authenticate.
			if (!config.IsPost66LoginUsed())
			{
				vertecConnector = vertecConnector.AuthenticateWith(config.VertecUserName, config.VertecUserPassword);
			}
			else
			{
				vertecConnector = vertecConnector.UseApiToken(config.VertecUserPassword);
			}

			if (config.IgnoreXmlServerCertificate)
			{
				vertecConnector = vertecConnector.AcceptUnsafeSslCertificate();
			}

			return vertecConnector;
		}

		/// <summary>
		/// Asks Vertec for the first TimSession and reads its licUsercount field, and the dynamic
		/// value is converted to long on return. An empty result makes Results[0] throw, and that
		/// exception reaches the caller.
		/// </summary>
		public long GetActiveVertecUsers()
		{
			ConfigData config = this._dataStore.RetrieveConfiguration();
			Connector vertecConnector = this.GetVertecConnection(config);

			VertecQueryResult queryResult = vertecConnector.Query()
				.SetOcl("TimSession.allInstances->first")
				.AddField("licUsercount", VertecFieldType.Integer)
				.AddExpression("objid", VertecFieldType.Integer, "boldid")
				.AcceptAllVertecTypesInResult()
				.Execute();

			dynamic userCount = queryResult.Results[0]["licUsercount"];
			return userCount;
		}

		/// <summary>
		/// Subject and HTML body are built before the send flags are checked, so the flags only
		/// decide whether the notice goes out. Any exception, in building or sending, is logged and
		/// swallowed, so a failed notice never changes how the mail itself was handled.
		/// </summary>
		void SendInfoMessageToSender(MailBoxMail mail, ConfigData config, PreparedActivity preparedActivity, bool successful, long? createdActivityId)
		{
			try
			{
				string status = successful ? "Positive" : "Negative";

				string subject;
				string message;
				if (successful)
				{
					subject = "talriVel OfficeConnector: Ihre Nachricht wurde erfolgreich als Aktivität abgelegt";
					message = this.GetPositiveEmailMessage(preparedActivity, createdActivityId);
				}
				else
				{
					subject = "talriVel OfficeConnector: Ihre Nachricht konnte leider nicht erfolgreich als Aktivität abgelegt werden";
					message = "Ihre Nachricht mit dem Betreff '" + WebUtility.HtmlEncode(preparedActivity.ActivityTitle) + "' konnte leider nicht erfolgreich abgelegt werden." +
						Environment.NewLine +
						"Fehlergründe:" + Environment.NewLine + this.AsHtmlList(preparedActivity.InvalidMessages);
				}

				if (!config.SendMailOnSuccess && successful)
				{
					return;
				}

				if (!config.SendMailOnError && !successful)
				{
					return;
				}

				// The notice goes from the configured mailbox address to the address extracted
				// from the original sender field.
				this._mailBoxConnector.SendMessage(PreparedActivity.ExtractEmail(mail.Sender), config.ImapEmailAddress, subject, message);
				this._loggingService.Log(LogSeverity.Information, status + " Benachrichtigung über Ablage an den Ablage-Absender '" + mail.Sender + "' geschickt.");
			}
			catch (Exception ex)
			{
				this._loggingService.Log(LogSeverity.Error, "Fehler beim Senden einer Nachricht an den Ablage-Absender", ex);
			}
		}

		string GetPositiveEmailMessage(PreparedActivity preparedActivity, long? createdActivityId)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Ihre Nachricht mit dem Betreff '" + WebUtility.HtmlEncode(preparedActivity.ActivityTitle) + "' wurde erfolgreich als Aktivität abgelegt.");
			sb.Append("<br/>");
			string url = string.Format("vertec://{0}", createdActivityId);
			sb.Append("Ihre <a href='" + url + "'>Aktivität</a> wurde mit folgenden Objekten verknüpft:<br/><br/>");
			sb.Append("<ul>");
			if (preparedActivity.ContactId.HasValue)
			{
				if (preparedActivity.PositiveMessageInfo.ActivityContactName != null)
				{
					sb.Append("<li>");
					string url2 = string.Format("vertec://{0}", preparedActivity.ContactId);
					sb.Append("Adresseintrag '<a href='" + url2 + "'>" + WebUtility.HtmlEncode(preparedActivity.PositiveMessageInfo.ActivityContactName) + "</a>'");
					sb.Append("</li>");
				}
			}

			if (preparedActivity.ActivityProjectId.HasValue)
			{
				if (preparedActivity.PositiveMessageInfo.ActivityProjectName != null)
				{
					sb.Append("<li>");
					string url2 = string.Format("vertec://{0}", preparedActivity.ActivityProjectId);
					sb.Append("Projekt '<a href='" + url2 + "'>" + WebUtility.HtmlEncode(preparedActivity.PositiveMessageInfo.ActivityProjectName) + "</a>'");
					sb.Append("</li>");
				}
			}

			if (preparedActivity.ActivityPhaseId.HasValue)
			{
				if (preparedActivity.PositiveMessageInfo.ActivityProjectPhaseName != null)
				{
					sb.Append("<li>");
					string url2 = string.Format("vertec://{0}", preparedActivity.ActivityPhaseId);
					sb.Append("Projektphase '<a href='" + url2 + "'>" + WebUtility.HtmlEncode(preparedActivity.PositiveMessageInfo.ActivityProjectPhaseName) + "</a>'");
					sb.Append("</li>");
				}
			}

			if (preparedActivity.ActivityUserId.HasValue)
			{
				if (preparedActivity.PositiveMessageInfo.ActivityResponsibleUserName != null)
				{
					sb.Append("<li>");
					string url2 = string.Format("vertec://{0}", preparedActivity.ActivityUserId);
					sb.Append("Bearbeiter '<a href='" + url2 + "'>" + WebUtility.HtmlEncode(preparedActivity.PositiveMessageInfo.ActivityResponsibleUserName) + "</a>'");
					sb.Append("</li>");
				}
			}

			sb.Append("</ul>");

			return sb.ToString();
		}

		/// <summary>
		/// Each message is HTML-encoded into its own list item; an empty list gives just
		/// "&lt;ul&gt;&lt;/ul&gt;".
		/// </summary>
		string AsHtmlList(List<string> messages)
		{
			StringBuilder result = new StringBuilder();

			result.Append("<ul>");

			foreach (string msg in messages)
			{
				result.Append("<li>").Append(WebUtility.HtmlEncode(msg)).Append("</li>");
			}

			result.Append("</ul>");

			return result.ToString();
		}

		void MoveToErrorFolder(MailBoxMail mail)
		{
			this._mailBoxConnector.MoveMailToErrorFolder(mail, mail.Subject);
		}

		void DeleteMail(MailBoxMail mail)
		{
			this._mailBoxConnector.DeleteMail(mail, mail.Subject);
		}

		/// <summary>
		/// Returns the id of the new activity or throws when Vertec returns no object. The EML
		/// stream may be read twice, once as text for the content field or document data and once
		/// as bytes for the file copy, so its position is reset before each read.
		/// </summary>
		long CreateActivity(Connector vertecConnector, PreparedActivity preparedActivity, MemoryStream emailAsEml, bool copyEml, bool saveEmlInVertecContent, bool IsPost66LoginUsed)
		{
			vertecConnector.UseLogger(new XmlConnectorLogger());

			// The reader starts at the current stream position, so the stream is rewound after the
			// mailbox connector has written into it.
			emailAsEml.Position = 0;
			// Disposing this reader at the end also disposes the EML stream, so nothing may use
			// that stream after this method returns.
			using (StreamReader reader = new StreamReader(emailAsEml))
			{
				// Every field the create request may carry is declared up front, while values
				// below are added only when present, so some declared fields can stay without a
				// value.
				VertecCreateOrUpdate createData = vertecConnector.Create()
					.AddField("datum", VertecFieldType.DateTime)
					.AddField("termin", VertecFieldType.DateTime)
					.AddField("projekt", VertecFieldType.ObjectReference)
					.AddField("phase", VertecFieldType.ObjectReference)
					.AddField("titel", VertecFieldType.String)
					.AddField("text", VertecFieldType.String)
					.AddField("kontaktart", VertecFieldType.Integer)
					.AddField("typ", VertecFieldType.ObjectReference)
					.AddField("adresseintrag", VertecFieldType.ObjectReference)
					.AddField("erledigt", VertecFieldType.Boolean)
					.AddField("emailOutgoing", VertecFieldType.Boolean)
					.AddField("emailRecipients", VertecFieldType.String)
					.AddField("emailSender", VertecFieldType.String)
					.AddField("dateandtime", VertecFieldType.String)
					.AddField("erfasser", VertecFieldType.ObjectReference)
					.AddField("zustaendig", VertecFieldType.ObjectReference)
					.AddField("eintraege", VertecFieldType.ObjectReference)
					.AddField("content", VertecFieldType.Text)
					.AddField("documentSize", VertecFieldType.Integer)
					.AddField("documentFullName", VertecFieldType.String)
					.AddField("documentmodifiedon", VertecFieldType.String)
					.AddField("messageid", VertecFieldType.String)
					.AddField("conversationid", VertecFieldType.String);

				VertecObject activity = new VertecObject(vertecConnector, "aktivitaet");
				activity.Values.Add(new VertecValue("datum", preparedActivity.ActivityDate, vertecConnector));
				activity.Values.Add(new VertecValue("kontaktart", 1, vertecConnector));

				if (preparedActivity.ActivityDoneUntil.HasValue)
				{
					activity.Values.Add(new VertecValue("termin", preparedActivity.ActivityDoneUntil, vertecConnector));
				}

				if (preparedActivity.ActivityProjectId.HasValue)
				{
					activity.Values.Add(new VertecValue("projekt", preparedActivity.ActivityProjectId, vertecConnector));
				}

				if (preparedActivity.ActivityPhaseId.HasValue)
				{
					activity.Values.Add(new VertecValue("phase", preparedActivity.ActivityPhaseId, vertecConnector));
				}

				if (preparedActivity.ActivityCreateUserId.HasValue)
				{
					activity.Values.Add(new VertecValue("erfasser", preparedActivity.ActivityCreateUserId, vertecConnector));
				}

				activity.Values.Add(new VertecValue("titel", preparedActivity.ActivityTitle, vertecConnector));
				activity.Values.Add(new VertecValue("text", preparedActivity.ActivityText, vertecConnector));
				activity.Values.Add(new VertecValue("typ", preparedActivity.ActivityTypeId, vertecConnector));

				if (preparedActivity.ContactId.HasValue)
				{
					activity.Values.Add(new VertecValue("adresseintrag", preparedActivity.ContactId, vertecConnector));
				}

				activity.Values.Add(new VertecValue("erledigt", preparedActivity.ActivityDone, vertecConnector));
				activity.Values.Add(new VertecValue("emailOutgoing", preparedActivity.ActivityEmailOutgoing, vertecConnector));

				// Only the first recipient's address goes into emailRecipients at this point.
				if (preparedActivity.ActivityEmailRecipients != null && preparedActivity.ActivityEmailRecipients.Count > 0)
				{
					activity.Values.Add(new VertecValue("emailRecipients", preparedActivity.ActivityEmailRecipients.First().Emailaddress, vertecConnector));
				}

				if (preparedActivity.ActivityEmailSender != null)
				{
					activity.Values.Add(new VertecValue("emailSender", preparedActivity.ActivityEmailSender, vertecConnector));
				}

				if (preparedActivity.ActivityUserId.HasValue)
				{
					activity.Values.Add(new VertecValue("zustaendig", preparedActivity.ActivityUserId, vertecConnector));
				}

				foreach (long? additionalContactId in preparedActivity.AdditionalContactIds)
				{
					if (additionalContactId.HasValue)
					{
						activity.Values.Add(new VertecValue("eintraege", additionalContactId.Value, vertecConnector));
					}
				}

				// The document metadata is set only when EML-in-content and a Post66 login are
				// both in use. The size is the byte length of the in-memory EML, and a new GUID in
				// the file name gives each activity a distinct name.
				if (saveEmlInVertecContent && IsPost66LoginUsed)
				{
					activity.Values.Add(new VertecValue("documentSize", emailAsEml.Length, vertecConnector));
					activity.Values.Add(new VertecValue("documentFullName", "talriVel_VertecOfficeConnector_" + Guid.NewGuid().ToString() + ".eml", vertecConnector));
					activity.Values.Add(new VertecValue("dateandtime", preparedActivity.ActivityDate.ToString("yyyy-MM-ddTHH:mm:ss"), vertecConnector));
					activity.Values.Add(new VertecValue("documentmodifiedon", preparedActivity.ActivityDate.ToString("yyyy-MM-ddTHH:mm:ss"), vertecConnector));

					if (preparedActivity.Mail.MessageId != null)
					{
						activity.Values.Add(new VertecValue("messageid", preparedActivity.Mail.MessageId, vertecConnector));
					}

					if (preparedActivity.Mail.InReplyTo != null)
					{
						activity.Values.Add(new VertecValue("conversationid", preparedActivity.Mail.InReplyTo, vertecConnector));
					}

					// These two values come from the raw mail, with recipients joined by
					// semicolons, and are added next to any emailSender and emailRecipients values
					// already taken from the prepared activity.
					if (preparedActivity.Mail.Sender != null)
					{
						activity.Values.Add(new VertecValue("emailSender", preparedActivity.Mail.Sender, vertecConnector));
					}

					if (preparedActivity.Mail.Recipients != null)
					{
						activity.Values.Add(new VertecValue("emailRecipients", string.Join(";", preparedActivity.Mail.Recipients), vertecConnector));
					}

				}

				VertecQueryResult resultActivityCreate = createData.AddObject(activity).Execute();

				// The first result's ObjectId is the new activity's id and is used for every
				// follow-up write below.
				if (resultActivityCreate.Results.Count > 0)
				{
					long boldid = resultActivityCreate.Results[0].ObjectId.Value;

					// Then write the eml-content into the document field, too
					if (saveEmlInVertecContent)
					{
						// ReadToEnd decodes the EML bytes with the reader's default UTF-8
						// detection. The position is reset afterwards so the later file copy sees
						// the whole mail again.
						string emailAsEmlText = reader.ReadToEnd();
						emailAsEml.Position = 0;

						// Without a Post66 login the EML text goes into the activity's content
						// field by a separate update. With one, a new DocumentData object owned by
						// the activity holds the text, and an empty result throws even though the
						// activity already exists.
						if (!IsPost66LoginUsed)
						{
							VertecCreateOrUpdate updateData = vertecConnector.Update()
								.AddField("content", VertecFieldType.Text);

							VertecObject activityToUpdate = new VertecObject(vertecConnector, "Aktivitaet", boldid);
							activityToUpdate.Values.Add(new VertecValue("content", emailAsEmlText, vertecConnector));

							updateData.AddObject(activityToUpdate);
							updateData.Execute();
						}
						else
						{

							VertecCreateOrUpdate saveData = vertecConnector.Create()
								.AddField("owningentry", VertecFieldType.ObjectReference)
								.AddField("data", VertecFieldType.Text);
							VertecObject docData = new VertecObject(vertecConnector, "DocumentData");
							docData.Values.Add(new VertecValue("owningentry", boldid, vertecConnector));
							docData.Values.Add(new VertecValue("data", emailAsEmlText, vertecConnector));

							saveData.AddObject(docData);
							VertecQueryResult resultSave = saveData
								.Execute();

							if (resultSave.Results.Count == 0)
							{
								throw new GeneralVertecException("Exception während der Erstellens des E-Mail-Contents zur bereits erstellten Aktivität.");
							}

						}
					}

					// And finally copy the eml-file to the network share
					if (copyEml)
					{
						// The shell script runs before each copy so the target share can be
						// connected; its failures are only logged and do not stop the copy.
						this.AssignNetworkDrive();
						this.CopyEmlToActivityPath(vertecConnector, boldid, emailAsEml);
					}

					return boldid;
				}

				throw new GeneralVertecException("Exception während der Erstellens einer Aktivität innerhalb des VertecConnectors.");
			}
		}

		/// <summary>
		/// Runs each non-empty line of the configured script as its own cmd.exe /C call, one after
		/// another. Lines are split on Environment.NewLine only, so a script with other line
		/// endings runs as fewer, longer lines. Any exception ends the remaining lines and is
		/// logged without details.
		/// </summary>
		private void AssignNetworkDrive()
		{
			try
			{
				// Execute some shell script cmds...
				ConfigData config = this._dataStore.RetrieveConfiguration();
				if (!string.IsNullOrEmpty(config.ShellScriptNetwork))
				{
					// Execute all lines
					string[] lines = config.ShellScriptNetwork.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
					foreach (string line in lines)
					{
						if (!string.IsNullOrEmpty(line))
						{
							ProcessStartInfo StartInformation = new ProcessStartInfo("cmd.exe", "/C " + line)
							{
								RedirectStandardOutput = true,
								RedirectStandardError = true,
								UseShellExecute = false,
								CreateNoWindow = true
							};

							// Start process
							Process scriptProcess = new Process
							{
								StartInfo = StartInformation
							};

							scriptProcess.Start();
							// Standard error is read alongside standard output, so that a command
							// that fills the error pipe first cannot block here.
							var stdErrTask = scriptProcess.StandardError.ReadToEndAsync();
							// Reading standard output to its end blocks until the command closes
							// it, so each line finishes before the next starts.
							string stdOut = scriptProcess.StandardOutput.ReadToEnd();
							string stdErr = stdErrTask.Result;

							if (!string.IsNullOrEmpty(stdErr))
							{
								this._loggingService.Log(LogSeverity.Warning, "The shell command had the following error output: " + stdErr + ".");
							}

							// Standard output is logged at information level even when it is
							// empty.
							this._loggingService.Log(LogSeverity.Information, "The shell command the the following output: " + stdOut + ".");
						}
					}
				}
			}
			catch (Exception)
			{
				this._loggingService.Log(LogSeverity.Error, "Fehler beim Ausführen des Shell-Scripts zum Verbinden eines Netzlaufwerkes.");
				// Nothing to do, simply move on!
			}
		}

		/// <summary>
		/// Asks Vertec for the activity's dokPfad and writes the EML there under a new GUID file
		/// name, creating the folder first if needed. Only the file name, not the full path, is
		/// stored in the activity's pfad field. The method throws when the activity isn't found.
		/// </summary>
		string CopyEmlToActivityPath(Connector vertecConnector, long boldid, MemoryStream emailAsEml)
		{
			VertecQueryResult queryResult = vertecConnector.Query()
				.UseBaseObjectId(boldid)
				.AddExpression("dokPfad", VertecFieldType.String, "dokPfad")
				.AcceptAllVertecTypesInResult()
				.Execute();

			if (queryResult.Results.Count > 0)
			{
				VertecObject activity = queryResult.Results[0];
				dynamic dokPfad = activity["dokPfad"];

				string emlFilename = "talriVel_VertecMailConnector_" + Guid.NewGuid().ToString() + ".eml";
				dynamic destInfo = Path.Combine(dokPfad, emlFilename);

				if (!Directory.Exists(dokPfad))
				{
					Directory.CreateDirectory(dokPfad);
				}

				// BUGFIX: Re-set position of emailAsEml, as otherweise only the first mail to be processed would the saved as eml-file.
				// All subsequent mails would be saved to many empty eml-files...
				emailAsEml.Position = 0;
				// FileMode.Create would overwrite an existing file, but the GUID name makes a
				// clash practically impossible; one Read call copies all bytes, since a
				// MemoryStream returns everything requested.
				using (FileStream output = new FileStream(destInfo, FileMode.Create, FileAccess.Write))
				{
					byte[] emailData = new byte[emailAsEml.Length];
					emailAsEml.Read(emailData, 0, (int)emailAsEml.Length);
					output.Write(emailData, 0, emailData.Length);
				}

				// Eml-Filename in der Vertec-Activität des soeben erzeugten Datainfos sichern
				VertecCreateOrUpdate updateData = vertecConnector.Update()
					.AddField("pfad", VertecFieldType.String);

				// The object id from the query result is the same boldid that was passed in.
				VertecObject activityToUpdate = new VertecObject(vertecConnector, "Aktivitaet", queryResult.Results[0].ObjectId.Value);
				activityToUpdate.Values.Add(new VertecValue("pfad", emlFilename, vertecConnector));

				updateData.AddObject(activityToUpdate);
				updateData.Execute();

				return emlFilename;
			}

			throw new Exception(string.Format("Vertec: Aktivität mit der boldid {0} nicht gefunden.", boldid));
		}

		/// <summary>
		/// Passes the outcome straight to the data store; failed mails are recorded with a null id.
		/// </summary>
		void RememberMailForPayPerUse(long? boldid, bool successful)
		{
			this._dataStore.RememberActivityForPayPerUse(boldid, successful);
		}

		/// <summary>
		/// Fills the given stream with the mail's raw EML through the mailbox connector chosen in
		/// the constructor.
		/// </summary>
		void GetMailAsEml(MailBoxMail mail, Stream stream)
		{
			this._mailBoxConnector.GetMailAsEml(mail, stream);
		}

	}
}
