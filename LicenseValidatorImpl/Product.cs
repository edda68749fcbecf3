using talriVel.License.LicenseShared;

namespace LicenseValidatorImpl
{
    /// <summary>
    /// Product ids a licence key is issued for.
    /// </summary>
    public static class Product
    {
        public const int Imap_2_Dropbox = (int)LicenseApplication.VertecMailConnector;
    }
}
