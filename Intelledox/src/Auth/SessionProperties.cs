/*
 * Builds a claims identity for a user from the database, keeping only the role rights the tenant's
 * licence allows, and signs it in through the OWIN cookie authentication of the current
 * HttpContext. Both public SignIn overloads end in the private SignIn: one takes a prepared
 * identity, the other builds one with GetClaimsIdentity. The private SignIn first asks a location
 * service about the client's address and keeps the answer in the authentication properties. The
 * remaining members remove or expire cookies on the current request and response.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Web;
using Intelledox.Controller;
using Intelledox.Model;
using Microsoft.Owin.Security;

namespace Intelledox.Auth
{
    /// <summary>
    /// The signed-in session: its identity, its sign-in through OWIN cookie authentication and its cookies.
    /// </summary>
    public static class SessionProperties
    {
        /// <summary>
        /// Only the BusinessUnit and HasRole claims carry this issuer; the other claims keep the
        /// default one.
        /// </summary>
        private const string Issuer = "Infiniti";

        public static string CookieName()
        {
            return ".AspNet.Cookies";
        }

        /// <summary>
        /// ClearSessionCookie removes this name together with CookieName.
        /// </summary>
        public static string CookieNameChunk1()
        {
            return ".AspNet.CookiesC1";
        }

        /// <summary>
        /// The identity of a signed-in user: who, which tenant, when, and the rights of the user's roles.
        /// </summary>
        public static ClaimsIdentity GetClaimsIdentity(int userId, int? answerFileId, bool rememberMe)
        {
            // The array subquery gathers every permission of every role the user holds, each once;
            // First throws when no user has that id.
            var user = Db.Query("select u.user_guid, u.username, u.business_unit_guid, u.is_temporary_user, u.is_guest, "
                + "array(select distinct unnest(r.permissions) from user_role ur join role r on r.role_guid = ur.role_guid where ur.user_guid = u.user_guid) "
                + "from app_user u where u.user_id = @p0",
                record => (Guid: (Guid)record[0], Name: (string)record[1], Tenant: (Guid)record[2], IsTemporary: (bool)record[3],
                    IsGuest: (bool)record[4], Rights: (string[])record[5]), userId).First();

            // A non-empty authentication type makes the identity count as authenticated.
            var identity = new ClaimsIdentity("Cookies");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Guid.ToString()));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.Name));
            identity.AddClaim(new Claim("UserId", userId.ToString(CultureInfo.InvariantCulture)));
            identity.AddClaim(new Claim("BusinessUnit", user.Tenant.ToString(), ClaimValueTypes.String, Issuer));
            // The "o" format writes the UTC time as round-trip ISO 8601 text in the invariant
            // culture.
            identity.AddClaim(new Claim("Timestamp", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
            foreach (string right in user.Rights)
            {
                // A CNT_MANAGE right is kept only when the tenant has DynamicContent, and a
                // WRF_MANAGE right only with Workflow; every other right passes. With
                // LicenseController's default answer of no modules, both rights are dropped.
                if ((right != nameof(Permissions.CNT_MANAGE) || LicenseController.HasModule(user.Tenant, IntelledoxModule.DynamicContent))
                    && (right != nameof(Permissions.WRF_MANAGE) || LicenseController.HasModule(user.Tenant, IntelledoxModule.Workflow)))
                {
                    identity.AddClaim(new Claim("HasRole", right, ClaimValueTypes.String, Issuer));
                }
            }
            if (user.IsTemporary)
            {
                identity.AddClaim(new Claim("IsTemporaryUser", "true"));
            }
            if (user.IsGuest)
            {
                identity.AddClaim(new Claim("IsGuest", "true"));
            }
            if (answerFileId.HasValue)
            {
                identity.AddClaim(new Claim("CurrentAnswerFileID", answerFileId.Value.ToString(CultureInfo.InvariantCulture)));
            }
            // The first SignIn overload reads this claim back and makes the cookie non-persistent,
            // so a reissued identity keeps the user's remember-me choice.
            if (!rememberMe)
            {
                identity.AddClaim(new Claim("NoLogout", "true"));
            }
            return identity;
        }

        /// <summary>
        /// Signs the identity in, persistent unless it holds a NoLogout claim.
        /// </summary>
        public static void SignIn(User user, ClaimsIdentity identity, string locationApiUrl)
        {
            SignIn(identity, !identity.HasClaim(c => c.Type == "NoLogout"), locationApiUrl);
        }

        public static void SignIn(User user, bool rememberMe, string locationApiUrl)
        {
            // rememberMe both adds or omits the NoLogout claim and sets persistence, so the two
            // always agree.
            SignIn(GetClaimsIdentity(user.UserId, user.CurrentAnswerFileId, rememberMe), rememberMe, locationApiUrl);
        }

        /// <summary>
        /// Removes the session cookie from the current request, so nothing later in it sees the old session.
        /// </summary>
        public static void ClearSessionCookie()
        {
            var cookies = HttpContext.Current.Request.Cookies;
            // This changes only the current request's collection; the browser keeps its cookies.
            cookies.Remove(CookieName());
            cookies.Remove(CookieNameChunk1());
        }

        /// <summary>
        /// Expires the cookies of an unfinished login.
        /// </summary>
        public static void ClearState()
        {
            var context = HttpContext.Current;
            // Only the cookies the request carries get a replacement; an expiry a day in the past
            // makes the browser drop them.
            foreach (string name in new[] { "TempId", "TempToken" }.Where(n => context.Request.Cookies[n] != null))
            {
                context.Response.Cookies.Add(new HttpCookie(name) { HttpOnly = true, Expires = DateTime.UtcNow.AddDays(-1) });
            }
        }

        /// <summary>
        /// Asks the location service, best effort, where the client is, and signs the identity in
        /// with that answer kept in the properties.
        /// </summary>
        private static void SignIn(ClaimsIdentity identity, bool persistent, string locationApiUrl)
        {
            var context = HttpContext.Current;
            var properties = new AuthenticationProperties { IsPersistent = persistent };
            // Any failure, such as a timeout, a bad URL or an error status, leaves Location unset
            // and the sign-in still happens.
            try
            {
                // The client's address is appended to locationApiUrl as it stands, so the URL must
                // end where the address belongs; the timeout is 2000 ms.
                var request = WebRequest.Create(locationApiUrl + context.Request.UserHostAddress);
                request.Timeout = 2000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    properties.Dictionary["Location"] = reader.ReadToEnd();
                }
            }
            catch
            {
            }
            // The OWIN cookie middleware turns the identity and properties into the session
            // cookie.
            new HttpContextWrapper(context).GetOwinContext().Authentication.SignIn(properties, identity);
        }
    }
}
