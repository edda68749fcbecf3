/*
 * Lets a client download files from server paths, or upload base64-encoded content to them, with
 * both routes gated by IsAllowed. IsAllowed reads appSettings on each call: a feature switch, a
 * single username and password, and a comma-separated list of folder prefixes that the full file
 * path must start with. A refused check answers 403, and other exceptions are logged and rethrown.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using talriVel.ImapDropBox.Shared;
using talriVel.ImapDropBox.WebUI.ViewModels;
using talriVel.MailConnector.SharedDTOs;

namespace talriVel.ImapDropBox.WebUI.Modules
{
    public class UploadDownloadModule : NancyModule
    {
        private IDataStore _dataStore;
        private ILoggingService _loggingService;
        public UploadDownloadModule(IDataStore dataStore, ILoggingService loggingService, IVertecConnection vertecConnection, ILicenseValidator licenseValidator)
        {
            _dataStore = dataStore;
            _loggingService = loggingService;

            // Sends the file back as an attachment with a MIME type derived from its file name. A
            // missing file is logged and answered with 404.
            Post<Response>("uploaddownload/downloadfile", parameters =>
            {
                try
                {
                    var model = this.Bind<DownloadFileViewModel>();

                    if(IsAllowed(model) == false)
                    {
                        return HttpStatusCode.Forbidden;
                    }

                    if (File.Exists(model.Filename) == false)
                    {
                        _loggingService.Log(LogSeverity.Error, $"Tried to download not existing file '{model.Filename}'.");

                        return HttpStatusCode.NotFound;
                    }

                    // The stream opened here is handed to Nancy through the StreamResponse
                    // delegate, which supplies it when the response body is written.
                    var fileStream = new FileStream(model.Filename, FileMode.Open, FileAccess.Read);
                    string name = Path.GetFileName(model.Filename);

                    StreamResponse result = new StreamResponse(() => fileStream, MimeTypes.GetMimeType(name));
                    return result.AsAttachment(name);
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });

            Post<HttpStatusCode>("uploaddownload/uploadfile", parameters =>
            {
                try
                {
                    var model = this.Bind<UploadFileViewModel>();
                    if (IsAllowed(model) == false)
                    {
                        return HttpStatusCode.Forbidden;
                    }

                    // Invalid base64 throws FormatException here, which reaches the outer handler
                    // before any file is opened.
                    byte[] bytes = Convert.FromBase64String(model.ContentB64);
                    // FileMode.Create truncates an existing file or creates a new one.
                    using (FileStream stream = new FileStream(model.Filename, FileMode.Create, FileAccess.Write))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    return HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    _loggingService.Log(LogSeverity.Error, ex);
                    throw;
                }
            });
        }

        /// <summary>
        /// Checks run in order and the first failure returns false. A missing switch, username or
        /// folders key yields null and makes ToLower or Split throw, which the calling route logs
        /// and rethrows.
        /// </summary>
        private bool IsAllowed(UploadDownloadFileViewModelBase uploadDownloadFileViewModelBase)
        {
            string enabledString = System.Configuration.ConfigurationManager.AppSettings["UploadDownloadEnabled"];
            if (enabledString.ToLower() != "true")
            {
                _loggingService.Log(LogSeverity.Error, "Tried to download file but UploadDownload is not enabled");
                return false;
            }

            // The username is compared case-insensitively, while the password below must match
            // exactly.
            if (System.Configuration.ConfigurationManager.AppSettings["UploadDownloadUsername"].ToLower() != uploadDownloadFileViewModelBase.Username.ToLower())
            {
                _loggingService.Log(LogSeverity.Error, "Tried to download file but Username is wrong.");
                return false;
            }

            if (System.Configuration.ConfigurationManager.AppSettings["UploadDownloadPassword"] != uploadDownloadFileViewModelBase.Password)
            {
                _loggingService.Log(LogSeverity.Error, "Tried to download file but Password is wrong.");
                return false;
            }

            // Entries are not trimmed, and one prefix match is enough. With folders
            // "C:\Data,D:\Share" and a request for "c:\data\in\a.txt", the lowercased full path
            // starts with "c:\data" and passes.
            string[] folders = System.Configuration.ConfigurationManager.AppSettings["UploadDownloadFolders"].Split(',');
            bool andAFolderMatch = false;
            // The full path, so that ".." segments cannot lead out of an allowed folder.
            string filename = Path.GetFullPath(uploadDownloadFileViewModelBase.Filename);
            foreach (string folder in folders)
            {
                if (filename.ToLower().StartsWith(folder.ToLower()))
                {
                    andAFolderMatch = true;
                }
            }

            // A path outside every folder is refused without a log entry, unlike the checks above.
            if (andAFolderMatch == false)
            {
                return false;
            }

            return true;
        }
    }
}
