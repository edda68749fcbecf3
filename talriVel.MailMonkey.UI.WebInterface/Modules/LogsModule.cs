/*
 * Serves an admin-only page that shows the latest log text. The route handler fetches the text
 * from the logging service, HTML-encodes it and turns its line breaks into <br> tags, then renders
 * it in the Logs view together with the user's details.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Logs;
using Nancy;
using Nancy.Cookies;
using Nancy.Responses.Negotiation;
using Nancy.Security;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
    public class LogsModule : NancyModule
    {
        private ILoggingService _loggingService;
        private IDataStore _dataStore;

        public LogsModule(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;

            this.RequiresAuthentication();
            // Besides being signed in, the user must hold a claim whose value is exactly "Admin".
            this.RequiresClaims(x => x.Value == "Admin");

            this.Get("/Logs/", args => { return GetLogentries(dataStore); });
        }

        private string ReplaceLineBreaksForHtml(string input)
        {
            // Encoding runs first so that the <br> tags added next stay markup while the log text
            // stays literal. Dropping \r makes a CRLF yield one break: "a<b\r\nc" becomes
            // "a&lt;b<br>c".
            input = WebUtility.HtmlEncode(input);
            input = input.Replace("\n", "<br>");
            input = input.Replace("\r", string.Empty);
            return input;
        }

        public Negotiator GetLogentries(IDataStore dataStore)
        {
            var latestLogs = _loggingService.GetLatestLogs();
            var logsContent = ReplaceLineBreaksForHtml(latestLogs);
            var logsViewModel = new LogsViewModel();
            logsViewModel.Logtext = logsContent;
            logsViewModel.FillUserProperties(Context);
            return View["Logs/Index.html", logsViewModel];
        }
    }
}
