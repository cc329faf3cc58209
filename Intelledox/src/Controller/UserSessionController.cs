/*
 * Stores an OWIN sign-in ticket as one user_session row under a random key and returns that key
 * for the cookie. RetrieveAsync rebuilds the ticket while the row is neither logged out nor
 * expired. Logout stamps logged_out_utc so that later lookups find nothing. The claims are
 * flattened into four parallel arrays that RetrieveAsync pairs by index, so the order of those
 * arrays must match.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace Intelledox.Controller
{
    /// <summary>
    /// Keeps sign-in sessions in the database; the session cookie holds only the key. The tasks
    /// complete at once, so the caller keeps its request context.
    /// </summary>
    public class UserSessionController : IAuthenticationSessionStore
    {
        public Task<string> StoreAsync(AuthenticationTicket ticket)
        {
            string key = Guid.NewGuid().ToString("N");
            var identity = ticket.Identity;
            // Listed once so that the four Selects below read the claims in the same order.
            var claims = identity.Claims.ToList();
            ticket.Properties.Dictionary.TryGetValue("Location", out var location);
            // The NameIdentifier claim must exist and hold a GUID, or this throws before anything
            // is stored. A null ExpiresUtc is stored as null, which RetrieveAsync reads as no
            // expiry.
            Db.Execute("insert into user_session (session_id, user_guid, authentication_type, claim_types, claim_values, claim_value_types, "
                + "claim_issuers, is_persistent, expires_utc, location, date_created_utc) values (" + Db.Params(11) + ")",
                key, new Guid(identity.FindFirst(ClaimTypes.NameIdentifier).Value), identity.AuthenticationType,
                claims.Select(c => c.Type).ToArray(), claims.Select(c => c.Value).ToArray(),
                claims.Select(c => c.ValueType).ToArray(), claims.Select(c => c.Issuer).ToArray(),
                ticket.Properties.IsPersistent, ticket.Properties.ExpiresUtc?.UtcDateTime, location, DateTime.UtcNow);
            return Task.FromResult(key);
        }

        /// <summary>
        /// Null when the key is unknown or the session has ended.
        /// </summary>
        public Task<AuthenticationTicket> RetrieveAsync(string key)
        {
            var ticket = Db.Query("select authentication_type, claim_types, claim_values, claim_value_types, claim_issuers, is_persistent, expires_utc, location "
                + "from user_session where session_id = @p0 and logged_out_utc is null and (expires_utc is null or expires_utc > @p1)", record =>
                {
                    var types = (string[])record[1];
                    var values = (string[])record[2];
                    var valueTypes = (string[])record[3];
                    var issuers = (string[])record[4];
                    var properties = new AuthenticationProperties { IsPersistent = (bool)record[5] };
                    if (record[6] is DateTime expires)
                    {
                        // Marking the value as UTC keeps its conversion to the DateTimeOffset
                        // ExpiresUtc from treating it as local time.
                        properties.ExpiresUtc = DateTime.SpecifyKind(expires, DateTimeKind.Utc);
                    }
                    if (record[7] is string location)
                    {
                        properties.Dictionary["Location"] = location;
                    }
                    // Index i pairs the arrays, so types[2] goes with values[2], valueTypes[2] and
                    // issuers[2].
                    return new AuthenticationTicket(new ClaimsIdentity(types.Select((type, i) => new Claim(type, values[i], valueTypes[i], issuers[i])),
                        (string)record[0]), properties);
                }, key, DateTime.UtcNow).FirstOrDefault();
            return Task.FromResult(ticket);
        }

        /// <summary>
        /// Ends the session with that key (the session cookie's value).
        /// </summary>
        public static void Logout(string sessionId)
        {
            // The row is kept, and this stamp alone makes RetrieveAsync's filter reject it. An
            // unknown id matches no rows and changes nothing.
            Db.Execute("update user_session set logged_out_utc = @p1 where session_id = @p0", sessionId, DateTime.UtcNow);
        }
    }
}
