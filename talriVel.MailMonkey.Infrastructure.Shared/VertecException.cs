/*
 * Exception type with a parameterless constructor and one that takes a message.
 */
using System;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class VertecException : Exception
    {
        public VertecException()
        {
        }

        public VertecException(string message)
        : base(message)
        {
        }
    }
}
