/*
 * Credentials and file name shared by the upload and download view models.
 */
namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class UploadDownloadFileViewModelBase
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Filename { get; set; }

    }
}
