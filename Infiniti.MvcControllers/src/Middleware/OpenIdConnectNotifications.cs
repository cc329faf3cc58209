/*
 * Adjusts the OpenID Connect sign-in round trip at two points. Before the browser is sent to the
 * identity provider, the return address is rebuilt from the current request. After the provider's
 * token is validated, the identity gains the access token and is handed to the application's own
 * claims transformation and login, which decides whether the sign-in stands.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.IdentityModel.Protocols;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Infiniti.MvcControllers.Middleware
{
    /// <summary>
    /// Hooks into the OpenID Connect middleware events for sign-in.
    /// </summary>
    public class OpenIdConnectNotifications
    {
        public static Task RedirectToIdentityProvider(RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> context)
        {
            // The redirect URI is scheme, "://", host, path base and a trailing slash, so an app
            // under path base "/app" gets back to ".../app/", and an empty path base gives the
            // site root.
            string appBaseUrl = context.Request.Host.ToString() + context.Request.PathBase.ToString() + "/";
            string redirectUri = context.Request.Scheme + "://" + appBaseUrl;
            context.ProtocolMessage.RedirectUri = redirectUri;

            // The work is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }

        public static Task SecurityTokenValidated(SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> context)
        {
            var ident = context.AuthenticationTicket.Identity;
            var httpContext = (HttpContextWrapper)context.OwinContext.Environment["System.Web.HttpContextBase"];

            // The claim is added before ClaimsTransformAndLogin runs, so the login it performs
            // carries the token; an empty token adds nothing.
            if (!string.IsNullOrEmpty(context.ProtocolMessage.AccessToken))
            {
                ident.AddClaim(new Claim("AccessToken", context.ProtocolMessage.AccessToken));
            }

            // When the sign-in succeeds, the temporary login cookies are expired a day in the past
            // so the browser drops them. Otherwise HandleResponse stops the middleware from
            // issuing its own sign-in.
            if (AccountController.ClaimsTransformAndLogin(ident, "", httpContext))
            {
                Intelledox.Auth.SessionProperties.ClearSessionCookie();

                // Only cookies the request actually sent are expired, so no empty expired cookies
                // are added otherwise.
                if (context.Request.Cookies["TempId"] != null)
                {
                    HttpContext.Current.Response.Cookies["TempId"].HttpOnly = true;
                    HttpContext.Current.Response.Cookies["TempId"].Expires = DateTime.UtcNow.AddDays(-1);
                }

                if (context.Request.Cookies["TempToken"] != null)
                {
                    HttpContext.Current.Response.Cookies["TempToken"].HttpOnly = true;
                    HttpContext.Current.Response.Cookies["TempToken"].Expires = DateTime.UtcNow.AddDays(-1);
                }
            }
            else
            {
                context.HandleResponse();
            }

            return Task.FromResult(0);
        }
    }
}
