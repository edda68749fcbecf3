/*
 * Holds one message's subject, To/Cc/Bcc addresses and Boldid, plus a send result that starts as
 * success and can later carry an error message.
 */
namespace talriVel.MailMonkey.Core.ExecutingEngine;

internal class OrderRecipient
{
    public OrderRecipient(string subject, string recipient, string recipientCc, string recipientBcc, long boldid)
    {
        Subject = subject;

        Recipient = recipient;
        RecipientCc = recipientCc;
        RecipientBcc = recipientBcc;

        Boldid = boldid;

        // A new instance counts as sent successfully until SendOk is set to false.
        SendOk = true;
    }

    public string Subject { get; set; }

    public string Recipient { get; }

    public string RecipientCc { get; }
    public string RecipientBcc { get; }

    public long Boldid { get; }
    public bool SendOk { get; set; }

    /// <summary>
    /// Stays null unless set, since the constructor never assigns it.
    /// </summary>
    public string ErrorMessage { get; set; }
}
