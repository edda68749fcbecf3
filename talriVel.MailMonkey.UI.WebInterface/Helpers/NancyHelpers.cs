/*
 * Reads the logged-in user's id and user name from the claims of the current Nancy request's user,
 * picking the first claim of the type "UserId" or "UserName".
 */
using System;
using System.Linq;
using System.Security.Claims;
using Nancy;
using talriVel.MailMonkey.Infrastructure.Shared;

namespace talriVel.MailMonkey.UI.WebInterface.Helpers
{
    public class NancyHelpers
    {
        public static Guid GetLoggedInUserId(NancyContext context)
        {
            var idClaim = context.CurrentUser.Claims.FirstOrDefault(x => x.Type == "UserId").Value;

            var userId = Guid.Empty;

            if (idClaim != null)
            {
                // If the claim text is not a valid Guid, TryParse leaves userId as Guid.Empty, so
                // an unparsable id comes back as Guid.Empty.
                Guid.TryParse(idClaim, out userId);
            }

            return userId;
        }

        public static string GetLoggedInUserName(NancyContext context)
        {
            return context.CurrentUser.Claims.FirstOrDefault(x => x.Type == "UserName").Value;
        }


        
    }

}
