/*
 * Holds a folder's name and two MAPI identifier strings, which only this assembly can set.
 */
namespace mineTia
{
    public class OutlookFolder
    {
        public OutlookFolder()
        {

        }
        public string FolderMAPIId { get; internal set; }
        public string Name { get; internal set; }
        public string FolderMAPIStoreId { get; internal set; }
    }
}
