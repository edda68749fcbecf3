/*
 * Holds the fixed name and description strings under which the program registers itself as a
 * Windows service.
 */
namespace talriVel.VertecOfficeConnector.ExchangeSync
{
    class GlobalConstants
    {
        public const string WindowsServiceName = "talriVel VertecOfficeConnector Exchange-Sync";
        public const string WindowsServiceDescription = "talriVel VertecOfficeConnector Modul that does sync directly to Microsoft Exchange.";
    }
}
