using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Claims;
using System.Web;

namespace Infiniti.MvcControllers
{
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", MessageId = "Infiniti.MvcControllers")]
    [ExcludeFromCodeCoverage]
    public class LogonTracking
    {
        /// <summary>
        /// Determine whether this login is a duplicate
        /// </summary>
        /// <returns></returns>
        public static bool IsDuplicate()
        {
            // Only principals with a non-empty Timestamp claim are checked; all others are never
            // treated as duplicates.
            Claim timestampClaim = ClaimsPrincipal.Current.FindFirst("Timestamp");
            if (timestampClaim != null && timestampClaim.Value != null && timestampClaim.Value != string.Empty)
            {
                // This is a claims-authenticated user. Check the timestamp

                Guid userGUID = UserSettings.UserGuid;
                // The cache entry keyed by the user guid holds the newest login timestamp seen for
                // that user.
                object serverTimestamp = HttpContext.Current.Cache[userGUID.ToString()];

                // Requests from these addresses are never treated as duplicates.
                if (HttpContext.Current.Request.UserHostAddress == "203.0.113.10" || HttpContext.Current.Request.UserHostAddress == "127.0.0.1" || HttpContext.Current.Request.UserHostAddress == "::1")
                {
                    return false;
                }

                if (UserSettings.IsGuest)
                {
                    return false;
                }

                // Parsed with the invariant culture; a value that does not parse throws.
                DateTime sentTimestamp = DateTime.Parse(timestampClaim.Value, CultureInfo.InvariantCulture);

                
                // Nothing cached yet, so this login becomes the reference for 5 minutes, with
                // absolute expiry and no sliding. After the entry lapses, whichever session calls
                // next sets the reference again.
                if (serverTimestamp == null)
                {
                    // Timestamp has not been cached
                    HttpContext.Current.Cache.Add(userGUID.ToString(), sentTimestamp, null, DateTime.UtcNow.AddMinutes(5), TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Low, null);
                    return false;
                }
                // Same timestamp means the same login. A newer one replaces the cached value. An
                // older one means a later login has replaced this session.
                if ((DateTime)serverTimestamp == sentTimestamp)
                {
                    // Still logged in with the same login as originally
                    return false;
                }
                else if ((DateTime)serverTimestamp < sentTimestamp)
                {
                    // This user has logged in with newer credentials, need to refresh timestamp
                    HttpContext.Current.Cache.Remove(userGUID.ToString());
                    HttpContext.Current.Cache.Add(userGUID.ToString(), sentTimestamp, null, DateTime.UtcNow.AddMinutes(5), TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Low, null);
                    return false;
                }
                else
                {
                    // This user has logged in twice and this is an old session
                    return true;
                }
            }
            return false;
        }
    }
}
