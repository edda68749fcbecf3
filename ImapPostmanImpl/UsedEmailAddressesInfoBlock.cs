/*
 * Groups three Recipient lists: recipients, original recipients and senders.
 */
using System.Collections.Generic;

namespace ImapPostmanImpl
{
    public class UsedEmailAddressesInfoBlock
    {
        /// <summary>
        /// Lists start empty rather than null, unless a setter replaces them.
        /// </summary>
        public List<Recipient> Recipients { get; set; } = new List<Recipient>();
        public List<Recipient> OriginalRecipients { get; set; } = new List<Recipient>();
        public List<Recipient> Sender { get; set; } = new List<Recipient>();
    }

}
