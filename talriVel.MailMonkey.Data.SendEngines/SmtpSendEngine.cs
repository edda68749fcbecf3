/*
 * Sends an HTML email over SMTP with MailKit, using the host, port, security setting and
 * credentials of a stored send configuration. The message is built and its Message-Id recorded
 * before the configuration is looked up, so address errors surface even in test mode, where
 * nothing is sent. A new connection is opened and closed for each message, and an .eml copy is
 * saved only after the send and disconnect succeed.
 */
using System;
using System.Collections.Generic;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Utils;
using System.Web;
using MailKit.Security;
using talriVel.MailMonkey.Infrastructure.Shared;

namespace talriVel.MailMonkey.Data.SendEngines
{
    public class SmtpSendEngine : SendEngineBase, ISendEngine
    {
        ILoggingService _loggingService;
        IDataStore _dataStore;

        public SmtpSendEngine(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
        }

        public SendMessageResult SendMessage(string senderEmail, string senderName, string subject, string[] recipients, string[] cc, string[] bcc, string htmlBodyText, string saveEmlToFolder, List<AttachedFile> attachFiles, Guid? sendConfigId, bool saveEml = false, bool testMode = false)
        {
            SendMessageResult result = new SendMessageResult();

            try
            {
                MimeMessage message = GetMimeMessage(senderEmail, senderName, subject, recipients, cc, bcc, htmlBodyText, attachFiles);

                result.MessageId = message.MessageId;

                if (!sendConfigId.HasValue)
                {
                    throw new Exception("SendConfig not found, could not send.");
                }
                var sendConfig = _dataStore.GetSendConfig(sendConfigId.Value);
                if (!testMode)
                {
                    _loggingService.Log(LogSeverity.Information, string.Format("Sending Email with SMTP to '{0}'.", string.Join(";", recipients)));

                    using (var client = new SmtpClient())
                    {
                        // With this boolean overload, true connects with SSL immediately and false
                        // uses STARTTLS when the server offers it.
                        client.Connect(sendConfig.SmtpHost, sendConfig.SmtpPort, sendConfig.UseSslForSmtp);
                        // Setting WithoutUsernamePassword skips the login for servers that allow
                        // sending without it.
                        if (!sendConfig.WithoutUsernamePassword)
                        {
                            client.Authenticate(sendConfig.SmtpUsername, sendConfig.SmtpPassword);
                        }
                        client.Send(message);
                        // Passing true sends QUIT, so the server closes the session cleanly.
                        client.Disconnect(true);
                        if (saveEml)
                        {
                            result.EmlFileName = SaveAsEml(saveEmlToFolder, message);
                        }
                    }
                }

                return result;
            }
            catch (MimeKit.ParseException mpe)
            {
                _loggingService.Log(LogSeverity.Error, "ParseException: invalid Emailaddressformat.", mpe);
                // Address parse errors that escape GetMimeMessage's own wrapping, such as one from
                // the sender, are logged and rethrown as a MailMonkeyException.
                throw new MailMonkeyException("Invalid Emailaddress format.", mpe);
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, "Unknown Exception while sending a E-Mail-Message.", ex);
                throw;
            }
        }
    }
}
