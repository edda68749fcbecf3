/*
 * Enumerates two modes, Create with value 0 and Edit with value 1.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public enum EditMode
    {
        Create,
        Edit
    }
}
