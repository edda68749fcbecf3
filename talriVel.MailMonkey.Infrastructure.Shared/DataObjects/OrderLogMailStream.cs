/*
 * File name plus an open FileStream for one saved mail, as GetOrderLogMail returns it.
 */
using System.IO;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class OrderLogMailStream
    {
        public string FileName { get; set; }
        public FileStream Stream { get; set; }
    }
}
