/*
 * One template as a list row: its identity, names, owner and visibility flags, and its creation
 * and change times.
 */
using System;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates
{
    public class TemplateViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string TranslatedFileName { get; set; }
        public bool IsPublic { get; set; }
        public bool IsOwnTemplate { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Nullable, so a template that was never changed has no change time.
        /// </summary>
        public DateTime? ModifiedAt { get; set; }
    }
}
