/*
 * Holds one absence record and turns its fields into a SHA-1 fingerprint, so two records with the
 * same content give the same 40-character lowercase hex string. GetHashCode is derived from that
 * string.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class Absence
    {
        public long Id { get; set; }

        public bool Aktiv { get; set; }

        public string Beschreibung { get; set; }

        public DateTime? BisDatum { get; set; }

        public DateTime Datum { get; set; }

        public int? MinutenAbwesend { get; set; }

        public string Typ { get; set; }

        public List<string> AdditionalExpressions { get; set; }

        /// <summary>
        /// Appends the labelled fields in a fixed order, then each additional expression, and
        /// hashes the UTF-8 bytes. A null string and an empty string append the same text, and
        /// DateTime values are formatted with the current culture, so the result can differ between
        /// cultures.
        /// </summary>
        public string GetSHA1Hash()
        {
            System.Text.StringBuilder entityStringBuilder = new System.Text.StringBuilder();

            entityStringBuilder.Append($"aktiv={Aktiv}");
            entityStringBuilder.Append("beschreibung="+Beschreibung);
            entityStringBuilder.Append($"bisdatum={BisDatum}");
            entityStringBuilder.Append($"datum={Datum}");
            entityStringBuilder.Append($"minutenabwesend={MinutenAbwesend}");
            entityStringBuilder.Append("typ="+Typ);

            int counter = 0;
            // AdditionalExpressions must not be null, since foreach would throw. An empty list
            // adds nothing, and "a","b" appends exp0=aexp1=b.
            foreach (var expression in AdditionalExpressions)
            {
                entityStringBuilder.Append($"exp{counter}={expression}");
                counter++;
            }

            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(entityStringBuilder.ToString()));
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // x2 writes two lowercase hex digits per byte, so 10 becomes 0a and the
                    // 20-byte digest becomes 40 characters.
                    stringBuilder.Append(hash[i].ToString("x2"));
                }

                return stringBuilder.ToString();
            }
        }

        public override int GetHashCode()
        {
            return GetSHA1Hash().GetHashCode();
        }
    }
}
