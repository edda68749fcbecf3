/*
 * Pairs parsed text with invalid messages; both are set only in the constructor.
 */
using System.Collections.Generic;

namespace ImapPostmanImpl
{
    internal class RecognizerResult
    {
        internal List<string> invalidMessages { get; }
        internal string parsedText { get; }
        public RecognizerResult(string parsedText, List<string> invalidMessages)
        { 
           this.parsedText = parsedText;
           // Keeps the passed list itself, not a copy.
           this.invalidMessages = invalidMessages;
        }
    }
}
