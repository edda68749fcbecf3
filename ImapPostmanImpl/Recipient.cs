/*
 * Holds an email address with an optional name, recipient kind and object id.
 */
namespace ImapPostmanImpl
{
    public class Recipient
    {
        public Recipient(string emailAddress)
        {
            Emailaddress = emailAddress;
        }

        public string Emailaddress { get; set; }
        public string NameFromVertec { get; set; }
        /// <summary>
        /// Null means no kind has been assigned yet.
        /// </summary>
        public RecipientType? RecipientType { get; set; }
        public long? ObjectId { get; set; }


    }

    public enum RecipientType

    { VertecUser, VertecAddress }

}
