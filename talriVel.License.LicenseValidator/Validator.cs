/*
 * Verifies an XML-signed license against the public key of a certificate embedded as a manifest
 * resource in the executing assembly, then turns the license body into a LicenseInfo. Validate
 * reads the certificate bytes, loads the license text into an XmlDocument and hands it to
 * VerifyXml. VerifyXml demands exactly one Signature element, checks it with the key, and uses
 * ReferencesDocumentRoot to confirm the signature covers the whole document. Only then is the
 * Signature removed and the rest deserialized with a shared XmlSerializer. Every failure ends in
 * an exception, so a returned result is always valid.
 */
using talriVel.License.LicenseShared;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace talriVel.License.LicenseValidator
{
    public static class Validator
    {
        /// <summary>
        /// Created once for the class and reused by every Validate call.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(LicenseInfo), new Type[] { typeof(LicenseInfo) });

        public static LicenseValidationResult Validate(string license, bool convertFromBase64)
        {
            byte[] data = null;
            var assembly = Assembly.GetExecutingAssembly();

            // Validation #1 - Certificate
            using (MemoryStream ms = new MemoryStream())
            {
                using (Stream certStream = assembly.GetManifestResourceStream("talriVel.License.LicenseValidator.talriVel.cer"))
                {
                    // Copying into a MemoryStream yields the whole certificate as one byte array
                    // for the X509Certificate2 constructor.
                    certStream.CopyTo(ms);
                }
                data = ms.ToArray();
            }

            // Validation #2 - Digital Signature
            var result = string.Empty;
            LicenseInfo info = null;
            try
            {
                using (X509Certificate2 cert = new X509Certificate2(data))
                {
                    using (RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)cert.PublicKey.Key)
                    {
                        XmlDocument doc = new XmlDocument();
                        // The signature digest covers the exact text, so reformatted whitespace
                        // would make a genuine license fail the check.
                        doc.PreserveWhitespace = true;

                        // load signed xml
                        if (convertFromBase64)
                        {
                            // In this mode the license is Base64 text whose decoded bytes are read
                            // as UTF-8 XML.
                            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(license)));
                        }
                        else
                        {
                            doc.LoadXml(license);
                        }

                        // verify signature
                        if (VerifyXml(doc, rsaKey))
                        {
                            // get signature
                            XmlNodeList elems = doc.GetElementsByTagName("Signature");

                            // remove signature
                            doc.DocumentElement.RemoveChild(elems[0]);

                            // check license info
                            result = doc.OuterXml;

                            // try to read license info
                            using (StringReader reader = new StringReader(result))
                            {
                                // Deserializing happens only after verification, so these fields
                                // come from signed content.
                                info = (LicenseInfo)_serializer.Deserialize(reader);
                            }

                            return new LicenseValidationResult(true, info);
                        }
                        else
                        {
                            throw new Exception("TODO");
                        }
                    }
                }
            }
            catch(Exception)
            {
                throw new Exception("TODO");
            }
        }

        private static bool VerifyXml(XmlDocument Doc, RSA Key)
        {
            if (Doc == null)
                throw new ArgumentException("Doc");
            if (Key == null)
                throw new ArgumentException("Key");

            SignedXml signedXml = new SignedXml(Doc);

            XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");

            if (nodeList.Count <= 0)
            {
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            }

            if (nodeList.Count >= 2)
            {
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");
            }

            // Indexing is safe because the two checks above leave exactly one element.
            signedXml.LoadXml((XmlElement)nodeList[0]);
            // CheckSignature only proves the referenced content is unchanged; the root check adds
            // that the reference is the whole document, not a signed fragment inside unsigned
            // data.
            return signedXml.CheckSignature(Key) && ReferencesDocumentRoot(signedXml, Doc);
        }

        private static bool ReferencesDocumentRoot(SignedXml signedXml, XmlDocument doc)
        {
            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                string uri = reference.Uri;
                // References without a URI are skipped.
                if (uri == null)
                    continue;
                // An empty URI refers to the whole document.
                if (uri.Length == 0)
                    return true;
                // For "#lic", the element whose Id is lic must be the document root; a bare "#" is
                // excluded by the length check.
                if (uri.Length > 1 && uri[0] == '#' && signedXml.GetIdElement(doc, uri.Substring(1)) == doc.DocumentElement)
                    return true;
            }
            // No reference covered the root, so verification fails even when the signature itself
            // checked out.
            return false;
        }
    }
}
