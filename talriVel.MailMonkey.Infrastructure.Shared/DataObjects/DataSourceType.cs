/*
 * Declares the data source kinds; Folder is value 0, the default when unset.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public enum DataSourceType
    {
        Folder,
        OCL
    }
}
