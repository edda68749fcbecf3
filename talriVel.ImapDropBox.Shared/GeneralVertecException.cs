/*
 * An Exception subclass that adds only its own type. Both constructors forward the message, and
 * the inner exception if given, to Exception.
 */
using System;

namespace talriVel.ImapDropBox.Shared
{
    public class GeneralVertecException : Exception
    {
        public GeneralVertecException(string Message) : base(Message)
        {

        }
        public GeneralVertecException(string Message, Exception innerException) : base(Message, innerException)
        {

        }
    }
}
