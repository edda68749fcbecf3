/*
 * Posts a message card to the URL given as the first recipient. No MIME message is built, and no
 * Message-Id or .eml file is produced; test mode only checks and loads the send configuration. The
 * card is serialized with a placeholder for its sections, which is then swapped for the caller's
 * body text.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace talriVel.MailMonkey.Data.SendEngines
{
    public class GraphToChannelSendEngine : SendEngineBase, ISendEngine
    {
        ILoggingService _loggingService;
        IDataStore _dataStore;

        public GraphToChannelSendEngine(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
        }

        public SendMessageResult SendMessage(string senderEmail, string senderName, string subject, string[] recipients, string[] cc, string[] bcc, string htmlBodyText, string saveEmlToFolder, List<AttachedFile> attachFiles, Guid? sendConfigId, bool saveEml = false, bool testMode = false)
        {
            SendMessageResult result = new SendMessageResult();

            try
            {
                if (!sendConfigId.HasValue)
                {
                    throw new Exception("SendConfig not found, could not send.");
                }
                var sendConfig = _dataStore.GetSendConfig(sendConfigId.Value);
                if (!testMode)
                {
                    _loggingService.Log(LogSeverity.Information, string.Format("Sending Chat to Teams Channel with Graph API with Subject '{0}'.", subject));
                    // Only the first entry is used; an empty array throws here, and the general
                    // catch logs and rethrows the error.
                    var url = recipients[0];

                    var card = new ChannelMessageCard() { summary = subject };

                    string serializedCard = JsonConvert.SerializeObject(card);
                    // The quoted placeholder is replaced with htmlBodyText unquoted, so the body
                    // must already be a JSON value. For example, [{"text":"Hi"}] turns
                    // "sections":"{{sections}}" into "sections":[{"text":"Hi"}].
                    serializedCard = serializedCard.Replace("\"{{sections}}\"", htmlBodyText);

                    using (var httpClient = new HttpClient())
                    {
                        var response = httpClient.PostAsync(url, new StringContent(serializedCard, Encoding.UTF8, "application/json")).Result;

                        // Only 200 OK counts as success; any other status, including other 2xx
                        // codes, raises an exception.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            throw new Exception(string.Format("Teams Channel connector response: '{0}'", response.Content));
                        }
                    }
                }

                return result;
            }
            catch (MimeKit.ParseException mpe)
            {
                _loggingService.Log(LogSeverity.Error, "ParseException: invalid Emailaddressformat.", mpe);
                throw new MailMonkeyException("Invalid Emailaddress format.", mpe);
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, "Unknown Exception while sending a E-Mail-Message with Graph API.", ex);
                throw;
            }
        }
    }
}
