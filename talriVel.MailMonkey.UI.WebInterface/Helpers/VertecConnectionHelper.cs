/*
 * Creates Vertec connections configured from the application config held in the data store, either
 * with a user name and password or with an API token. Both overloads read the same config fields.
 * They differ only in the credential arguments and in one boolean passed to VertecConnection.
 */
using System;
using System.Globalization;
using System.Linq;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.VertecConnectionImpl;

namespace talriVel.MailMonkey.UI.WebInterface.Helpers
{
    class VertecConnectionHelper
    {
        internal static IVertecConnection GetNewVertecConnection(ILoggingService loggingService, IDataStore datastore, string username, string password)
        {
            // get configuration from database
            var appConfig = datastore.GetAppConfig();
            // Without a stored config no connection can be built, so this throws instead of
            // returning null.
            if (appConfig == null)
                throw new Exception("Could not load vertec config for user auth.");

            CultureInfo cultureInfo = null;

            // An unknown, invalid or null culture name makes GetCultureInfo throw; the empty catch
            // then leaves cultureInfo null, and the connection is built with a null culture.
            try
            {
                cultureInfo = CultureInfo.GetCultureInfo(appConfig.XmlServerCulture);
            }
            catch (Exception) { }

            return new VertecConnection(loggingService, username, password, appConfig.UrlXmlServer, appConfig.UrlXmlAuthServer, appConfig.IgnoreXmlServerCertificate, cultureInfo, appConfig.VertecTimeOutInSecs, true, appConfig.VertecIsUnicode, false, null);
        }

        internal static IVertecConnection GetNewVertecConnection(ILoggingService loggingService, IDataStore datastore, string apiToken)
        {
            // get configuration from database
            var appConfig = datastore.GetAppConfig();
            if (appConfig == null)
                throw new Exception("Could not load vertec config for user auth.");

            CultureInfo cultureInfo = null;

            try
            {
                cultureInfo = CultureInfo.GetCultureInfo(appConfig.XmlServerCulture);
            }
            catch (Exception) { }

            // User name and password are passed as null here. The token goes in the last argument,
            // together with true where the other overload passes false.
            return new VertecConnection(loggingService, null, null, appConfig.UrlXmlServer, appConfig.UrlXmlAuthServer, appConfig.IgnoreXmlServerCertificate, cultureInfo, appConfig.VertecTimeOutInSecs, true, appConfig.VertecIsUnicode, true, apiToken);
        }
    }
}
