// Stand-in for Microsoft.Owin.Security.OpenIdConnect's middleware (the package is not served here).
using System;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security.Notifications;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    /// <summary>
    /// Sends a challenged 401 to the identity provider's authorize endpoint, and signs in the
    /// identity of the id_token that the provider posts back (implicit flow, form post).
    /// </summary>
    public class OpenIdConnectAuthenticationMiddleware : OwinMiddleware
    {
        private const string NonceCookie = "OpenIdConnect.nonce";
        private const string StatePurpose = "OpenIdConnect.State";
        private readonly OpenIdConnectAuthenticationOptions m_Options;

        public OpenIdConnectAuthenticationMiddleware(OwinMiddleware next, OpenIdConnectAuthenticationOptions options) : base(next)
        {
            m_Options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var form = ((HttpContextBase)context.Environment["System.Web.HttpContextBase"]).Request.Unvalidated.Form;
            // The library's handler reads only form-encoded POST bodies, but here any request
            // whose form holds an id_token is taken as a sign-in.
            if (form["id_token"] != null)
            {
                await SignIn(context, form);
                return;
            }

            await Next.Invoke(context);

            var challenge = context.Authentication.AuthenticationResponseChallenge;
            if (context.Response.StatusCode == 401 && challenge != null &&
                challenge.AuthenticationTypes.Contains(OpenIdConnectAuthenticationDefaults.AuthenticationType))
            {
                await RedirectToIdentityProvider(context, challenge.Properties);
            }
        }

        private async Task RedirectToIdentityProvider(IOwinContext context, AuthenticationProperties properties)
        {
            var state = string.Join("&", properties.Dictionary.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value)));
            var message = new OpenIdConnectMessage
            {
                IssuerAddress = m_Options.Authority.TrimEnd('/') + "/authorize",
                ClientId = m_Options.ClientId,
                ResponseType = "id_token token",
                ResponseMode = "form_post",
                Scope = "openid profile",
                State = HttpServerUtility.UrlTokenEncode(MachineKey.Protect(Encoding.UTF8.GetBytes(state), StatePurpose)),
                Nonce = Guid.NewGuid().ToString("N"),
            };
            var notification = new RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context, m_Options)
            {
                ProtocolMessage = message,
            };
            // The library's notifications default to hooks that do nothing, but here a hook left
            // unset makes this call throw.
            await m_Options.Notifications.RedirectToIdentityProvider(notification);
            if (!notification.HandledResponse)
            {
                context.Response.Cookies.Append(NonceCookie, message.Nonce, NonceCookieOptions(context));
                context.Response.Redirect(message.CreateAuthenticationRequestUrl());
            }
        }

        private async Task SignIn(IOwinContext context, NameValueCollection form)
        {
            AuthenticationTicket ticket;
            try
            {
                var state = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(
                    MachineKey.Unprotect(HttpServerUtility.UrlTokenDecode(form["state"]), StatePurpose)));
                ticket = new AuthenticationTicket(
                    Validate(form["id_token"], context.Request.Cookies[NonceCookie]),
                    new AuthenticationProperties(state.AllKeys.ToDictionary(k => k, k => state[k])));
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
                return;
            }

            context.Response.Cookies.Delete(NonceCookie, NonceCookieOptions(context));
            var notification = new SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context, m_Options)
            {
                ProtocolMessage = new OpenIdConnectMessage { IdToken = form["id_token"], AccessToken = form["access_token"], State = form["state"] },
                AuthenticationTicket = ticket,
            };
            await m_Options.Notifications.SecurityTokenValidated(notification);
            if (!notification.HandledResponse)
            {
                context.Authentication.SignIn(ticket.Properties, ticket.Identity);
                context.Response.Redirect(ticket.Properties.RedirectUri);
            }
        }

        /// <summary>
        /// The token's identity, keeping its own claim names; throws unless the signature, issuer,
        /// audience, expiry and nonce are right.
        /// </summary>
        private ClaimsIdentity Validate(string idToken, string nonce)
        {
            var handler = new JwtSecurityTokenHandler();
            // Claim types such as email stay as the token names them, whereas the library's
            // default handler maps them to longer claim type URIs.
            handler.InboundClaimTypeMap.Clear();
            // The library takes the issuer and signing keys from the provider's metadata, but here
            // the issuer must equal Authority and the key is the client secret.
            var principal = handler.ValidateToken(idToken, new TokenValidationParameters
            {
                ValidIssuer = m_Options.Authority,
                ValidAudience = m_Options.ClientId,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(m_Options.ClientSecret)),
                AuthenticationType = m_Options.SignInAsAuthenticationType,
            }, out SecurityToken token);
            if (nonce == null || ((JwtSecurityToken)token).Payload.Nonce != nonce)
            {
                throw new InvalidOperationException("The token was not issued for this sign-in.");
            }

            return (ClaimsIdentity)principal.Identity;
        }

        private static CookieOptions NonceCookieOptions(IOwinContext context)
        {
            return new CookieOptions { HttpOnly = true, Path = "/", Secure = context.Request.IsSecure };
        }
    }
}
