/*
 * Maps a forms-auth cookie identifier to a user: every identifier yields a principal of type Forms
 * carrying one Admin claim, which is also stored on the Nancy context.
 */
using System;
using System.Security.Claims;
using Nancy;
using Nancy.Authentication.Forms;
using talriVel.ImapDropBox.Shared;

namespace talriVel.ImapDropBox.WebUI
{

    class UserMapper : IUserMapper
    {
        public ILoggingService loggingService { get; set; }

        public ClaimsPrincipal GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            try
            {
                var claimsIdentity = new ClaimsIdentity("Forms");
                claimsIdentity.AddClaim(new Claim("Admin", "Admin"));
                var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
                context.CurrentUser = claimsPrincipal;
                return claimsPrincipal;
            }
            catch (Exception)
            {
                // Returned if building the principal or setting context.CurrentUser throws.
                return null;
            }
        }
    }
}
