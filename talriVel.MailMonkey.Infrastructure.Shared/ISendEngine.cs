/*
 * Sends one HTML message with recipients, attachments and an optional send config id, and can save
 * it as EML or send in test mode.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface ISendEngine
    {
        SendMessageResult SendMessage(string senderEmail, string senderName, string subject, string[] recipients, string[] cc, string[] bcc, string htmlBodyText, string saveEmlToFolder, List<AttachedFile> attachFiles, Guid? sendConfig, bool saveEml = false, bool testMode = false);
    }
}
