// Stand-in for Nancy's security and forms authentication (Nancy is not served here): only the members that the
// web UIs of parts 010 and 027 call. The login cookie holds the user's Guid and an HMAC-SHA256 of it under a key
// made at random per process, so it can't be forged or altered, and logins end when the program restarts.
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Cookies;
using Nancy.Cryptography;
using Nancy.Responses;

namespace Nancy.Security
{
    /// <summary>Both add a check that runs before every route of the module.</summary>
    public static class ModuleSecurity
    {
        /// <summary>No logged-in user: 401, which forms authentication turns into a redirect to its login URL.</summary>
        public static void RequiresAuthentication(this NancyModule module) =>
            module.Before.Add(context => context.CurrentUser?.Identity?.IsAuthenticated == true ? null : (Response)HttpStatusCode.Unauthorized);

        /// <summary>Needs a logged-in user (else as above) with a claim that matches, else 403.</summary>
        public static void RequiresClaims(this NancyModule module, Predicate<Claim> isValid)
        {
            module.RequiresAuthentication();
            module.Before.Add(context => context.CurrentUser.HasClaim(isValid) ? null : (Response)HttpStatusCode.Forbidden);
        }
    }
}

namespace Nancy.Authentication.Forms
{
    public interface IUserMapper
    {
        ClaimsPrincipal GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    public class FormsAuthenticationConfiguration
    {
        public string RedirectUrl { get; set; }
        public IUserMapper UserMapper { get; set; }
    }

    public static class FormsAuthentication
    {
        public static string FormsAuthenticationCookieName { get; set; } = "_ncfa";

        /// <summary>Sets Context.CurrentUser from a valid cookie, and turns a 401 into a redirect to RedirectUrl?returnUrl=...</summary>
        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest.Add(context =>
            {
                if (context.Request.Cookies.TryGetValue(FormsAuthenticationCookieName, out var value) && CookieProtection.TryUnprotect(value, out var identifier))
                {
                    context.CurrentUser = configuration.UserMapper.GetUserFromIdentifier(identifier, context);
                }
                return null;
            });
            pipelines.AfterRequest.Add(context =>
            {
                if (context.Response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    context.Response = new RedirectResponse(configuration.RedirectUrl + "?returnUrl=" + Uri.EscapeDataString(context.Request.Url.PathAndQuery));
                }
            });
        }

        /// <summary>Sets the login cookie and redirects to ?returnUrl of the request, else to the fallback, else to "/".</summary>
        public static Response UserLoggedInRedirectResponse(NancyContext context, Guid userIdentifier, DateTime? cookieExpiry = null, string fallbackRedirectUrl = null)
        {
            context.Request.QueryValues.TryGetValue("returnUrl", out var returnUrl);
            var response = new RedirectResponse(returnUrl ?? fallbackRedirectUrl ?? "/");
            response.Cookies.Add(new NancyCookie(FormsAuthenticationCookieName, CookieProtection.Protect(userIdentifier), cookieExpiry));
            return response;
        }

        public static Response LogOutAndRedirect(this NancyModule module, string redirectUrl)
        {
            module.Context.CurrentUser = null;
            var response = new RedirectResponse(redirectUrl);
            response.Cookies.Add(new NancyCookie(FormsAuthenticationCookieName, string.Empty, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
            return response;
        }
    }
}

namespace Nancy.Cryptography
{
    /// <summary>Cookie value "{guid}.{hex HMAC-SHA256 of the guid}".</summary>
    public static class CookieProtection
    {
        private static readonly byte[] Key = new byte[32];

        static CookieProtection()
        {
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(Key);
            }
        }

        public static string Protect(Guid identifier) => identifier.ToString("N") + "." + Sign(identifier);

        public static bool TryUnprotect(string value, out Guid identifier)
        {
            var parts = value.Split('.');
            identifier = Guid.Empty;
            return parts.Length == 2 && Guid.TryParseExact(parts[0], "N", out identifier) && parts[1] == Sign(identifier);
        }

        private static string Sign(Guid identifier)
        {
            using (var hmac = new HMACSHA256(Key))
            {
                return string.Concat(hmac.ComputeHash(Encoding.ASCII.GetBytes(identifier.ToString("N"))).Select(b => b.ToString("x2")));
            }
        }
    }
}
