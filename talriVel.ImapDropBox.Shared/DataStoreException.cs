/*
 * An Exception subclass that adds only its type. Both constructors forward the message, and the
 * inner exception if given, to Exception.
 */
using System;

namespace talriVel.ImapDropBox.Shared
{
    public class DataStoreException : Exception
    {
        public DataStoreException(string Message) : base(Message)
        {

        }
        public DataStoreException(string Message, Exception innerException) : base(Message, innerException)
        {

        }
    }
}
