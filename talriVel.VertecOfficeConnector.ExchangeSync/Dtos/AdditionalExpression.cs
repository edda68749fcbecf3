using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.VertecOfficeConnector.ExchangeSync.Dtos
{
    /// <summary>
    /// additional coding to process user defined field values from Vertec
    /// </summary>
    public class AdditionalExpression
    {
        public string OclExpression;
        public int ExchangeFieldTypeId;
        public string Remarks;
    }

    public class SyncFromVertec
    {
        public bool Active;
        public string WebServiceUrl = "";
        public string RestApiUrl = "";
    }

    /// <summary>
    /// Options for Oulook Posbox
    /// </summary>
    public class SyncOptions {
        public bool SyncAppointmentsToDateInsteadDeadline {get;set;}
    }

    /// <summary>
    /// Config for one Vertec synchronisation connecting a Vertec report to a target Exchange folder
    /// </summary>
    public class SyncConfig
    {
        /// <summary>
        /// Nullable so a missing value in the JSON can be detected; SyncManager throws when it is
        /// unset.
        /// </summary>
        public SyncType? SyncType;
        /// <summary>
        /// SMTP address of the postbox in Exchange (Contacts, Calendar or Tasks)
        /// </summary>
        public string SmtpMailTargetExchangePostbox;
        public string TargetSubFolder;
        public long SourceVertecFolderBoldId;
        public string Remark;
        /// <summary>
        /// true if only sync appointments which startdate is after now
        /// </summary>
        public bool DoNotSyncPast;

        /// <summary>
        /// true if sync whole day appointments
        /// </summary>
        public bool ForceWholeDay;

        /// <summary>
        /// sync process configuration
        /// </summary>
        public List<AdditionalExpression> AdditionalExpressions = new List<AdditionalExpression>();

        /// <summary>
        /// Returns the index of the last matching expression, not a count; null when none matches,
        /// such as with an empty list.
        /// </summary>
        public System.Nullable<int> GetAdditionalExpressionNumberByOutlookFieldId(OutlookField outlookField) {
            System.Nullable<int> lastMatchIndex = null;
            var i = 0;
            foreach (var a in AdditionalExpressions) {

                if (a.ExchangeFieldTypeId == ((int)outlookField)) {
                    lastMatchIndex = i;
                }
                i += 1;
            }
            return lastMatchIndex;
        }
    
    }
}
