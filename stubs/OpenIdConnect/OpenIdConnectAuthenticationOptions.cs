// Stand-in for Microsoft.Owin.Security.OpenIdConnect's options and notifications (the package is not served here).
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.Owin.Security.Notifications;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    /// <summary>
    /// Names used by OpenID Connect sign-in.
    /// </summary>
    public static class OpenIdConnectAuthenticationDefaults
    {
        /// <summary>
        /// The authentication type that a challenge names to sign in through the identity provider.
        /// </summary>
        public const string AuthenticationType = "OpenIdConnect";
    }

    /// <summary>
    /// Settings of OpenID Connect sign-in.
    /// </summary>
    public class OpenIdConnectAuthenticationOptions
    {
        /// <summary>
        /// The identity provider's address; also the issuer its tokens must name.
        /// </summary>
        public string Authority { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// The secret shared with the identity provider; its UTF-8 bytes are the token signing key.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// The authentication type of the identity that a validated token signs in.
        /// </summary>
        public string SignInAsAuthenticationType { get; set; } = "Cookies";

        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
    }

    /// <summary>
    /// The application's hooks into OpenID Connect sign-in.
    /// </summary>
    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }

        public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; }
    }
}
