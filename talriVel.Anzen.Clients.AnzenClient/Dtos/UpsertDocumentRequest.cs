/*
 * Body and reply for UpsertDocument. The list properties start empty; UpsertDocument overwrites
 * Folders and ErpObjects but leaves Tags empty. The reply extends WebApiResponse, so Successful is
 * read along with the new document and version ids.
 */
using System;
using System.Collections.Generic;

namespace talriVel.Anzen.Clients.AnzenClient.Dtos
{
    internal class UpsertDocumentRequest : WebApiRequest
    {
        public string Title { get; set; }
        public string Foreignidentifier { get; set; }
        public byte[] FileContent { get; set; }
        public string FileName { get; set; }
        public List<string> Folders { get; set; } = new List<string>();
        public List<string> Tags { get; set; } = new List<string>();
        public List<ErpObject> ErpObjects { get; set; } = new List<ErpObject>();
        public bool UpdateErpObjects { get; set; }
        public string Documenttype { get; set; }
    }

    public class UpsertDocumentResponse : WebApiResponse
    {
        public Guid documentId { get; set; }
        public Guid documentVersionId { get; set; }
    }
}
