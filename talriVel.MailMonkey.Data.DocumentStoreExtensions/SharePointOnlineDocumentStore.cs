/*
 * Adapts the SharePoint Online connector to the document store contract for paths that begin with
 * sharepoint:\. One connector is created in the constructor and receives the credentials and
 * logger directly, while a local flag records whether SetCredentials has run. Enumerate and search
 * results are turned into attached files by downloading each document by id into memory. Upload,
 * MIME type and path-based reads pass straight through to the connector.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.SharePointOnlineConnector;
using System;
using System.Collections.Generic;
using System.IO;

namespace talriVel.MailMonkey.Data.DocumentStoreExtensions
{
    public class SharePointOnlineDocumentStore : IDocumentStore
    {
        /// <summary>
        /// Only SetCredentials sets this flag and only ClearCredentials resets it. It does not
        /// reflect what the connector itself holds.
        /// </summary>
        bool _credentialsAreSet = false;
        /// <summary>
        /// Twelve characters long; compared only against lower-cased input.
        /// </summary>
        const string _SharePointPrefixLowerCase = "sharepoint:\\";
        private SharePointOnlineConnector.SharePointOnlineDocumentStore _connector;


        public SharePointOnlineDocumentStore()
        {
            _connector = new SharePointOnlineConnector.SharePointOnlineDocumentStore();
        }

        /// <summary>
        /// Resets just the local flag; the connector keeps the credentials it was given.
        /// </summary>
        public void ClearCredentials()
        {
            _credentialsAreSet = false;
        }

        public bool AreCredentialsSet()
        {
            return _credentialsAreSet;
        }

        /// <summary>
        /// The flag is set only after the connector call returns, so if that call throws,
        /// AreCredentialsSet stays false.
        /// </summary>
        public void SetCredentials(string dmsSharePointApplicationId, 
                                   string dmsSharePointApplicationSecret, 
                                   string dmsSharePointDocumentLibraryUrl)
        {
            _connector.SetCredentials(dmsSharePointApplicationId, dmsSharePointApplicationSecret, dmsSharePointDocumentLibraryUrl);
            _credentialsAreSet = true;
        }

        public void SetLogger(ISharePointOnlineLogger logger)
        {
            _connector.SetLogger(logger);
        }

        /// <summary>
        /// Case-insensitive, so SharePoint:\Docs also matches.
        /// </summary>
        public bool isCorrectDocumentStore(string prefix)
        {
            return prefix.ToLowerInvariant().StartsWith(_SharePointPrefixLowerCase);
        }


        public void UploadDocument(string targetPath, string targetFileName, string sourcePathAndName)
        {
            _connector.UploadDocument(targetPath, targetFileName, sourcePathAndName);
        }

        public string GetMimeType(string documentPath)
        {
            return _connector.GetMimeType(documentPath);
        }

        public IEnumerable<AttachedFile> EnumerateDocuments(string folder)
        {
            var fileCollection = _connector.EnumerateDocuments(folder);
            return GetAsAttachedFiles(fileCollection);
        }

        public IEnumerable<AttachedFile> SearchDocuments(string folder, string searchPattern)
        {
            var fileCollection = _connector.SearchDocuments(folder, searchPattern);
            return GetAsAttachedFiles(fileCollection);
        }

        /// <summary>
        /// Downloads each listed document one after another by its id and copies it fully into
        /// memory. The using block disposes each source stream once it has been copied. The result
        /// is a finished list, so the connector results are walked only once.
        /// </summary>
        private List<AttachedFile> GetAsAttachedFiles(IEnumerable<SharePointDocument> spFiles)
        {
            var attachements = new List<AttachedFile>();
            foreach (var file in spFiles)
            {
                var mmOutlookFile = new AttachedFile();
                mmOutlookFile.FileName = file.Name;

                var fileStream = new MemoryStream();
                using (var fileContent = GetDocumentByIdAsStream(file.Id))
                {
                    fileContent.CopyTo(fileStream);
                }

                mmOutlookFile.Content = fileStream;
                attachements.Add(mmOutlookFile);
            }
            return attachements;
        }

        public Stream GetDocumentByIdAsStream(string documentId)
        {
            return _connector.GetDocumentByIdAsStream(documentId);
        }

        public Stream GetDocumentAsStream(string documentPath)
        {
            return _connector.GetDocumentAsStream(documentPath);
        }
    }
}
