/*
 * Download request with only the inherited user, password and file name.
 */
namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class DownloadFileViewModel : UploadDownloadFileViewModelBase
    {
    }
}
