/*
 * An Exception subclass adding no members of its own; its two constructors only pass a message,
 * and optionally a causing exception, to Exception.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class DataStoreException : Exception
    {
        public DataStoreException(string Message) : base(Message) { }

        /// <summary>
        /// Keeps the causing exception as InnerException so its stack trace survives rethrowing.
        /// </summary>
        public DataStoreException(string Message, Exception innerException) : base(Message, innerException) { }
    }
}
