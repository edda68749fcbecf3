/*
 * Reuses the shared contact folder request unchanged as the web view model.
 */
using talriVel.MailConnector.SharedDTOs;

namespace talriVel.ImapDropBox.WebUI.ViewModels
{
    public class GetContactsViewModel : GetContactFolderRequest
    {
    }
}
