/*
 * Turns a fragment of XML child elements into an ApplicationBasedData with LicensedVersion and
 * LicensedUsers, using YAXLib.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class ApplicationBasedData
    {
        public ApplicationBasedData()
        {
        }

        public string LicensedVersion { get; set; }

        public int LicensedUsers { get; set; }

        public static ApplicationBasedData GetApplicationBasedData(string appData)
        {
            // Wraps the fragment in a root element named after the class so the serializer can
            // read it as one document.
            var appDataAsXml = "<ApplicationBasedData>"+appData+"</ApplicationBasedData>";

            // DoNotThrow tells YAXLib not to raise deserialization errors as exceptions.
            var serializer = new YAXLib.YAXSerializer(typeof(ApplicationBasedData), YAXLib.YAXExceptionHandlingPolicies.DoNotThrow);

            return (ApplicationBasedData)serializer.Deserialize(appDataAsXml);
        }
    }
}
