/*
 * Holds the add-in's Outlook application and task panes, and the static Globals access through
 * which ConfigForm reaches the session's folders.
 */
namespace mineTia
{
    public sealed partial class ThisAddIn
    {
        internal Microsoft.Office.Interop.Outlook.Application Application;
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
    }

    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        internal static ThisAddIn ThisAddIn { get; set; }

        internal static Microsoft.Office.Tools.Outlook.Factory Factory { get; set; }
    }
}
