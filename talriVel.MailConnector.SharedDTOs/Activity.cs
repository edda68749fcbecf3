/*
 * Holds one activity record, with completion state, optional calendar start and duration, and raw
 * content bytes. It computes a SHA-1 hex fingerprint over those fields and its additional
 * expressions, and GetHashCode reuses that fingerprint.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class Activity
    {
        public long Id { get; set; }

        public DateTime Datum { get; set; }

        public bool Erledigt { get; set; }

        public DateTime? ErledigtDatum { get; set; }

        public bool Pendent { get; set; }

        public DateTime? Termin { get; set; }

        public string Titel { get; set; }

        public string Text { get; set; }

        public DateTime? KalenderVon { get; set; }

        public int? KalenderDauer { get; set; }

        public List<string> AdditionalExpressions { get; set; }
        public byte[] Content { get; set; }

        /// <summary>
        /// Builds one string from the fields in fixed order and appends each additional expression
        /// as exp{index}=value. It hashes the string's UTF-8 bytes and returns the digest as
        /// lowercase hex. Reordering the appends changes the result for the same data.
        /// </summary>
        public string GetSHA1Hash()
        {
            System.Text.StringBuilder entityStringBuilder = new System.Text.StringBuilder();

            entityStringBuilder.Append($"datum={Datum}");
            entityStringBuilder.Append($"datum={Erledigt}");
            entityStringBuilder.Append($"datum={ErledigtDatum}");
            entityStringBuilder.Append($"datum={Pendent}");
            entityStringBuilder.Append($"datum={Termin}");
            entityStringBuilder.Append("datum=" + Titel);
            entityStringBuilder.Append("datum=" + Text);
            entityStringBuilder.Append($"datum={KalenderVon}");
            entityStringBuilder.Append($"datum={KalenderDauer}");
            entityStringBuilder.Append($"content={Content}");

            int counter = 0;
            // Expressions keep list order and their index, so the same values in a different order
            // give a different hash. A null list makes foreach throw.
            foreach(var expression in AdditionalExpressions)
            {
                entityStringBuilder.Append($"exp{counter}={expression}");
                counter++;
            }

            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(entityStringBuilder.ToString()));
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                // Each of the 20 digest bytes becomes two hex digits; 255 gives ff.
                for (int i = 0; i < hash.Length; i++)
                {
                    stringBuilder.Append(hash[i].ToString("x2"));
                }

                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Records with equal fingerprints get equal hash codes, because the hex string's own hash
        /// is used.
        /// </summary>
        public override int GetHashCode()
        {
            return GetSHA1Hash().GetHashCode();
        }
    }
}
