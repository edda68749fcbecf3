using System.Configuration;
using System.Reflection;
using System.Web;

namespace MonoTestHost
{
    /// <summary>
    /// AppSettings in a test's app domain under Mono. The first use of System.Web puts its own configuration system
    /// in place, which finds no settings there: it is used once here and the client one put back. Mono builds
    /// AppSettings anew on every read from the client system's cached configuration, so a value set there counts.
    /// </summary>
    internal static class MonoAppSettings
    {
        private static readonly FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);

        public static void KeepClientConfiguration()
        {
            var clientSystem = ConfigSystem.GetValue(null);
            HttpUtility.ParseQueryString("a=b");
            HttpUtility.HtmlEncode("");
            ConfigSystem.SetValue(null, clientSystem);
        }

        public static void Set(string key, string value)
        {
            KeepClientConfiguration();
            var clientSystem = ConfigSystem.GetValue(null);
            var configuration = (Configuration)clientSystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(clientSystem);
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
        }
    }
}
