/*
 * Wraps a list of monthly usage entries for display.
 */
using System.Collections.Generic;

namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class UsageViewModel
    {
        public List< UsageInfoViewModel > UsageInfos  { get; set; }
    }

}
