/*
 * Holds one contact with name, company, communication, address and personal fields. It computes a
 * SHA-1 hex fingerprint over all of them except Id, plus the additional expressions. GetHashCode
 * is built on that fingerprint, so the hash changes whenever any of these fields change.
 */
using System;
using System.Collections.Generic;

namespace talriVel.MailConnector.SharedDTOs
{
    public class Contact
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string CompanyName { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNo { get; set; }
        public string MobileNo { get; set; }
        public string FaxNo { get; set; }
        public string Homepage { get; set; }
        public string Address { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public bool isMale { get; set; }
        public string Position { get; set; }
        public DateTime? Birthday { get; set; }
        public List<string> AdditionalExpressions { get; set; }

        /// <summary>
        /// Concatenates label=value pairs in a fixed order, hashes the UTF-8 bytes with SHA-1 and
        /// hex-encodes the digest. Id is not part of the string, so two contacts with different Ids
        /// but identical data get the same hash.
        /// </summary>
        public string GetSHA1Hash()
        {
            System.Text.StringBuilder entityStringBuilder = new System.Text.StringBuilder();

            // Null strings concatenate as nothing, so Name null and Name "" both produce "name=".
            entityStringBuilder.Append("name=" + Name);
            entityStringBuilder.Append("firstName="+FirstName);
            entityStringBuilder.Append("cname="+CompanyName);
            entityStringBuilder.Append("email="+EmailAddress);
            entityStringBuilder.Append("phone="+PhoneNo);
            entityStringBuilder.Append("mobile="+MobileNo);
            entityStringBuilder.Append("fax="+FaxNo);
            entityStringBuilder.Append("home="+Homepage);
            entityStringBuilder.Append("address="+Address);
            entityStringBuilder.Append("street="+Street);
            entityStringBuilder.Append("city="+City);
            entityStringBuilder.Append("zipCode="+ZipCode);
            entityStringBuilder.Append("state="+State);
            entityStringBuilder.Append("country="+Country);
            // The bool is written as True or False.
            entityStringBuilder.Append($"sex={isMale}");
            entityStringBuilder.Append("position="+Position);
            // A null Birthday appends only the label. A set date is formatted with the current
            // culture, so the same date can hash differently under another culture.
            entityStringBuilder.Append($"birthday={Birthday}");

            int counter = 0;
            // AdditionalExpressions must not be null. Each value gets its position, so two
            // expressions append exp0=…exp1=….
            foreach (var expression in AdditionalExpressions)
            {
                entityStringBuilder.Append($"exp{counter}={expression}");
                counter++;
            }

            // The SHA1 instance is disposed by the using block once the digest is built.
            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(entityStringBuilder.ToString()));
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // Two lowercase hex digits per byte; byte 7 gives 07, keeping the output at a
                    // fixed 40 characters.
                    stringBuilder.Append(hash[i].ToString("x2"));
                }

                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Derived from the hex fingerprint, so equal contact data gives an equal hash code within
        /// a process.
        /// </summary>
        public override int GetHashCode()
        {
            return GetSHA1Hash().GetHashCode();
        }
    }
}
