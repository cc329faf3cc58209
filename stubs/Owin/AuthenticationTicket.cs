// Stand-in for Microsoft.Owin.Security's AuthenticationTicket (the package is not served here).
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// An authenticated identity with the properties of its sign-in.
    /// </summary>
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }
}
