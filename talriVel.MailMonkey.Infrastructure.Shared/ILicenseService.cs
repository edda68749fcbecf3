/*
 * One call that checks the license, may update it, and returns a bool.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface ILicenseService
    {
        bool CheckAndUpdateLicense();
    }
}
