/*
 * Wraps a JSON web API for storing, browsing and downloading documents. Each public call builds a
 * request object or a query dictionary and passes it to a private sender, which adds the base URL,
 * the timeout and an Authorization header. The header value comes from Login, which the JSON
 * sender calls when no token is held or its expiry has passed, so the first call on an instance
 * also logs in. The URL, credentials and timeout live in mutable fields that the Use and Set
 * methods change before returning this, so those calls chain. Folder browsing and downloading each
 * make two requests in order, and the second uses an id or token returned by the first.
 */
using talriVel.Anzen.Clients.AnzenClient.Dtos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;

namespace talriVel.Anzen.Clients.AnzenClient
{
    public class AnzenClient
    {
        /// <summary>
        /// Matched against lower-cased input, so the check ignores case; its length is also the
        /// number of characters stripped.
        /// </summary>
        private const string _AnzenPrefixLowerCase = "anzen:";

        private string _serverUrl;
        private string _username;
        private string _password;
        private string _token;
        /// <summary>
        /// Expiry copied from the login response and compared with DateTime.UtcNow before each JSON
        /// request.
        /// </summary>
        private DateTime _tokenValidUntil;
        /// <summary>
        /// Seconds; multiplied by 1000 for HttpWebRequest.Timeout, which takes milliseconds, so the
        /// default 60 becomes 60000.
        /// </summary>
        private int _timeoutInSecs;
        /// <summary>
        /// Each of these characters becomes '-' in folder names, after the prefix has been removed.
        /// </summary>
        private readonly List<char> _notAllowedSpecialChars = new List<char>() {
            '&',
            '~',
            '\'',
            '#',
            '%',
            '*',
            ':',
            '<',
            '>',
            '?',
            '{',
            '}',
            '|'
        };

        /// <summary>
        /// Only stores the values; no request is made until the first API call.
        /// </summary>
        public AnzenClient(string serverUrl, string username, string password)
        {
            _serverUrl = serverUrl;
            _username = username;
            _password = password;
            _timeoutInSecs = 60;
        }

        public AnzenClient SetTimeOutInSecs(int secs)
        {
            _timeoutInSecs = secs;
            return this;
        }

        /// <summary>
        /// Like UseUsername and UsePassword, this leaves _token as it is, so requests keep the
        /// current token until it expires or is null.
        /// </summary>
        public AnzenClient UseServerUrl(string serverUrl)
        {
            _serverUrl = serverUrl;
            return this;
        }

        public AnzenClient UseUsername(string username)
        {
            _username = username;
            return this;
        }

        public AnzenClient UsePassword(string password)
        {
            _password = password;
            return this;
        }

        /// <summary>
        /// Ignores case, so "ANZEN:docs" and "anzen:docs" both match; a null argument throws on
        /// ToLowerInvariant.
        /// </summary>
        public bool isCorrectDocumentStore(string prefix)
        {
            return prefix.ToLowerInvariant().StartsWith(_AnzenPrefixLowerCase);
        }

        /// <summary>
        /// Strips the prefix by its length whatever its case, e.g. "Anzen:a/b" gives "a/b"; other
        /// paths come back unchanged.
        /// </summary>
        public string RemoveAnzenPrefix(string path)
        {
            if (isCorrectDocumentStore(path))
            {
                return path.Substring(_AnzenPrefixLowerCase.Length);
            }
            return path;
        }

        /// <summary>
        /// The prefix must go before ':' is replaced, or "anzen:" would turn into "anzen-" and no
        /// longer match. Trace: "anzen:a\b?c/" becomes "anzen:a/b?c/", then "a/b?c/", then "a/b?c",
        /// then "a/b-c". Only one trailing slash is dropped.
        /// </summary>
        private string NormalizeFolder(string folder)
        {
            folder = folder.Replace("\\", "/");
            folder = RemoveAnzenPrefix(folder);
            if (folder.EndsWith("/"))
                folder = folder.Substring(0, folder.Length - 1);
            folder = ReplaceSpecialCharactersLikeVertec(folder);
            return folder;
        }

        /// <summary>
        /// Runs one Replace per listed character, so "x&lt;y&gt;|z" becomes "x-y--z".
        /// </summary>
        private string ReplaceSpecialCharactersLikeVertec(string folder)
        {
            foreach (char c in _notAllowedSpecialChars)
            {
                folder = folder.Replace(c, '-');
            }
            return folder;
        }

        #region Upsert

        /// <summary>
        /// UpdateErpObjects is true only when erpObjects has at least one entry, and a null list
        /// throws on Count. Tags keeps the empty default from the request class.
        /// </summary>
        public UpsertDocumentResponse UpsertDocument(string identifier, string documentType, string title, string filename, List<string> folders, List<ErpObject> erpObjects, byte[] documentContent)
        {
            var request = new UpsertDocumentRequest()
            {
                Documenttype = documentType,
                Title = title,
                FileName = filename,
                Foreignidentifier = identifier,
                Folders = folders,
                ErpObjects = erpObjects,
                UpdateErpObjects = erpObjects.Count > 0,
                FileContent = documentContent
            };
            // The whole file travels in one JSON body, where Json.NET writes documentContent as a
            // base64 string.
            var response = SendJsonPostRequest<UpsertDocumentResponse>(request, "api/document/upsertdocument");
            return response;
        }

        /// <summary>
        /// Sends one byte range of a file: StartingAtByte and ByteCount describe the range and
        /// IsLastChunk marks the final one. Nothing here checks ByteCount against
        /// filecontent.Length.
        /// </summary>
        public UploadResponse UploadInDocument(Guid documentId, Guid? uploadRequestId, long startingAtByte, long byteCount, bool isLastChunk, string filename, byte[] filecontent)
        {
            var request = new UploadRequest()
            {
                DocumentId = documentId,
                UploadRequestId = uploadRequestId,
                StartingAtByte = startingAtByte,
                ByteCount = byteCount,
                IsLastChunk = isLastChunk,
                FileName = filename,
                FileContent = filecontent
            };
            var response = SendJsonPostRequest<UploadResponse>(request, "api/document/upload");
            return response;
        }

        #endregion Upsert
        #region Core functionality
        private T SendJsonPostRequest<T>(WebApiRequest apiRequest, string path)
        {
            return SendJsonRequest<T>(apiRequest, "POST", path);
        }

        private T SendJsonGetRequest<T>(string path, Dictionary<string, string> queryParams = null)
        {
            return SendJsonRequest<T>(null, "GET", path, queryParams);
        }

        private T SendJsonRequest<T>(WebApiRequest apiRequest, string method, string path, Dictionary<string, string> queryParams = null)
        {
            // On a fresh instance both checks can fire, because the default expiry is in the past.
            // The second check runs after the first Login, so it sees the new expiry whenever that
            // login succeeded.
            if (_token == null)
                Login();
            if (_tokenValidUntil < DateTime.UtcNow)
                Login();

            // The first pair gets "?" and later pairs get "&", with keys and values URL-encoded,
            // e.g. {path: "a b/c"} gives "?path=a+b%2fc". A null value becomes an empty one, as in
            // "folderId=". This assumes path holds no query yet.
            if (queryParams != null)
            {
                var index = 0;
                foreach (KeyValuePair<string, string> queryParam in queryParams)
                {
                    if (index == 0)
                        path = path + "?";
                    else
                        path = path + "&";

                    path = path + HttpUtility.UrlEncode(queryParam.Key) + "=" + HttpUtility.UrlEncode(queryParam.Value);

                    index++;
                }
            }

            // The path is appended to the server URL, so a base path in it (a virtual directory)
            // stays, as in Login.
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(new Uri(_serverUrl.TrimEnd('/') + "/" + path.TrimStart('/')));
            http.ContentType = "application/json";
            http.Method = method;
            http.Timeout = _timeoutInSecs * 1000;
            // Uses the name:value form; the token is sent as it is, with no scheme word in front.
            http.Headers.Add("Authorization:" + _token);

            // Only POST writes a body. The using block closes the request stream, which has to
            // happen before GetResponse.
            if (method == "POST")
            {
                using (var streamWriter = new StreamWriter(http.GetRequestStream()))
                {
                    var data = JsonConvert.SerializeObject(apiRequest);
                    streamWriter.Write(data);
                }
            }

            var response = (HttpWebResponse)http.GetResponse();

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new AnzenClientException("Folder not found.");
            }

            // Reads the whole body into a string and deserializes it to T; when T is string, the
            // body must be a JSON string literal.
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                return JsonConvert.DeserializeObject<T>(streamReader.ReadToEnd());
            }
        }

        /// <summary>
        /// Builds the URL, query and header the same way as SendJsonRequest but never logs in, so
        /// it depends on a token that an earlier call obtained.
        /// </summary>
        private Stream SendDownloadGetRequest<T>(string path, Dictionary<string, string> queryParams = null)
        {
            if (queryParams != null)
            {
                var index = 0;
                foreach (KeyValuePair<string, string> queryParam in queryParams)
                {
                    if (index == 0)
                        path = path + "?";
                    else
                        path = path + "&";

                    path = path + HttpUtility.UrlEncode(queryParam.Key) + "=" + HttpUtility.UrlEncode(queryParam.Value);

                    index++;
                }
            }

            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(new Uri(_serverUrl.TrimEnd('/') + "/" + path.TrimStart('/')));
            http.ContentType = "application/json";
            http.Method = "GET";
            http.Timeout = _timeoutInSecs * 1000;
            http.Headers.Add("Authorization:" + _token);

            var response = (HttpWebResponse)http.GetResponse();

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new AnzenClientException("Download not found.");
            }

            // Returns the open response stream without reading it; the caller reads and disposes
            // it.
            return response.GetResponseStream();

        }

        /// <summary>
        /// Posts the credentials as JSON and keeps Token and ValidUntil only when Successful is
        /// true; otherwise the earlier values stay.
        /// </summary>
        private void Login()
        {
            var request = new LoginRequest();
            request.username = _username;
            request.password = _password;

            // Joins without trimming, unlike the other senders, so here _serverUrl is expected to
            // have no trailing slash.
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(new Uri(_serverUrl + "/api/auth/login"));
            http.ContentType = "application/json";
            http.Method = "post";
            http.Timeout = _timeoutInSecs * 1000;

            using (var streamWriter = new StreamWriter(http.GetRequestStream()))
            {
                var data = JsonConvert.SerializeObject(request);
                streamWriter.Write(data);
            }
            var response = (HttpWebResponse)http.GetResponse();

            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                var LoginResult = JsonConvert.DeserializeObject<LoginResponse>(streamReader.ReadToEnd());
                if (LoginResult.Successful)
                {
                    _token = LoginResult.Token;
                    _tokenValidUntil = LoginResult.ValidUntil;
                }
            }
        }
        #endregion Core functionality

        #region Document
        /// <summary>
        /// Sends the path exactly as given; no prefix stripping or normalizing happens on this
        /// route.
        /// </summary>
        public GetDocumentByPathResponse GetDocumentByPath(string path)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>()
            {
                { "path", path }
            };
            return SendJsonGetRequest<GetDocumentByPathResponse>("/api/document/documentbypath", queryParams);
        }
        public DocumentDetails GetDocumentDetails(Guid documentVersionId)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>()
            {
                { "documentVersionId", documentVersionId.ToString() },
            };
            return SendJsonGetRequest<DocumentDetails>("/api/document/details", queryParams);
        }
        #endregion Document

        #region Browse
        /// <summary>
        /// Makes two requests: first the folder path is resolved to an id, then the first page
        /// (pageNo 0, 20 rows) of that folder is fetched, filtered by searchterm. If no id comes
        /// back, folderId is sent empty.
        /// </summary>
        public FolderContent GetFolderContent(string folderpath, string searchterm)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>()
            {
                { "folderpath", folderpath }
            };
            var folderdetails = SendJsonGetRequest<GetFolderByPathResponse>("/api/browse/getfolderbypath", queryParams);
            var folderid = folderdetails.Id;

            string sfolderid = null;
            if (folderid.HasValue)
                sfolderid = folderid.ToString();

            queryParams = new Dictionary<string, string>()
            {
                { "folderId", sfolderid },
                { "pageNo", "0" },
                { "pageSize", "20" },
                { "filterterm", searchterm }
            };
            return SendJsonGetRequest<FolderContent>("/api/browse/foldercontent", queryParams);
        }
        /// <summary>
        /// First asks for a download token as a JSON string, which also logs in if needed. It then
        /// sends the token and the version id to the download route. The caller owns the returned
        /// stream.
        /// </summary>
        public Stream DownloadDocument(Guid documentVersionId)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>()
            {
                { "documentVersionId", documentVersionId.ToString() }
            };
            var response = SendJsonGetRequest<string>("/api/document/generatedownloadtoken", queryParams);
            var downloadToken = response;

            queryParams = new Dictionary<string, string>()
            {
                { "documentVersionId", documentVersionId.ToString() },
                { "downloadToken", downloadToken }
            };
            return SendDownloadGetRequest<string>("/api/document/download", queryParams);
        }
        #endregion Browse
    }

    /// <summary>
    /// Deserialized from the foldercontent response in GetFolderContent.
    /// </summary>
    public class FolderContent
    {
        public long TotalRows { get; set; }
        public IEnumerable<FolderItem> Objects { get; set; }
        public bool LicenseIsInvalid { get; set; }
    }

    /// <summary>
    /// One element of FolderContent.Objects; nullable ids stay null when the JSON omits them.
    /// </summary>
    public class FolderItem
    {
        public System.Guid Id { get; set; }
        public System.Guid? DocumentId { get; set; }
        public bool IsFolder { get; set; }
        public string Name { get; set; }
        public string FileExtension { get; set; }
        public int? PageCount { get; set; }
        public System.Guid? FolderId { get; set; }
        public string TotalPath { get; set; }
    }
}
