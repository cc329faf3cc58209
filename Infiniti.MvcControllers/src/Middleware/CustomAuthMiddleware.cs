/*
 * Settles sign-in for each request by asking the identity extensions twice: once before the
 * pipeline, and again if the rest of the pipeline answers 401. An extension that hands back a
 * login identity ends the request in RedirectIdentity. That method finds the Infiniti user from
 * the NameIdentifier claim and either signs them in and redirects, or writes temporary protected
 * cookies and sends them to the two-factor or EULA step. TempLoginUser writes the TempId and
 * TempToken cookies. GetTempLoginToken reads TempToken back, under the same MachineKey purpose,
 * when LoginUser later completes the sign-in. RedirectFromLogin and IsLocalUrl limit where the
 * browser is sent after login.
 */
using Infiniti.Encryption;
using Infiniti.MvcControllers.Resources;
using Intelledox.Auth;
using Intelledox.Controller;
using Intelledox.ExtensionService;
using Intelledox.Extension.IdentityExtension;
using Intelledox.Model;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using System;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;

namespace Infiniti.MvcControllers.Middleware
{
    /// <summary>
    /// Runs each login extension in turn before the rest of the pipeline; the first extension that
    /// returns a decisive action decides the request (ProceedNoAuth runs the rest of the pipeline
    /// with no login on a 401), otherwise the pipeline continues.
    /// </summary>
    public class CustomAuthMiddleware : OwinMiddleware
    {
        public CustomAuthMiddleware(OwinMiddleware next) : base(next) {}

        public async override Task Invoke(IOwinContext context)
        {
            // The direct cast throws InvalidCastException if the environment holds a different
            // HttpContextBase subtype.
            var httpContext = (HttpContextWrapper)context.Environment["System.Web.HttpContextBase"];

            // The same list drives both passes, so extension order sets priority before and after
            // the pipeline.
            var extensions = ExtensionService.GetIdentities();
            foreach (var loginExtension in extensions)
            {
                // Extensions are asked in order. A result with none of the three named actions and
                // no identity lets the loop move on to the next extension.
                var result = await loginExtension.ProcessRequestAsync();
                if (result.RequestAction == RequestAction.ProceedNoAuth)
                {
                    // Returning here skips the remaining extensions and the 401 pass below, so no
                    // extension handles an unauthorised response for this request.
                    await this.Next.Invoke(context);
                    return;
                }
                else if (result.RequestAction == RequestAction.Redirect)
                {
                    // With endResponse false the thread is not aborted. Returning without calling
                    // Next leaves the redirect as the whole response.
                    httpContext.Response.Redirect(result.RedirectUrl, false);
                    return;
                }
                else if (result.RequestAction == RequestAction.Unauthenticated)
                {
                    // Ends with a bare 401, and the rest of the pipeline never runs.
                    httpContext.Response.StatusCode = 401;
                    return;
                }
                else
                {
                    if (result.LoginIdentity != null)
                    {
                        // The extension's own redirect wins. Otherwise the returnUrl query value
                        // is used, which may be null; on the sign-in path RedirectFromLogin then
                        // falls back to the default page.
                        var redirectUrl = string.IsNullOrEmpty(result.RedirectUrl) ? httpContext.Request.QueryString["returnUrl"] : result.RedirectUrl;
                        RedirectIdentity(httpContext, result.LoginIdentity, redirectUrl);
                        return;
                    }
                }
            }

            // Reached only when no extension decided the request.
            await this.Next.Invoke(context);
            if (httpContext.Response.StatusCode == 401)
            {
                foreach (var loginExtension in extensions)
                {
                    // A result with neither Redirect nor an identity moves on to the next
                    // extension. If none acts, the 401 stands.
                    var result = await loginExtension.ProcessUnauthenticatedResponseAsync();
                    if (result.ResponseAction == ResponseAction.Redirect)
                    {
                        httpContext.Response.Redirect(result.RedirectUrl, false);
                        return;
                    }
                    else if (result.LoginIdentity != null)
                    {
                        // This is possibly the last enabled login page
                        // so redirect now
                        var redirectUrl = string.IsNullOrEmpty(result.RedirectUrl) ? httpContext.Request.QueryString["returnUrl"] : result.RedirectUrl;
                        RedirectIdentity(httpContext, result.LoginIdentity, redirectUrl);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the return URL from the returnUrl query string.
        /// </summary>
        public void RedirectIdentity(HttpContextWrapper context, ClaimsIdentity ident)
        {
            RedirectIdentity(context, ident, context.Request.QueryString["returnUrl"]);
        }

        public void RedirectIdentity(HttpContextWrapper context, ClaimsIdentity ident, string returnUrl)
        {
            // The claim must hold a Guid in a form new Guid accepts; any other value throws
            // FormatException.
            var idClaim = ident.FindFirst(ClaimTypes.NameIdentifier);

            if (idClaim == null)
                throw new InvalidOperationException("Identity returned from login was not created by Infiniti");

            var user = UserController.GetUser(new Guid(idClaim.Value));
            var businessUnit = BusinessUnitController.GetBusinessUnit(user.BusinessUnitGuid);
            // The AccessToken claim is optional. When it is absent, null is passed on and
            // TempLoginUser writes only the TempId cookie.
            var accessToken = ident.FindFirst("AccessToken");
            
            // Two-factor is checked before the EULA, so a user needing both goes to SendCode
            // first. Neither branch signs the user in; only the temporary cookies are written.
            if (RequiresVerification(user, context))
            {
                TempLoginUser(user.UserGuid, context, accessToken?.Value);
                context.Response.Redirect("~/Account/SendCode?returnUrl=" + HttpUtility.UrlEncode(returnUrl));
            }
            else if (RequiresEula(user, businessUnit))
            {
                TempLoginUser(user.UserGuid, context, accessToken?.Value);
                context.Response.Redirect("~/Account/Eula?returnUrl=" + HttpUtility.UrlEncode(returnUrl));
            }
            else
            {
                // Signs in with the identity as issued, so all its claims, including any
                // AccessToken, go into the session.
                LoginUser(user, ident);
                RedirectFromLogin(returnUrl);
            }
        }

        /// <summary>
        /// A TwoFactorRememberBrowser cookie that decrypts to this user's Guid string skips
        /// two-factor. Any base64 or decryption failure is swallowed, and the user's IsTwoFactor
        /// flag decides.
        /// </summary>
        public static bool RequiresVerification(User userInfo, HttpContextBase context)
        {
            var cookie = context.Request.Cookies["TwoFactorRememberBrowser"];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                try
                {
                    var protectedData = Convert.FromBase64String(cookie.Value);
                    var protectedId = Security.AppDecrypt(protectedData);
                    // The comparison is ordinal against Guid.ToString's lowercase hyphenated form,
                    // so the decrypted value must be in exactly that form.
                    if (userInfo.UserGuid.ToString() == protectedId)
                    {
                        return false;
                    }
                }
                catch { }
            }

            return userInfo.IsTwoFactor;
        }

        /// <summary>
        /// Acceptance is needed only when the business unit enforces the EULA, and then only while
        /// the user has no acceptance time.
        /// </summary>
        public static bool RequiresEula(User userInfo, BusinessUnit businessUnit)
        {
            if (businessUnit.EnforceEula)
            {
                return !userInfo.EulaAcceptanceUtc.HasValue;
            }

            return false;
        }

        /// <summary>
        /// Clears the session cookie, signs in with the given identity, resets the failed-logon
        /// count and writes an audit entry, in that order.
        /// </summary>
        public static void LoginUser(User userInfo, ClaimsIdentity ident)
        {
            SessionProperties.ClearSessionCookie();
            SessionProperties.SignIn(userInfo, ident, ApplicationSettings.LocationApiUrl);

            Intelledox.Controller.UserController.ClearInvalidLogonAttempts(userInfo.UserGuid);
            AuditLogger.LogEvent(userInfo.UserGuid, "Login User - " + AuditLogger.AppName + " - Forms Authentication", "");
        }

        /// <summary>
        /// A null token is read back from the TempToken cookie written by TempLoginUser. An empty
        /// string is not replaced that way.
        /// </summary>
        public static void LoginUser(User userInfo, string accessToken)
        {
            SessionProperties.ClearSessionCookie();
            if (accessToken == null)
            {
                accessToken = GetTempLoginToken();
            }

            // With a token, a fresh claims identity gets an AccessToken claim. With none, null or
            // empty, the user is signed in without a custom identity.
            if (!string.IsNullOrEmpty(accessToken))
            {
                var ident = SessionProperties.GetClaimsIdentity(userInfo.UserId, userInfo.CurrentAnswerFileId, true);
                ident.AddClaim(new Claim("AccessToken", accessToken));
                SessionProperties.SignIn(userInfo, ident, ApplicationSettings.LocationApiUrl);
            }
            else
            {
                SessionProperties.SignIn(userInfo, true, ApplicationSettings.LocationApiUrl);
            }

            Intelledox.Controller.UserController.ClearInvalidLogonAttempts(userInfo.UserGuid);
            AuditLogger.LogEvent(userInfo.UserGuid, "Login User - " + AuditLogger.AppName + " - Forms Authentication", "");
        }

        /// <summary>
        /// Both cookies are HttpOnly and have no expiry set. The purpose strings TempLogin and
        /// TempToken must match the ones used when the values are unprotected.
        /// </summary>
        public static void TempLoginUser(Guid userGuid, HttpContextBase context, string accessToken)
        {
            var encID = Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(userGuid.ToString()), "TempLogin"));
            var idCookie = new HttpCookie("TempId", encID);
            idCookie.HttpOnly = true;
            context.Response.Cookies.Add(idCookie);

            // No TempToken cookie is written for a null or empty token, so GetTempLoginToken later
            // returns null.
            if (!string.IsNullOrEmpty(accessToken))
            {
                encID = Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(accessToken), "TempToken"));
                var tokenCookie = new HttpCookie("TempToken", encID);
                tokenCookie.HttpOnly = true;
                context.Response.Cookies.Add(tokenCookie);
            }
        }

        /// <summary>
        /// Reads through HttpContext.Current, so it needs a live request. Bad base64 throws
        /// FormatException, and a cookie MachineKey cannot unprotect throws.
        /// </summary>
        public static string GetTempLoginToken()
        {
            var secret = HttpContext.Current.Request.Cookies["TempToken"]?.Value;
            if (string.IsNullOrEmpty(secret))
            {
                return null;
            }

            return Encoding.UTF8.GetString(MachineKey.Unprotect(Convert.FromBase64String(secret), "TempToken"));
        }

        /// <summary>
        /// A return URL is kept only when it is local and contains one of the listed fragments. For
        /// example, /form/abc is kept, while /admin or a URL on another host goes to the default
        /// page, with flag=bypassskincache carried over if present.
        /// </summary>
        private void RedirectFromLogin(string returnUrl)
        {
            if (string.IsNullOrEmpty(returnUrl) || (
                (returnUrl.IndexOf("launch.aspx", StringComparison.OrdinalIgnoreCase) <= -1 &&
                returnUrl.IndexOf("/wizard/", StringComparison.OrdinalIgnoreCase) <= -1 &&
                returnUrl.IndexOf("/form/", StringComparison.OrdinalIgnoreCase) <= -1 &&
                returnUrl.IndexOf("/api/", StringComparison.OrdinalIgnoreCase) <= -1 &&
                returnUrl.IndexOf("/pendingworkflow", StringComparison.OrdinalIgnoreCase) <= -1 &&
                returnUrl.IndexOf("/launch", StringComparison.OrdinalIgnoreCase) <= -1)
                || !IsLocalUrl(returnUrl))
                )
            {
                //Return to the start page if it's not a URL we understand.
                if (!string.IsNullOrEmpty(returnUrl) && returnUrl.IndexOf("flag=bypassskincache", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    //Bypass CDN cache if a landing page was used to launch a survey
                    returnUrl = ApplicationSettings.DefaultPageURL() + "?flag=bypassskincache";
                }
                else
                {
                    returnUrl = ApplicationSettings.DefaultPageURL();
                }
            }

            //Redirect OnAuthentication so that it will cleanly redirect post authentication
            HttpContext.Current.Response.Redirect(returnUrl, false);
        }

        /// <summary>
        /// An absolute URL counts as local when its host matches the current request's host,
        /// ignoring case and port. A relative URL must start with a single / or with ~/ and be well
        /// formed. For example, //other.com and /\x fail the second-character check, and ~/Home
        /// passes.
        /// </summary>
        public static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // Parses the escaped value, so characters such as spaces do not stop the URL from
            // parsing; the first characters are checked as given, a backslash not yet escaped.
            Uri absoluteUri;
            //Absolute URI is local IF it's host is the current host (Mono reads a plain path as a file URI)
            if (Uri.TryCreate(Uri.EscapeUriString(url), UriKind.Absolute, out absoluteUri) && !absoluteUri.IsFile)
            {
                return string.Equals(HttpContext.Current.Request.Url.Host, absoluteUri.Host, StringComparison.OrdinalIgnoreCase);
            }

            //Relative URI that is "safe"
            return ((url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))) ||   // "/" or "/foo" but not "//" or "/\"
                (url.Length > 1 && url[0] == '~' && url[1] == '/')) &&    // "~/" or "~/foo"
                Uri.IsWellFormedUriString(Uri.EscapeUriString(url), UriKind.Relative);
        }
    }
}
