/*
 * Holds the JSON returned by GetDocumentDetails: a version's metadata plus lists of versions,
 * folders, tags, field values and linked ERP objects. Json.NET matches property names without
 * regard to case when reading, so the mixed casing here still binds. ErpObject is also sent
 * outward inside upsert requests.
 */
using System;
using System.Collections.Generic;

namespace talriVel.Anzen.Clients.AnzenClient.Dtos
{
    public class DocumentDetails
    {
        public Guid documentVersionId { get; set; }
        public Guid documentId { get; set; }
        public string title { get; set; }
        public long versionNo { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedByName { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public string ModifiedByName { get; set; }
        public DateTime? indexedAt { get; set; }
        public bool isIndexQueued { get; set; }
        public bool isIndexFailed { get; set; }
        public Guid documentTypeId { get; set; }
        public int pageCount { get; set; }
        public string fileName { get; set; }
        public string localPath { get; set; }
        public bool canBeDeleted { get; set; }
        public bool canBeModified { get; set; }

        /// <summary>
        /// The lists start empty, so a response that leaves one out gives an empty list instead of
        /// null; an explicit JSON null still replaces it.
        /// </summary>
        public List<DocumentVersionInfo> versions { get; set; } = new List<DocumentVersionInfo>();
        public List<DocumentFolder> documentFolders { get; set; } = new List<DocumentFolder>();
        public List<DocumentTag> documentTags { get; set; } = new List<DocumentTag>();
        public List<DocumentFieldValue> documentFieldValues { get; set; } = new List<DocumentFieldValue>();
        public List<DocumentErpObject> documentErpObjects { get; set; } = new List<DocumentErpObject>();
    }

    /// <summary>
    /// Read form of a linked object; ErpObject carries the same four values for upserts.
    /// </summary>
    public class DocumentErpObject
    {
        public Guid TypeId { get; set; }

        public string TypeName { get; set; }

        public string Name { get; set; }

        public string ForeignIdentifier { get; set; }
    }

    public class DocumentFieldValue
    {
        public Nullable<Guid> Id { get; set; }

        public Guid DocumentTypeFieldId { get; set; }

        public string DocumentTypeFieldName { get; set; }

        public int DocumentTypeFieldType { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Both lists start empty, like those in DocumentDetails, and are kept apart from the
        /// single Value string.
        /// </summary>
        public List<string> SelectableValues { get; set; } = new List<string>();
        public List<string> Values { get; set; } = new List<string>();
        public bool Disabled { get; set; }
    }

    public class DocumentFolder
    {
        public string Path { get; set; }
        public string TotalPath { get; set; }
    }

    public class DocumentTag
    {
        public string Tag { get; set; }
    }

    public class DocumentVersionInfo
    {
        public long VersionNo { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedByName { get; set; }
    }

    /// <summary>
    /// Sent with these lower-case names as the elements of UpsertDocumentRequest.ErpObjects, since
    /// no attribute renames them.
    /// </summary>
    public class ErpObject
    {
        public Guid typeid { get; set; }
        public string typename { get; set; }
        public string name { get; set; }
        public string foreignidentifier { get; set; }
    }
}
