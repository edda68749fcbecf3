/*
 * Contract for delivering mailbox mails to Vertec and counting active Vertec users.
 */
namespace talriVel.ImapDropBox.Shared
{
    public interface IImapPostman
    {

        void DeliverMailsToVertec();

        long GetActiveVertecUsers();

    }
}
