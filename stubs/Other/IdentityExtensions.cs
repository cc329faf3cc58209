// Stand-in for Microsoft.AspNet.Identity's IdentityExtensions (the package is not served here).
using System.Security.Claims;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Helpers for reading claims.
    /// </summary>
    public static class IdentityExtensions
    {
        /// <summary>
        /// The value of the first claim of the type, or null when there is none.
        /// </summary>
        public static string FindFirstValue(this ClaimsIdentity identity, string claimType)
        {
            return identity.FindFirst(claimType)?.Value;
        }
    }
}
