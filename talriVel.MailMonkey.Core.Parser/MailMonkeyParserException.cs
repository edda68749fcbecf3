using System;

namespace talriVel.MailMonkey.Core.Parser
{
    /// <summary>
    /// Parser exceptions
    /// </summary>
    public class MailMonkeyParserException : Exception
    {
        /// <summary>
        /// Parser exceptions
        /// </summary>
        public MailMonkeyParserException(string Message) : base(Message)
        {
        }
        /// <summary>
        /// Parser exceptions
        /// </summary>
        public MailMonkeyParserException(string Message, Exception innerException) : base(Message, innerException)
        {
        }
    }
}
