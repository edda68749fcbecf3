/*
 * Document storage contract: a store tells from a path prefix whether it handles it. It lists or
 * searches a folder as AttachedFile entries, gives the MIME type and a read stream for one
 * document, and uploads a local file.
 */
using System.Collections.Generic;
using System.IO;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface IDocumentStore
    {
        bool isCorrectDocumentStore(string prefix);
        IEnumerable<AttachedFile> EnumerateDocuments(string folder);
        IEnumerable<AttachedFile> SearchDocuments(string folder, string searchPattern);
        string GetMimeType(string documentPath);
        Stream GetDocumentAsStream(string documentPath);
        void UploadDocument(string targetPath, string targetFileName, string sourcePathAndName);
    }
}
