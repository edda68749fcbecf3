/*
 * Nancy forms authentication calls this mapper with the Guid stored in the auth cookie to rebuild
 * the current user. It loads the user from the data store and returns null if the user is missing
 * or disabled, and also on any exception, so the request is treated as anonymous. Otherwise it
 * builds a "Forms" claims identity with user id, name and a base "User" claim, plus one claim per
 * admin flag, where type and value are both the constant claim name that MasterViewModel later
 * checks.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using Nancy;
using Nancy.Authentication.Forms;
using System;
using System.Security.Claims;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using BCrypt.Net;
using System.Security.Cryptography;

namespace talriVel.MailMonkey.UI.WebInterface
{
    class UserMapper : IUserMapper
    {
        public ILoggingService loggingService { get; set; }
        public IDataStore dataStore { get; set; }

        public ClaimsPrincipal GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            try
            {
                var user = dataStore.GetUser(identifier);

                if (user == null || !user.IsEnabled)
                {
                    return null;
                }

                // The login is used as the identity name, and "User" is named as the role claim
                // type.
                var identity = new ClaimsIdentity("Forms", user.Login, "User");
                identity.AddClaim(new Claim("UserId", identifier.ToString()));
                identity.AddClaim(new Claim("UserName", user.Login));
                identity.AddClaim(new Claim("User", "User"));

                if (user.IsMailMonkeyAdmin)
                {
                    identity.AddClaim(new Claim("Admin", "Admin"));
                }
                if (user.IsOrderAdmin)
                {
                    identity.AddClaim(new Claim("OrderAdmin", "OrderAdmin"));
                }
                if (user.IsTemplateAdmin)
                {
                    identity.AddClaim(new Claim("TemplateAdmin", "TemplateAdmin"));
                }
                var principal = new ClaimsPrincipal(identity);
                // The principal is also set on the context directly, besides being returned to the
                // authentication pipeline.
                context.CurrentUser = principal;
                return principal;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
