/*
 * Upload request that adds the file content as a Base64 string.
 */
namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class UploadFileViewModel : UploadDownloadFileViewModelBase
    {
        public string ContentB64 { get; set; }
    }
}
