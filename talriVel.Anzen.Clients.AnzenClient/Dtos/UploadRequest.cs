/*
 * One chunk of a file upload, as sent by UploadInDocument, and its reply. Json.NET writes
 * FileContent as base64, and the nullable ids in the reply stay null when the JSON leaves them
 * out.
 */
using System;

namespace talriVel.Anzen.Clients.AnzenClient.Dtos
{
    public class UploadRequest: WebApiRequest
    {
        public Guid DocumentId { get; set; }
        public Guid? UploadRequestId { get; set; }
        public long StartingAtByte { get; set; }
        public long ByteCount { get; set; }
        public bool IsLastChunk { get; set; }
        public byte[] FileContent { get; set; }
        public string FileName { get; set; }
    }

    public class UploadResponse
    {
        public Guid? UploadRequestId { get; set; }
        public Guid? NewDocumentVersionId { get; set; }
    }
}
