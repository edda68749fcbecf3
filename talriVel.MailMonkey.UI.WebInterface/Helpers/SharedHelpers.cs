// The namespace that ChangeOwnerViewModel and TestOrderViewModel import; they use no type of it.
namespace talriVel.MailMonkey.Infrastructure.Shared.Helpers
{
}
