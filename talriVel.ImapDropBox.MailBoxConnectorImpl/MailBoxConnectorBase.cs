namespace talriVel.ImapDropBox.MailBoxConnectorImpl;

using talriVel.ImapDropBox.Shared;
using MimeKit;
using MimeKit.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Base class for mailbox-connectors.
/// It outsources some probably-missing parts of the MimeKit-API.
/// </summary>
public abstract class MailBoxConnectorBase : IMailBoxConnector, IDisposable
{
    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="dataStore">DataStore-instance</param>
    /// <param name="loggingService">logger-instance</param>
    public MailBoxConnectorBase(IDataStore dataStore, ILoggingService loggingService)
    {
        _dataStore = dataStore;
        _loggingService = loggingService;
    }

    protected IDataStore _dataStore;
    protected ILoggingService _loggingService;

    /// <summary>
    /// retrieves the html-body of a provided mime-message
    /// and converts it to plain text, before returning the string
    /// </summary>
    /// <param name="mimeMessage">mime-message to return the body from</param>
    /// <returns>string, containing the text of the html-body</returns>
    protected string GetTextBodyFromHtmlBody(MimeMessage mimeMessage)
    {
        // extract html-part only
        var html = mimeMessage.HtmlBody;

        return GetTextBodyFromHtmlString(html);
    }

    protected string GetTextBodyFromHtmlString(string html)
    {
        // The search runs on a lowercased copy so "<BODY>" also matches, and the same indices are
        // then used on the original string. 7 is the length of "</body>", so the cut keeps both
        // tags. For "x<body>hi</body>y", start is 1 and end is 9, giving Substring(1, 15), which
        // is "<body>hi</body>".
        var start = html.ToLowerInvariant().IndexOf("<body>");
        if (start != -1)
        {
            var end = html.ToLowerInvariant().IndexOf("</body>");
            if (end != -1)
                html = html.Substring(start, end + 7 - start);
        }

        using (var writer = new StringWriter())
        using (var reader = new StringReader(html))
        {
            // With character references decoded, data tokens arrive as text ("&amp;" becomes "&"),
            // so they can be written out directly.
            var tokenizer = new HtmlTokenizer(reader) { DecodeCharacterReferences = true };

            HtmlToken token;

            while (tokenizer.ReadNextToken(out token))
            {
                switch (token.Kind)
                {
                    case HtmlTokenKind.Data:
                        var data = (HtmlDataToken)token;
                        writer.Write(data.Data);
                        break;
                    case HtmlTokenKind.Tag:
                        var tag = (HtmlTagToken)token;

                        // Only <br> and closing or self-closing <p> produce line breaks. Every
                        // other tag is dropped, so text in adjacent cells or divs runs together.
                        switch (tag.Id)
                        {
                            case HtmlTagId.Br:
                                writer.Write(Environment.NewLine);
                                break;
                            case HtmlTagId.P:
                                if (tag.IsEndTag || tag.IsEmptyElement)
                                    writer.Write(Environment.NewLine);
                                break;
                        }
                        break;
                }
            }

            return writer.ToString();
        }

    }


    /// <summary>
    /// removes consecutive carriage-returns from a provided string
    /// </summary>
    protected string TidyExtractedText(string inputString)
    {
        // Null comes back unchanged rather than throwing.
        if(inputString == null)
            return inputString;

        var moreRemovals = true;
        var startLength = inputString.Length;
        // Repeated passes are needed because Replace does not rescan its own output: "\n\n\n\n"
        // becomes "\n\n" after one pass and "\n" after the next. "\r\n\r\n" only turns into "\n\n"
        // in the second replacement of a pass, so the next pass collapses it. The loop stops once
        // a pass leaves the length unchanged, or after 1000 passes.
        for (int i = 0; moreRemovals && i < 1000; i++)
        {
            inputString = inputString.Replace("\n\n", "\n");
            inputString = inputString.Replace("\r\n", "\n");
            inputString = inputString.Replace("  ", " ");

            var endLength = inputString.Length;
            moreRemovals = startLength != endLength;
            startLength = endLength;
        }

        return inputString;
    }

    /// <summary>
    /// removes all html-comments from a html-string
    /// </summary>
    protected string GetHtmlWithoutComments(string inputString)
    {
        var searchMore = true;
        while(searchMore)
        {
            // This always restarts at the first remaining "<!--". An opening without a closing
            // "-->" ends the loop and leaves the rest of the text as it is.
            var indexstart = inputString.IndexOf("<!--");
            if (indexstart != -1)
            {
                var indexend = inputString.IndexOf("-->", indexstart);
                if (indexend != -1)                
                    inputString = inputString.Substring(0, indexstart) +inputString.Substring(indexend + 3);                
                else
                    searchMore = false;
            }
            else
                searchMore = false;

        }

        return inputString;
    }

    /// <summary>
    /// tries to figure out the original recipient by collecting all email-addresses from the body of the provided input message.
    /// </summary>
    /// <param name="config">config-data</param>
    /// <param name="input">the input message. this may contain string or a mimemessage</param>
    /// <returns>list of texts, allegedly containing at least one email-address. or an empty array</returns>
    protected List<string> GetOriginalRecipientsFromBodyText(ConfigData config, object input)
    {
        // The mailbox's own address acts as a substring filter. Any candidate containing it, in
        // any position, is dropped.
        var domainToExclude = config.ImapEmailAddress;

        var body = string.Empty;
        if (input is MimeMessage mimemessage)
        {
            // HTML is preferred, and the text body is used only when there is no HTML part.
            body = mimemessage.HtmlBody != null ? mimemessage.HtmlBody : mimemessage.TextBody;
        }
        else
        {
            // Any input other than a MimeMessage must be a string, or this cast throws.
            body = (string)input;
        }


        // Exclusion is on whenever the address is non-empty.
        bool excludeDomainFromList = !string.IsNullOrEmpty(domainToExclude) || !string.IsNullOrWhiteSpace(domainToExclude);
        var listOfStuffThatMightBeAnEmail = new List<string>();

        // The strict pattern runs first. The laxer one below runs only if nothing remains after
        // exclusion. Matches keep their order of appearance, and duplicates are kept.
        var pattern = @"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?";
        MatchCollection emailMatches = Regex.Matches(body, pattern,
            RegexOptions.IgnoreCase);


        foreach(Match match in emailMatches)
        {
            listOfStuffThatMightBeAnEmail.Add(match.Value);
        }

        if (excludeDomainFromList)
        {
            listOfStuffThatMightBeAnEmail.RemoveAll(doms => doms.Contains(domainToExclude));
        }


        if (listOfStuffThatMightBeAnEmail.Count > 0)
            return listOfStuffThatMightBeAnEmail;

        // secondary, laxer pattern
        pattern = @"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*";
        emailMatches = Regex.Matches(body, pattern,
            RegexOptions.IgnoreCase);

        foreach (Match match in emailMatches)
        {
            listOfStuffThatMightBeAnEmail.Add(match.Value);
        }

        if (excludeDomainFromList)
        {
            listOfStuffThatMightBeAnEmail.RemoveAll(doms => doms.Contains(domainToExclude));
        }

        if (listOfStuffThatMightBeAnEmail.Count > 0)
            return listOfStuffThatMightBeAnEmail;

        return new List<string>();
    }

    /// <summary>
    /// returns a new minimal mimebody-builder class. containing a simple html-ruleset to encode
    /// a email with a subject and a bodytext 
    /// </summary>
    protected MimeEntity GetParsedHtmlBody(string subject, string bodytext)
    {
        string contents = string.Empty;

        try
        {
            // open the mail template file
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string rootpath = Path.GetDirectoryName(path);
            // The template is located next to the executing assembly, not the working directory.
            var fullPath = Path.Combine(rootpath, "templates\\MailTemplate.html");
            contents = System.IO.File.ReadAllText(fullPath);

            // Subject and body text are inserted into the HTML as given, so markup in bodytext is
            // rendered.
            contents = contents.Replace("{{subject}}", subject);
            contents = contents.Replace("{{bodytext}}", bodytext);

        }
        catch (Exception ex)
        {
            _loggingService.Log(LogSeverity.Error, "Konnte Email-Template 'templates\\MailTemplate.html' nicht finden", ex);
            // On any failure the body becomes the literal text "ERROR", so a message is still
            // built and sent.
            contents = "ERROR";
        }

        var builder = new BodyBuilder();
        builder.HtmlBody = contents;

        return builder.ToMessageBody();
    }


    public abstract IEnumerable<MailBoxMail> GetMails();

    public abstract void GetMailAsEml(MailBoxMail mail, Stream stream);

    public abstract void DeleteMail(MailBoxMail mail, string subject);

    public abstract void MoveMailToErrorFolder(MailBoxMail mail, string subject);

    public abstract void SendMessage(string recipient, string sender, string subject, string bodytext);

    public abstract void Dispose();
}
