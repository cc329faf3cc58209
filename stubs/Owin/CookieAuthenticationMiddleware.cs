// Stand-in for Microsoft.Owin.Security.Cookies' cookie authentication (the package is not served here).
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>
    /// Settings of cookie authentication.
    /// </summary>
    public class CookieAuthenticationOptions
    {
        /// <summary>
        /// The type of the identities this middleware signs in and out.
        /// </summary>
        public string AuthenticationType { get; set; } = "Cookies";

        /// <summary>
        /// The cookie that holds the session store's key.
        /// </summary>
        public string CookieName { get; set; } = ".AspNet.Cookies";

        /// <summary>
        /// Where the tickets are kept.
        /// </summary>
        public IAuthenticationSessionStore SessionStore { get; set; }
    }

    /// <summary>
    /// Authenticates a request by the ticket its cookie names in the session store, and turns
    /// sign-in and sign-out into setting and deleting that cookie.
    /// </summary>
    public class CookieAuthenticationMiddleware : OwinMiddleware
    {
        private readonly CookieAuthenticationOptions m_Options;

        public CookieAuthenticationMiddleware(OwinMiddleware next, CookieAuthenticationOptions options) : base(next)
        {
            m_Options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var key = context.Request.Cookies[m_Options.CookieName];
            if (!string.IsNullOrEmpty(key))
            {
                var ticket = await m_Options.SessionStore.RetrieveAsync(key);
                if (ticket != null)
                {
                    context.Request.User = new ClaimsPrincipal(ticket.Identity);
                }
            }

            await Next.Invoke(context);

            var cookieOptions = new CookieOptions { HttpOnly = true, Path = "/", Secure = context.Request.IsSecure };
            var revoke = context.Authentication.AuthenticationResponseRevoke;
            if (revoke != null && (revoke.AuthenticationTypes.Length == 0 || revoke.AuthenticationTypes.Contains(m_Options.AuthenticationType)))
            {
                context.Response.Cookies.Delete(m_Options.CookieName, cookieOptions);
            }

            var grant = context.Authentication.AuthenticationResponseGrant;
            if (grant != null && grant.Identity.AuthenticationType == m_Options.AuthenticationType)
            {
                var properties = grant.Properties;
                properties.IssuedUtc = DateTimeOffset.UtcNow;
                properties.ExpiresUtc = properties.ExpiresUtc ?? properties.IssuedUtc.Value.AddDays(14);
                if (properties.IsPersistent)
                {
                    cookieOptions.Expires = properties.ExpiresUtc.Value.UtcDateTime;
                }

                key = await m_Options.SessionStore.StoreAsync(new AuthenticationTicket(grant.Identity, properties));
                context.Response.Cookies.Append(m_Options.CookieName, key, cookieOptions);
            }
        }
    }
}
