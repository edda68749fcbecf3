/*
 * Defines an exception type whose constructors pass a message, and optionally a causing exception,
 * to Exception.
 */
using System;

namespace talriVel.Anzen.Clients.AnzenClient
{
    public class AnzenClientException : Exception
    {
        public AnzenClientException(string message) : base(message)
        {
        }

        public AnzenClientException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
