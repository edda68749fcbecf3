/*
 * Provides a document store for paths that begin with anzen:\ and are served through a client that
 * is created only when first needed. Callers set the url, username and password first. The first
 * search then builds the client under a lock and reuses it until ClearCredentials drops it. A
 * search normalizes the folder, lists its content, skips subfolders and downloads every file into
 * an in-memory stream, which is returned with the file name.
 */
using talriVel.Anzen.Clients.AnzenClient;
using talriVel.MailMonkey.Infrastructure.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.MailMonkey.Data.DocumentStoreExtensions
{
    public class AnzenDocumentStore : IDocumentStore
    {
        bool _credentialsAreSet = false;
        /// <summary>
        /// Compared only against lower-cased input. The literal is anzen: plus one backslash, seven
        /// characters, which is exactly what RemoveAnzenPrefix cuts off.
        /// </summary>
        const string _anzenPrefixLowerCase = "anzen:\\";
        string _username;
        string _password;
        string _url;
        private AnzenClient _anzenClient;
        /// <summary>
        /// Guards _anzenClient so that lazy creation in GetAnzenClient and the reset in
        /// ClearCredentials cannot interleave.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Each of these characters is turned into a hyphen in the folder path before the folder is
        /// queried.
        /// </summary>
        private readonly List<char> _notAllowedSpecialCharsInVertec = new List<char>()
        {
            '&', '~', '\'', '#', '%', '*', ':', '<', '>', '?', '{', '}', '|'
        };


        public AnzenDocumentStore()
        {
        }

        /// <summary>
        /// Only the cached client is dropped; the stored url, username and password remain, so the
        /// next GetAnzenClient rebuilds from them.
        /// </summary>
        public void ClearCredentials()
        {
            lock (_lock)
            {
                _anzenClient = null;
            }
        }

        /// <summary>
        /// Creates the client once and returns that same instance on later calls. The url and
        /// username must be non-empty, while the password is passed on as given.
        /// </summary>
        private AnzenClient GetAnzenClient()
        {
            lock (_lock)
            {
                if (_anzenClient == null)
                {
                    if (string.IsNullOrEmpty(_url))
                        throw new NullReferenceException("Anzen Url is missing.");
                    if (string.IsNullOrEmpty(_username))
                        throw new NullReferenceException("Anzen Username is missing.");

                    _anzenClient = new AnzenClient(_url, _username, _password);
                }

                return _anzenClient;
            }
        }

        /// <summary>
        /// Only stores the values. A client that is already cached keeps the old values until
        /// ClearCredentials is called.
        /// </summary>
        public void SetCredentials(string username, string password, string url)
        {
            _username = username;
            _password = password;
            _url = url;
        }

        /// <summary>
        /// Only the url decides the result; username and password are not looked at.
        /// </summary>
        public bool AreCredentialsSet()
        {
            return !string.IsNullOrEmpty(_url);
        }

        /// <summary>
        /// Case-insensitive, so ANZEN:\Projects also matches.
        /// </summary>
        public bool isCorrectDocumentStore(string prefix)
        {
            return prefix.ToLowerInvariant().StartsWith(_anzenPrefixLowerCase);
        }

        public string GetMimeType(string documentPath)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttachedFile> EnumerateDocuments(string folder)
        {
            throw new NotImplementedException();
        }

        public System.IO.Stream GetDocumentAsStream(string documentPath)
        {
            throw new NotImplementedException();
        }

        public void UploadDocument(string targetPath, string targetFileName, string sourcePathAndName)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<AttachedFile> SearchDocuments(string folder, string searchPattern)
        {
            var anzenClient = GetAnzenClient();
            folder = NormalizeFolder(folder);
            FolderContent result = anzenClient.GetFolderContent(folder, searchPattern);
            // Checked before any download starts, so no file content is fetched for an invalid
            // license.
            if (result.LicenseIsInvalid)
            {
                throw new MailMonkeyException("Anzen-License is invalid.");
            }

            var files = new List<AttachedFile>();
            // Subfolders are left out; only items whose IsFolder flag is false are downloaded.
            foreach (FolderItem folderItem in result.Objects.Where(x => x.IsFolder == false))
            {
                var file = new AttachedFile { FileName = folderItem.Name };

                var fileContent = new System.IO.MemoryStream();
                var downloadedFile = anzenClient.DownloadDocument(folderItem.Id);
                downloadedFile.CopyTo(fileContent);
                downloadedFile.Dispose();

                file.Content = fileContent;
                files.Add(file);
            }

            return files;
        }

        private string ReplaceSpecialCharactersLikeVertec(string folder)
        {
            foreach (var item in _notAllowedSpecialCharsInVertec)
            {
                folder = folder.Replace(item, '-');
            }
            return folder;
        }

        /// <summary>
        /// Example: anzen:\Projects\A&amp;B\ becomes Projects\A&amp;B\, then Projects/A&amp;B/,
        /// then Projects/A&amp;B after one trailing slash is cut, and finally Projects/A-B.
        /// </summary>
        private string NormalizeFolder(string folder)
        {
            folder = RemoveAnzenPrefix(folder);
            folder = folder.Replace("\\", "/");
            if (folder.EndsWith("/"))
                folder = folder.Substring(0, folder.Length - 1);
            folder = ReplaceSpecialCharactersLikeVertec(folder);
            return folder;
        }

        private string RemoveAnzenPrefix(string path)
        {
            if (path.ToLower().StartsWith(_anzenPrefixLowerCase))
                return path.Substring(_anzenPrefixLowerCase.Length);
            return path;
        }
    }
}
