/*
 * Ids and folder path returned by GetDocumentByPath; Guid fields missing from the JSON read as
 * Guid.Empty.
 */
using System;

namespace talriVel.Anzen.Clients.AnzenClient.Dtos
{
    public class GetDocumentByPathResponse
    {
        public Guid DocumentId { get; set; }
        public Guid DocumentVersionId { get; set; }
        public Guid FolderId { get; set; }
        public string FolderPath { get; set; }
    }
}
