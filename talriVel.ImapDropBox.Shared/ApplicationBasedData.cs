/*
 * Builds an ApplicationBasedData from a fragment of XML child elements. It wraps the fragment in a
 * root element and deserializes it with YAXLib.
 */
using YAXLib;

namespace talriVel.ImapDropBox.Shared
{

    public class ApplicationBasedData
    {
        public string LicensedVersion { get; set; }
        public int LicensedUsers { get; set; }
        public int PaymentType { get; set; }

        public static ApplicationBasedData GetApplicationBasedData(string appData)
        {

            // The wrapper supplies the root named after the class, so appData holds only children
            // such as <LicensedUsers>5</LicensedUsers>.
            string englishXml = "<ApplicationBasedData>" + appData + "</ApplicationBasedData>";

            // The serializer is created with the DoNotThrow exception policy.
            var serializer = new YAXSerializer(typeof(ApplicationBasedData), YAXExceptionHandlingPolicies.DoNotThrow);

            var data = (ApplicationBasedData)serializer.Deserialize(englishXml);
            return data;
        }
    }
}
