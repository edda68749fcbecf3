/*
 * Sends an HTML email through the Microsoft Graph sendMail endpoint as raw MIME content. The base
 * class builds the message and validates its addresses before the send configuration is looked up,
 * so bad addresses fail even in test mode. Outside test mode, each call creates a client-secret
 * credential and a Graph client. The MIME message is written out as Base64, and that text replaces
 * the JSON body of the request the Graph adapter produced. A copy is saved as .eml only after a
 * successful send.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Authentication;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Web;

namespace talriVel.MailMonkey.Data.SendEngines
{
    public class EmailGraphSendEngine : SendEngineBase, ISendEngine
    {
        ILoggingService _loggingService;
        IDataStore _dataStore;

        public EmailGraphSendEngine(ILoggingService loggingService, IDataStore dataStore)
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

                // MimeMessage generates a Message-Id when it is constructed, so the result carries
                // an id even in test mode, where nothing is sent.
                result.MessageId = message.MessageId;

                if (!sendConfigId.HasValue)
                {
                    throw new Exception("SendConfig not found, could not send.");
                }
                var sendConfig = _dataStore.GetSendConfig(sendConfigId.Value);
                if (!testMode)
                {
                    _loggingService.Log(LogSeverity.Information, string.Format("Sending Email with Graph API to '{0}'.", string.Join(";", recipients)));

                    var scopes = new[] { "https://graph.microsoft.com/.default" };

                    // Values from app registration
                    var clientId = sendConfig.SmtpHost;
                    var clientSecret = sendConfig.SmtpPassword;
                    // ClientSecretCredential takes tenant id, client id and secret in that order,
                    // so the SmtpHost value is passed as the tenant id and the SmtpUsername value
                    // as the client id.
                    var userName = sendConfig.SmtpUsername;

                    // A sign-in authority of its own (GraphAuthorityHost) is unknown to the public
                    // cloud's instance discovery.
                    var appConfig = _dataStore.GetAppConfig();
                    var graphBaseUrl = appConfig.GraphBaseUrl ?? "https://graph.microsoft.com/v1.0";
                    var tokenOptions = new ClientSecretCredentialOptions { AuthorityHost = appConfig.GraphAuthorityHost != null ? new Uri(appConfig.GraphAuthorityHost) : AzureAuthorityHosts.AzurePublicCloud, DisableInstanceDiscovery = appConfig.GraphAuthorityHost != null };
                    var httpClient = new HttpClient();

                    // The authentication provider only adds tokens for allowed hosts, so the host
                    // of the configured base URL is listed. Continuous access evaluation is
                    // enabled, and the .default scope requests the Graph permissions granted to
                    // the app.
                    var GraphClient = new GraphServiceClient(httpClient, new AzureIdentityAuthenticationProvider(new ClientSecretCredential(clientId, userName, clientSecret, tokenOptions), new[] { new Uri(graphBaseUrl).Host }, null, true, scopes), graphBaseUrl);

                    MemoryStream stream = new MemoryStream();
                    message.WriteTo(stream);
                    stream.Position = 0;
                    // Graph accepts a MIME message for sendMail as Base64 text with a text/plain
                    // content type instead of a JSON message object.
                    StringContent content = new StringContent(Convert.ToBase64String(stream.ToArray()), Encoding.UTF8, "text/plain");
                    var emptyMessage = new Message();

                    // The empty Message only lets the adapter build the sendMail request for the
                    // sender's mailbox; its JSON body is replaced on the next line.
                    HttpRequestMessage myGraphMessage = GraphClient.RequestAdapter.ConvertToNativeRequestAsync<HttpRequestMessage>(GraphClient.Users[senderEmail].SendMail.ToPostRequestInformation(new SendMailPostRequestBody { Message = emptyMessage, SaveToSentItems = true })).Result;
                    myGraphMessage.Content = content;
                    myGraphMessage.Method = HttpMethod.Post;
                    
                    // Result blocks until the response arrives; a transport failure surfaces
                    // wrapped in an AggregateException and reaches the general catch below.
                    HttpResponseMessage srm = httpClient.SendAsync(myGraphMessage).Result;

                    if (!srm.IsSuccessStatusCode)
                    {
                        throw new Exception(string.Format("Error while sending Mail with Graph API: '{0}'.", srm.Content));
                    }

                    if (saveEml)
                    {
                        result.EmlFileName = SaveAsEml(saveEmlToFolder, message);
                    }
                }

                return result;
            }
            catch (MimeKit.ParseException mpe)
            {
                // Parse errors not already wrapped by GetMimeMessage, such as one from the sender
                // address, become a MailMonkeyException.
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
