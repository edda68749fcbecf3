/*
 * Connects the mailbox to Microsoft Graph as an app registration, using the client secret stored
 * in the IMAP fields of the saved configuration. One GraphServiceClient is built lazily under a
 * lock and then shared by every operation. GetMails reads the inbox page by page and turns each
 * message into a MailBoxMail: plain text comes from the base-class HTML helpers, and candidate
 * original recipients are searched for in the body. GetMailAsEml, DeleteMail and
 * MoveMailToErrorFolder then find a message by its Graph id in the configured mailbox. SendMessage
 * posts a base64 MIME message to the sender's sendMail endpoint, and every call blocks on the
 * async Graph tasks.
 */
namespace talriVel.ImapDropBox.MailBoxConnectorImpl;

using talriVel.ImapDropBox.MailBoxConnectorImpl;
using talriVel.ImapDropBox.Shared;
using global::Microsoft.Graph;
using global::Microsoft.Graph.Models;
using global::Microsoft.Graph.Users.Item.MailFolders.Item.Messages;
using global::Microsoft.Graph.Users.Item.SendMail;
using global::Microsoft.Kiota.Abstractions.Serialization;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

public class MailBoxConnectorGraph : MailBoxConnectorBase
{
    /// <summary>
    /// Cached client, set only by GetGraphClient while it is null, so settings read on the first
    /// call stay in effect for this instance's lifetime.
    /// </summary>
    private GraphServiceClient _client;
    /// <summary>
    /// Guards the lazy creation so concurrent first calls build only one client.
    /// </summary>
    private Object GraphServiceClientLock = new Object();

    public MailBoxConnectorGraph(IDataStore dataStore, ILoggingService loggingService) : base(dataStore, loggingService)
    {
    }

    public override void Dispose()
    {
       
    }

    private GraphServiceClient GetGraphClient(ConfigData config)
    {
        lock (GraphServiceClientLock)
        {
            if (_client == null)
            {
                // The ".default" scope requests the application permissions already granted to the
                // app registration, as the client-credentials flow needs.
                var scopes = new[] { "https://graph.microsoft.com/.default" };

                // AppSettings GraphAuthorityHost and GraphBaseUrl point sign-in and Graph at other hosts
                // than the public cloud's.
                var authorityHost = ConfigurationManager.AppSettings["GraphAuthorityHost"];
                var graphBaseUrl = ConfigurationManager.AppSettings["GraphBaseUrl"];
                // A custom authority disables instance discovery so the credential does not check
                // that host against public-cloud metadata; without the setting the public cloud
                // authority is used.
                var options = new Azure.Identity.ClientSecretCredentialOptions
                {
                    AuthorityHost = authorityHost != null ? new Uri(authorityHost) : Azure.Identity.AzureAuthorityHosts.AzurePublicCloud,
                    DisableInstanceDiscovery = authorityHost != null
                };

                // Values from app registration
                var clientId = config.ImapUsername;    
                var clientSecret = config.ImapPassword;
                var mailaddress = config.ImapEmailAddress;


                // ImapHost is passed as the tenant, ImapUsername as the client id and ImapPassword
                // as the client secret.
                var clientSecretCredential = new Azure.Identity.ClientSecretCredential(
                    config.ImapHost, clientId, clientSecret, options);


                // An own HttpClient: Graph's default handler needs winhttp.dll, which Mono lacks.
                var authenticationProvider = new global::Microsoft.Graph.Authentication.AzureIdentityAuthenticationProvider(
                    clientSecretCredential, graphBaseUrl != null ? new[] { new Uri(graphBaseUrl).Host } : null, null, true, scopes);
                // With GraphBaseUrl set, requests go to that base URL and tokens are attached only
                // for its host; when it is null, the library defaults apply.
                var client = new GraphServiceClient(new HttpClient(), authenticationProvider, graphBaseUrl);
                _client = client;               
            }

            return _client;
        }
    }

    public override void GetMailAsEml(MailBoxMail mail, Stream stream)
    {
        try
        {
            var config = _dataStore.RetrieveConfiguration();
            var client = GetGraphClient(config);
            var targetPostbox = config.ImapEmailAddress;
            // Content requests the raw MIME source of the message rather than its JSON
            // representation.
            var task = client.Users[targetPostbox].Messages[mail.GraphId].Content.GetAsync();

            // Result blocks, and a failure arrives wrapped in an AggregateException, which is
            // logged and rethrown unchanged.
            using(var src = task.Result)
            using(var mem = new MemoryStream())
            {
                // The source is buffered into a seekable stream, then parsed by MimeKit and
                // written back out, so the caller receives MimeKit's serialization rather than the
                // raw bytes.
                src.CopyTo(mem);
                mem.Position = 0;
                MimeMessage message = MimeMessage.Load(mem);
                message.WriteTo(stream);
            }


            
        }
        catch (Exception e)
        {
            _loggingService.Log(LogSeverity.Error, $"E-Mail mit der Id '{mail.GraphId}' konnte nicht per GraphApi als *.eml-Stream abgerufen werden.", e);
            throw;
        }

        return;
    }


    public override IEnumerable<MailBoxMail> GetMails()
    {
        var config = _dataStore.RetrieveConfiguration();
        // Blocks until every page of the inbox has been read.
        return GetMailsWithGraph().Result;
    }

    public async Task<IEnumerable<MailBoxMail>> GetMailsWithGraph()
    {
        ConfigData config = _dataStore.RetrieveConfiguration();
        List<MailBoxMail> mailBoxMails = new List<MailBoxMail>();

        var clientId = config.ImapUsername;
        var clientSecret = config.ImapPassword;
        var mailaddress = config.ImapEmailAddress;

        // this is a better approach which gets closer to actually using the MSAL produced access_token - however it has no dispose()-methods
        var graphService = GetGraphClient(config);

        var targetPostbox = config.ImapEmailAddress;

        // The well-known name "inbox" limits the query to the inbox itself, not its subfolders.
        Microsoft.Graph.Users.Item.MailFolders.Item.Messages.MessagesRequestBuilder mailbox = graphService.Users[targetPostbox].MailFolders["inbox"].Messages;

        var messageLists = await mailbox.GetAsync((requestConfiguration) =>
        {
            // Only these properties are fetched; the body is needed for both the plain text and
            // the recipient search.
            requestConfiguration.QueryParameters.Select = new string[] { "id", "sender", "subject", "torecipients", "ccrecipients", "bccrecipients", "body", "CreatedDateTime", "internetMessageId", "conversationId" };
            // Top sets the page size; the page iterator below follows the next-page links for
            // further pages.
            requestConfiguration.QueryParameters.Top = 1000;
        });


        // use pagination for results gt 1000
        var pageIterator = PageIterator<Microsoft.Graph.Models.Message, MessageCollectionResponse>
            .CreatePageIterator(graphService, messageLists, (mail) =>
            {

                // try to figure out original recipient manually...
                var originalRecippient = GetOriginalRecipientsFromBodyText(config, mail.Body.Content);
                // Collects only the To addresses.
                var recipients = mail.ToRecipients.Select(x => x.EmailAddress.Address).ToList<string>();

                string plainText = null;
                // convert html body to plaintext
                string content = mail.Body.Content;
                // Example: "<body><p>Hi &amp; bye</p><br></body>" becomes "Hi & bye" followed by
                // two newlines, one for the closing p and one for br.
                content = GetTextBodyFromHtmlString(content);
                content = GetHtmlWithoutComments(content);
                // Continuing the example on Windows, "\r\n\r\n" first becomes "\n\n" and then "\n"
                // on the next pass, leaving "Hi & bye\n".
                content = TidyExtractedText(content);

                plainText = content;

                // A missing creation time falls back to local now; DateTime drops the offset of
                // the DateTimeOffset.
                var dt = mail.CreatedDateTime.HasValue ? mail.CreatedDateTime.Value.DateTime : DateTime.Now;

                var mailBoxMail = new MailBoxMail(mail.Id, mail.InternetMessageId, mail.ConversationId, mail.Subject, mail.Sender.EmailAddress.Address, originalRecippient, recipients, plainText, dt);
                mailBoxMails.Add(mailBoxMail);
                // Returning true tells the iterator to continue with the next message.
                return true;
            });

       // Page through results by calling iterator.IterateAsync until it returns false (meaning end of stream)
        await pageIterator.IterateAsync();

        // All messages of all pages are held in memory before returning.
        return mailBoxMails;
    }

    public override void DeleteMail(MailBoxMail mail, string subject)
    {
        try
        {
            var config = _dataStore.RetrieveConfiguration();

            var client = GetGraphClient(config);
            var targetPostbox = config.ImapEmailAddress;
            // Wait blocks, so a failure surfaces here as an AggregateException, which is logged
            // and rethrown.
            var task = client.Users[targetPostbox].Messages[mail.GraphId].DeleteAsync();
            task.Wait();

        }
        catch (Exception e)
        {
            _loggingService.Log(LogSeverity.Error, $"E-Mail mit der Id '{mail.GraphId}' konnte nicht per GraphApi gelöscht werden.", e);
            throw;
        }

    }

    /// <summary>
    /// retrieves a mail-mailboxsub folder by provided name (not path)
    /// </summary>
    /// <param name="client">graph-client</param>
    /// <param name="targetPostbox">mailbox to search in</param>
    /// <param name="subfoldername">display name of the folder</param>
    /// <returns>the folder's node-id or null</returns>
    internal string? GetMailSubFolderByName(GraphServiceClient client, string targetPostbox, string subfoldername)
    {
        var foldersResult = client.Users[targetPostbox].MailFolders.GetAsync((requestConfiguration) =>
        {
            // Single quotes are doubled so the name stays one OData string literal; for example,
            // O'Neil becomes 'O''Neil'.
            requestConfiguration.QueryParameters.Filter = $"displayname eq '{subfoldername?.Replace("'", "''")}'";
        });
        // Result blocks on the request; this collection holds the mailbox's top-level folders.
        var folders = foldersResult.Result.Value;

        if (folders.Count > 0)
        {
            // When several folders share the name, the first one returned is used.
            return folders[0].Id;
        }
        else
        {
            return null;
        }
    }


    /// <summary>
    /// creates a mailbox-subfolder by provided  name.
    /// returns its node-id
    /// </summary>
    /// <param name="client">graph-client</param>
    /// <param name="targetPostbox">mailbox to create the folder in</param>
    /// <param name="subfoldername">display name of the folder</param>
    /// <returns>the node-id of the created folder</returns>
    internal string CreateMailSubFolder(GraphServiceClient client, string targetPostbox, string subfoldername)
    {
        var newFolder = new MailFolder();
        newFolder.DisplayName = subfoldername;

        // Creates the folder at the top level of the mailbox and blocks until Graph returns it
        // with its id.
        var resultfolder = client.Users[targetPostbox].MailFolders.PostAsync(newFolder).Result;

        return resultfolder.Id;
    }

    public override void MoveMailToErrorFolder(MailBoxMail mail, string subject)
    {
        try
        {
            // remove from inbox
            var config = _dataStore.RetrieveConfiguration();

            var client = GetGraphClient(config);
            var targetPostbox = config.ImapEmailAddress;

            // subfolders ('Fehlerhaft') are not standardized, if they don't exist, they need to be created
            var fehlerhaftFolder = GetMailSubFolderByName(client, config.ImapEmailAddress, "Fehlerhaft");
            // Looked up first and created only when missing, so the first move creates
            // "Fehlerhaft" and later moves reuse it.
            if (fehlerhaftFolder == null)
            {
                fehlerhaftFolder = CreateMailSubFolder(client, config.ImapEmailAddress, "Fehlerhaft");
            }

            // Graph returns the moved message with a new id in the destination folder, so
            // mail.GraphId no longer refers to it afterwards.
            var task = client.Users[targetPostbox].Messages[mail.GraphId].Move.PostAsync(
                new Microsoft.Graph.Users.Item.Messages.Item.Move.MovePostRequestBody()
                {
                    DestinationId = fehlerhaftFolder,
                });

            Message message = task.Result;
        }
        catch (Exception e)
        {
            _loggingService.Log(LogSeverity.Error, $"E-Mail mit der Id '{mail.GraphId}' konnte nicht per GraphApi als *.eml-Stream abgerufen werden.", e);
            throw;
        }


    }

    public override void SendMessage(string recipient, string sender, string subject, string bodytext)
    {
        try
        {
            var config = _dataStore.RetrieveConfiguration();

            // build the mime message
            var message = new MimeMessage();
            // The sender address is shown under a fixed display name.
            message.From.Add(new MailboxAddress("talriVel OfficeConnector", sender));
            // The recipient address also serves as its own display name.
            message.To.Add(new MailboxAddress(recipient, recipient));
            message.Subject = subject;

            // The body comes from the HTML template, or the text "ERROR" if the template cannot be
            // read.
            message.Body = GetParsedHtmlBody(subject, bodytext);

            // Prepare Graph client
            var graphClient = GetGraphClient(config);


            using (var stream = new MemoryStream())
            {
                message.WriteTo(stream);

                // rewind
                stream.Position = 0;


                // Converting the mime message to a Base64 string
                var base64Message = Convert.ToBase64String(stream.ToArray());

                var content = new StringContent(base64Message, Encoding.UTF8, "text/plain");

                // send request, waiting for it so that a failure reaches the caller
                var requestInformation =
                    graphClient.Users[sender].SendMail.ToPostRequestInformation(
                        new SendMailPostRequestBody(), requestConfiguration: null);


                // Clearing the default JSON headers lets the request carry the base64 MIME text
                // with a text/plain content type, which sendMail accepts as a complete MIME
                // message.
                requestInformation.Headers.Clear();
                using (var base64Stream = new MemoryStream(Encoding.UTF8.GetBytes(base64Message)))
                {
                    requestInformation.SetStreamContent(base64Stream, "text/plain");

                    // Blocks on the send so that an error reaches the catch block and the caller.
                    var response =
                        graphClient.RequestAdapter.SendAsync<global::Microsoft.Graph.Models.Message>(
                            requestInformation,
                            global::Microsoft.Graph.Models.Message.CreateFromDiscriminatorValue).GetAwaiter().GetResult();
                }

            }
        }
        catch (Exception e)
        {
            _loggingService.Log(LogSeverity.Error, $"Unbekannte Exception während des Sendens einer E-Mail-Nachricht aufgetreten.", e);
            throw;
        }
    }
}
