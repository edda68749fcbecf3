/*
 * Another Exception subclass with no extra state, letting callers catch it by type apart from
 * other exceptions.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class MailMonkeyException : Exception
    {
        public MailMonkeyException(string Message) : base(Message) { }

        /// <summary>
        /// Passing innerException to the base constructor keeps the causing exception and its stack
        /// trace.
        /// </summary>
        public MailMonkeyException(string Message, Exception innerException) : base(Message, innerException) { }
    }
}
