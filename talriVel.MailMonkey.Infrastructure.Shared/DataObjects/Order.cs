/*
 * A mail order and everything needed to run it. It holds the data source settings (type, folder id
 * and OCL expressions), OCL expressions for subject, sender and recipients, the template choice,
 * notification flags and an optional XML server command. It also holds schedule settings and
 * running progress. IDataStore stores and finds orders, including by template file name, by send
 * config and by scheduled state. IMailMonkeyScheduler computes the next fire time from an order.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class Order
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public Guid? CreatedBy { get; set; }
        public Guid? Owner { get; set; }
        public Guid? SendConfig { get; set; }
        public DateTime CreatedAt { get; set; }
        public Guid? ModifiedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public DataSourceType DataSourceType { get; set; }
        public long? DataSourceFolderId { get; set; }
        public string DataSourceOcl { get; set; }
        public string DataSourceOclCondition { get; set; }
        public string DataSourceOclSingleObjectCondition { get; set; }
        public string SubjectOcl { get; set; }
        public string SenderEmailOcl { get; set; }
        public string SenderNameOcl { get; set; }
        public string RecipientOcl { get; set; }
        public string RecipientCcOcl { get; set; }
        public string RecipientBccOcl { get; set; }
        public string Template { get; set; }
        public bool UseTemplateFromDataSourceFolder { get; set; }
        public string MasterTemplate { get; set; }
        public bool SaveEml { get; set; }
        public bool SendMsgToUserOnJobStart { get; set; }
        public bool SendMsgToUserOnJobFailure { get; set; }
        public bool SendOrderReportWhenJobFinished { get; set; }
        public bool ExecuteXMLServerCommandOnSuccess { get; set; }
        /// <summary>
        /// Picks the owner id: Owner when set, otherwise CreatedBy, otherwise Guid.Empty. For
        /// example, Owner null with CreatedBy X returns X. Both null return Guid.Empty.
        /// </summary>
        public Guid GetOwner()
        {
            if (Owner != null)
            {
                return (Guid)Owner;
            }

            if (CreatedBy != null)
            {
                return (Guid)CreatedBy;
            }

            return Guid.Empty;
        }
        public string XMLServerCommandOnSuccess { get; set; }
        public bool IsScheduled { get; set; }
        public SchedulerType SchedulerType { get; set; }
        public DateTime SchedulerStartDateTime { get; set; }
        /// <summary>
        /// Nullable, so an order can exist without a computed next run.
        /// </summary>
        public DateTime? CalculatedNextRunDateTime { get; set; }
        public string SchedulerCron { get; set; }
        public SchedulerIntervalType SchedulerIntervalType { get; set; }
        public int SchedulerIntervalValue { get; set; }
        public OrderStatus OrderStatus { get; set; }
        /// <summary>
        /// RunningCurrentMessage and RunningMessageCount together give progress through the
        /// messages of the current run.
        /// </summary>
        public int RunningCurrentMessage { get; set; }
        public int RunningMessageCount { get; set; }
        public bool IsValid { get; set; }
        public bool SendOnlyOneEmailToTheSameRecipient { get; set; }
    }
}
