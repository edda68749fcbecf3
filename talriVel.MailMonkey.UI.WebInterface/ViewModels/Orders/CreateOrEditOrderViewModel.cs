/*
 * Holds the form of a five-step order wizard. Each step has its own fields, and some have option
 * lists built from enums. Each step also has an IsValidStep method that sets its field flags in
 * OrderValidationInfo and then, through Validated, the overall Invalid flag that the page reads.
 * The steps are checked one at a time, and each check overwrites Invalid with its own outcome. The
 * option-list properties have no setter and are rebuilt from the current enum value on every read.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public class CreateOrEditOrderViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public EditMode EditMode { get; set; }

        // Schritt 1
        public string Name { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Nullable, so a form without a selected send configuration can be detected; step 1
        /// requires a value.
        /// </summary>
        public Guid? SendConfig { get; set; }
        public List<NancyHtmlStringOption> SendConfigOptions { get; set; }
        public string Template { get; set; }
        public List<NancyHtmlStringOption> TemplateOptions { get; set; }
        public string MasterTemplate { get; set; }
        public List<NancyHtmlStringOption> MasterTemplateOptions { get; set; }
        public DataSourceType DataSourceType { get; set; }
        /// <summary>
        /// Rebuilt on every read from the current DataSourceType and two fixed labels; it has no
        /// setter.
        /// </summary>
        public List<NancyHtmlEnumOption> DataSourceTypeOptions { get { return NancyHtmlEnumOptions.FromEnum((int)DataSourceType, typeof(DataSourceType), new[] { "Vertec-Ordner", "OCL-Ausdruck" }); } }
        public bool UseTemplateFromDataSourceFolder { get; set; }

        // Schritt 2
        public string DataSourceFolderId { get; set; }
        public string DataSourceOcl { get; set; }
        public string DataSourceOclCondition { get; set; }
        public string DataSourceOclSingleObjectCondition { get; set; }
        public string SenderNameOcl { get; set; }
        public string SenderEmailOcl { get; set; }
        public string SubjectOcl { get; set; }
        public string RecipientOcl { get; set; }
        public string RecipientCcOcl { get; set; }
        public string RecipientBccOcl { get; set; }
        public bool SendOnlyOneEmailToTheSameRecipient { get; set; }

        // Schritt 3
        public bool SaveEml { get; set; }
        public bool SendMsgToUserOnJobStart { get; set; }
        public bool SendMsgToUserOnJobFailure { get; set; }
        public bool SendOrderReportWhenJobFinished { get; set; }
        public bool IsScheduled { get; set; }
        public bool ExecuteXMLServerCommandOnSuccess { get; set; }
        public string XMLServerCommandOnSuccess { get; set; }

        // Schritt 4
        public SchedulerType SchedulerType { get; set; }
        public List<NancyHtmlEnumOption> SchedulerTypeOptions { get { return NancyHtmlEnumOptions.FromEnum((int)SchedulerType, typeof(SchedulerType), new[] { "Intervall", "Cron-Ausdruck" }); } }
        public DateTime SchedulerStartDateTime { get; set; }

        // Schritt 5
        public string SchedulerCron { get; set; }
        public SchedulerIntervalType SchedulerIntervalType { get; set; }
        /// <summary>
        /// Same pattern as the other option lists, with six fixed labels.
        /// </summary>
        public List<NancyHtmlEnumOption> SchedulerIntervalTypeOptions { get { return NancyHtmlEnumOptions.FromEnum((int)SchedulerIntervalType, typeof(SchedulerIntervalType), new[] { "Minuten", "Stunden", "Tage", "Wochen", "Monate", "Jahre" }); } }
        public int SchedulerIntervalValue { get; set; }
        /// <summary>
        /// Derived from SchedulerType; IsValidStep5 reads the type from its parameter instead of
        /// from this property.
        /// </summary>
        public bool IsCron { get { return SchedulerType == SchedulerType.Cron; } }

        /// <summary>
        /// Created with the model, so every IsValidStep method can write flags without a null
        /// check.
        /// </summary>
        public OrderValidationInfo OrderValidationInfo { get; set; } = new OrderValidationInfo();

        internal bool IsValidStep1()
        {
            OrderValidationInfo.NameIsInvalid = string.IsNullOrEmpty(Name);
            OrderValidationInfo.SendConfigIsInvalid = !SendConfig.HasValue;
            // A template is needed only when it is not taken from the data source folder. With
            // that option on, an empty Template passes.
            OrderValidationInfo.TemplateIsInvalid = !UseTemplateFromDataSourceFolder && string.IsNullOrEmpty(Template);
            return Validated(OrderValidationInfo.NameIsInvalid || OrderValidationInfo.SendConfigIsInvalid || OrderValidationInfo.TemplateIsInvalid);
        }

        internal bool IsValidStep2()
        {
            // Only the flag of the selected source type is written. The other flag keeps its
            // current value (false on a new instance) and still counts in the result below.
            if (DataSourceType == DataSourceType.Folder)
            {
                // The folder id must parse as a long: 12345 passes, while null, empty or 12a
                // fails.
                OrderValidationInfo.DataSourceFolderIdIsInvalid = !long.TryParse(DataSourceFolderId, out _);
            }
            if (DataSourceType == DataSourceType.OCL)
            {
                OrderValidationInfo.DataSourceOclIsInvalid = string.IsNullOrEmpty(DataSourceOcl);
            }
            OrderValidationInfo.SenderEmailOclIsInvalid = string.IsNullOrEmpty(SenderEmailOcl);
            OrderValidationInfo.SubjectOclIsInvalid = string.IsNullOrEmpty(SubjectOcl);
            OrderValidationInfo.RecipientOclIsInvalid = string.IsNullOrEmpty(RecipientOcl);
            return Validated(OrderValidationInfo.DataSourceFolderIdIsInvalid || OrderValidationInfo.DataSourceOclIsInvalid || OrderValidationInfo.SenderEmailOclIsInvalid
                || OrderValidationInfo.SubjectOclIsInvalid || OrderValidationInfo.RecipientOclIsInvalid);
        }

        internal bool IsValidStep3()
        {
            // The command text is required only when running it is switched on.
            OrderValidationInfo.XMLServerCommandOnSuccessIsInvalid = ExecuteXMLServerCommandOnSuccess && string.IsNullOrEmpty(XMLServerCommandOnSuccess);
            return Validated(OrderValidationInfo.XMLServerCommandOnSuccessIsInvalid);
        }

        internal bool IsValidStep4()
        {
            // default(DateTime) is DateTime.MinValue, which is the value of a start time that was
            // never set.
            OrderValidationInfo.SchedulerStartDateTimeIsInvalid = SchedulerStartDateTime == default(DateTime);
            return Validated(OrderValidationInfo.SchedulerStartDateTimeIsInvalid);
        }

        internal bool IsValidStep5(SchedulerType schedulerType)
        {
            // As in step 2, only one of the two flags is written per call, and both feed the
            // result.
            if (schedulerType == SchedulerType.Cron)
            {
                OrderValidationInfo.SchedulerCronIsInvalid = string.IsNullOrEmpty(SchedulerCron);
            }
            else
            {
                // Zero and negative values fail, so 1 is the smallest accepted interval.
                OrderValidationInfo.SchedulerIntervalValueIsInvalid = SchedulerIntervalValue < 1;
            }
            return Validated(OrderValidationInfo.SchedulerCronIsInvalid || OrderValidationInfo.SchedulerIntervalValueIsInvalid);
        }

        /// <summary>
        /// Overwrites the overall Invalid flag with this step's outcome and returns its opposite.
        /// </summary>
        private bool Validated(bool invalid)
        {
            OrderValidationInfo.Invalid = invalid;
            return !invalid;
        }
    }

    public class OrderValidationInfo
    {
        public bool Invalid { get; set; }
        /// <summary>
        /// The field flags have internal setters, so only this assembly sets them, while Invalid
        /// stays publicly settable.
        /// </summary>
        public bool NameIsInvalid { get; internal set; }
        public bool SendConfigIsInvalid { get; internal set; }
        public bool TemplateIsInvalid { get; internal set; }
        public bool DataSourceFolderIdIsInvalid { get; internal set; }
        public bool DataSourceOclIsInvalid { get; internal set; }
        public bool SenderEmailOclIsInvalid { get; internal set; }
        public bool SubjectOclIsInvalid { get; internal set; }
        public bool RecipientOclIsInvalid { get; internal set; }
        public bool XMLServerCommandOnSuccessIsInvalid { get; internal set; }
        public bool SchedulerStartDateTimeIsInvalid { get; internal set; }
        public bool SchedulerCronIsInvalid { get; internal set; }
        public bool SchedulerIntervalValueIsInvalid { get; internal set; }
    }
}
