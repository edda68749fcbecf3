/*
 * Contract whose one method checks and updates the license and returns a bool.
 */
namespace talriVel.ImapDropBox.Shared
{
    public interface ILicenseService
    {
        bool CheckAndUpdateLicense();
    }
}
