namespace talriVel.VertecXmlConnector
{
    using System;
    
    /// <summary>
    /// Rewrites text for the XML server: code points above the Basic Multilingual Plane become "?",
    /// and request text can be re-encoded into the server's configured code page.
    /// </summary>
    internal static class VertecEncoding
    {
        /// <summary>
        /// Change high code points in multi-byte characters (UTF) since Vertec just understands UCS2.
        /// </summary>
        internal static string NormalizeUnicodeForVertec(Connector connector, string sourceString)
        {
            // Vertec does not support high code points in unicode
            var utf32Encoding = System.Text.Encoding.UTF32;
            // UTF-32 gives every code point exactly four bytes, so the loop below can step by 4
            // and read one whole character per step, surrogate pairs included.
            byte[]
                utf32EncodingBytes =
                    utf32Encoding.GetBytes(
                        sourceString); // based on code at http://stackoverflow.com/questions/15111664/how-can-i-remove-unicode-surrogate-characters-from-a-string-c-sharp
            // go thru the byte array to convert Code points outside the normal range of unicode into a question mark ..
            for (int byteCounter = 0; byteCounter < utf32EncodingBytes.Length; byteCounter += 4)
            {
                var a = utf32EncodingBytes[byteCounter];
                var b = utf32EncodingBytes[byteCounter + 1];
                var c = utf32EncodingBytes[byteCounter + 2];
                var d = utf32EncodingBytes[byteCounter + 3];

                var chars = new byte[] {a, b, c, d};

                // UTF32 is little-endian, so these four bytes give the code point as an int, for
                // example "😀" reads as 0x1F600.
                var codePoint = BitConverter.ToInt32(chars, 0);
                if (codePoint > 0xffff)
                {
                    // The four bytes are rewritten to little-endian 0x3F, so the whole
                    // supplementary character becomes a single "?" and is not split into two
                    // half-surrogates.
                    utf32EncodingBytes[byteCounter + 3] = 0x00;
                    utf32EncodingBytes[byteCounter + 2] = 0x00;
                    utf32EncodingBytes[byteCounter + 1] = 0x00;
                    utf32EncodingBytes[byteCounter] = 0x3f; // "?"
                }
            }

            string xmlMessageUnicode = utf32Encoding.GetString(utf32EncodingBytes);
            return xmlMessageUnicode;
        }

        /// <summary>
        /// A null input gives null. When the connector's encoding is 1, non-ASCII text is cut down
        /// to ASCII; any other value is used as a code page to round-trip the string.
        /// </summary>
        internal static string ChangeUtf8EncodingToVertecTargetEncoding(Connector connector, string sourceString)
        {
            if (sourceString == null)
            {
                return null;
            }

            // These characters are only used in the encoding-1 branch below.
            var sourceStringBuffer = sourceString.ToCharArray();

            if (connector.GetVertecEncoding() != 1)
            {
                // A code page that cannot represent a character makes Encoding.Convert put in that
                // encoding's replacement character.
                var vertecEncoding = System.Text.Encoding.GetEncoding(connector.GetVertecEncoding());
                var sourceEncoding = System.Text.Encoding.UTF8;

                // get bytes of original sourceString 
                byte[] originalBytes = sourceEncoding.GetBytes(sourceString);
                // convert from utf-8 to .xml.servers legacy encoding
                byte[] convertedBytes = System.Text.Encoding.Convert(sourceEncoding, vertecEncoding, originalBytes);
                // turn bytes back into string
                var convertedString = vertecEncoding.GetString(convertedBytes);

                return convertedString;
            }
            else
            {
                // This works character by character, so each non-ASCII character turns into a
                // space; for example "é" becomes a single space.
                for (var i = 0; i < sourceStringBuffer.Length; i++)
                {
                    if (sourceStringBuffer[i] > 127) // Replacement for non Latin-1 Chars
                    {
                        sourceStringBuffer[i] = ' ';
                    }
                }

                return new string(sourceStringBuffer);
            }
        }
    }
}
