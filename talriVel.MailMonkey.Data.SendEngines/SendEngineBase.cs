/*
 * Provides the shared steps of the email send engines: turning the caller's addresses, subject,
 * HTML body and attachments into a MimeMessage, and writing a message to a uniquely named .eml
 * file. Both are static helpers with no shared state.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace talriVel.MailMonkey.Data.SendEngines
{
    public abstract class SendEngineBase
    {
        protected static MimeMessage GetMimeMessage(string senderEmail, string senderName, string subject, string[] recipients, string[] cc, string[] bcc, string htmlBodyText, List<AttachedFile> attachFiles)
        {
            MimeMessage message = new MimeMessage();
            message.From.Add(new MailboxAddress(senderName, senderEmail));
            foreach (string recipientString in recipients)
            {
                if (recipientString != null)
                {
                    foreach (string r in recipientString.Split(';'))
                    {
                        if (r.Trim() != string.Empty)
                        {
                            try
                            {
                                message.To.Add(new MailboxAddress(r.Trim(), r.Trim()));
                            }
                            catch (MimeKit.ParseException mpe)
                            {
                                // An invalid address becomes a MailMonkeyException naming the
                                // trimmed text, which stops building the whole message.
                                throw new MailMonkeyException(string.Format("The emailadress '{0}' is invalid.", r.Trim()), mpe);
                            }
                        }
                    }
                }
            }

            if (cc != null)
            {
                foreach (string ccString in cc)
                {
                    if (ccString != null)
                    {
                        foreach (string c in ccString.Split(';'))
                        {
                            if (c.Trim() != string.Empty)
                            {
                                try
                                {
                                    message.Cc.Add(new MailboxAddress(c.Trim(), c.Trim()));
                                }
                                catch (MimeKit.ParseException mpe)
                                {
                                    throw new MailMonkeyException(string.Format("The emailadress '{0}' is invalid.", c.Trim()), mpe);
                                }
                            }
                        }
                    }
                }
            }

            if (bcc != null)
            {
                foreach (string bccString in bcc)
                {
                    if (bccString != null)
                    {
                        foreach (string b in bccString.Split(';'))
                        {
                            if (b.Trim() != string.Empty)
                            {
                                try
                                {
                                    message.Bcc.Add(new MailboxAddress(b.Trim(), b.Trim()));
                                }
                                catch (MimeKit.ParseException mpe)
                                {
                                    throw new MailMonkeyException(string.Format("The emailadress '{0}' is invalid.", b.Trim()), mpe);
                                }
                            }
                        }
                    }
                }
            }
            message.Subject = subject;

            var builder = new BodyBuilder();
            builder.HtmlBody = htmlBodyText;

            // A BodyBuilder with only HtmlBody set yields a single text/html part.
            message.Body = builder.ToMessageBody();

            if (attachFiles.Count > 0)
            {
                // With attachments, the HTML body becomes the first part of a multipart/mixed
                // container, and each file follows as its own part.
                Multipart multipart = new Multipart("mixed");
                multipart.Add(message.Body);
                foreach (AttachedFile attachedFile in attachFiles)
                {
                    // The content type is looked up from the file name's extension through
                    // MimeMapping, with unknown extensions mapping to application/octet-stream,
                    // and the file bytes are Base64-encoded in the message.
                    var attachment = new MimePart(MimeMapping.GetMimeMapping(attachedFile.FileName))
                    {
                        Content = new MimeContent(attachedFile.Content),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = attachedFile.FileName
                    };
                    multipart.Add(attachment);
                }
                message.Body = multipart;
            }
            return message;
        }


        protected static string SaveAsEml(string saveEmlToFolder, MimeMessage message)
        {
            // A new GUID names each file, so in practice FileMode.Create does not overwrite
            // earlier .eml files; the folder must already exist or FileStream throws.
            string emlFileName = Guid.NewGuid().ToString() + ".eml";
            string path = Path.Combine(saveEmlToFolder, emlFileName);

            using (var stream = new FileStream(path, FileMode.Create))
            {
                message.WriteTo(stream);
            }

            // Returns the full combined path, not just the file name, and callers store it as
            // EmlFileName.
            return path;
        }
    }
}
