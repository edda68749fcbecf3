/*
 * Carries the template editor: the file names, the template's name, content and visibility,
 * whether a template is being created, and the validation flags. The new file name is posted in
 * Base64 and decoded by NewFileNameFromBase64.
 */
using System;
using System.Text;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates
{
    public class EditTemplateViewModel : MasterViewModel
    {
        public string FileName { get; set; }
        public string NewFileName { get; set; }
        /// <summary>
        /// The new file name as the edit form sends it, Base64 of its UTF-8 bytes.
        /// </summary>
        public string NewFileNameB64 { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public bool IsPublic { get; set; }
        public bool CreationMode { get; set; }
        public bool SuccessfulSaved { get; set; }
        public TemplateValidationInfo TemplateValidationInfo { get; set; } = new TemplateValidationInfo();

        /// <summary>
        /// For example, YS5odG1s decodes to a.html. Convert.FromBase64String throws on null or on
        /// text that is not Base64, and the exception is not caught here.
        /// </summary>
        internal string NewFileNameFromBase64()
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(NewFileNameB64));
        }

        /// <summary>
        /// Only an empty or null Name fails, and the overall flag copies that single check.
        /// </summary>
        internal bool IsValid()
        {
            TemplateValidationInfo.NameIsInvalid = string.IsNullOrEmpty(Name);
            TemplateValidationInfo.Invalid = TemplateValidationInfo.NameIsInvalid;
            return !TemplateValidationInfo.Invalid;
        }
    }

    public class TemplateValidationInfo
    {
        public bool Invalid { get; set; }
        public bool NameIsInvalid { get; internal set; }
        public bool NoFileAccess { get; internal set; }
    }
}
