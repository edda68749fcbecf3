using System;
using System.Collections.Generic;

namespace mineTia
{
    public class ConfigObject
    {
        /// <summary>
        /// Nullable so rows added in a grid can exist without an id until they are saved.
        /// </summary>
        public Guid? Id { get; set; }

        public SyncObjectType SyncObjectType { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the MAPI folder id of the job.
        /// </summary>
        public string OutlookFolderId { get; set; }

        /// <summary>
        /// Gets or sets the MAPI folder store id of the job.
        /// </summary>
        public string OutlookFolderStoreId { get; set; }


        /// <summary>
        /// Serialized as a number; zero when never set.
        /// </summary>
        public long VertecFolderId { get; set; }



        public SyncType SyncType { get; set; }

        /// <summary>
        /// Gets or sets the job state.
        /// </summary>
        public SyncState SyncState { get; set; }

        public ErrorState ErrorState { get; set; }

        public List<ExpressionMapFromVertec> ExpressionMapsFromVertec { get; set; }
        /// <summary>
        /// Null mapping list counts as zero extra expressions.
        /// </summary>
        public int CountOfAdditionalExpressions {
            get
            {
                if (ExpressionMapsFromVertec != null)
                    return ExpressionMapsFromVertec.Count;
                return 0;
            }
        }

        public string LogMessage { get; set; }
    }
}
