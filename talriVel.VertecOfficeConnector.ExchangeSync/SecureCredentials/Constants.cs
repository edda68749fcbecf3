/*
 * Credential Manager target names for Exchange and Vertec, equal to the literals Program prompts
 * with.
 */
namespace talriVel.VertecOfficeConnector.ExchangeSync.SecureCredentials
{
    class Constants
    {
        internal const string Credential_TargetName_Exchange = "talriVel VertecOfficeConnector Exchange Credentials";
        internal const string Credential_TargetName_Vertec = "talriVel VertecOfficeConnector Vertec Credentials";
    }
}
