using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Intelledox.Common.Web;
using Intelledox.Controller;

namespace Intelledox.Extension.IdentityExtension
{
    public enum RequestAction
    {
        Proceed,
        ProceedNoAuth,
        Redirect,
        Unauthenticated
    }

    public enum ResponseAction
    {
        Proceed,
        Redirect
    }

    /// <summary>
    /// What an extension makes of a request.
    /// </summary>
    public class RequestResult
    {
        public RequestAction RequestAction { get; set; }

        public string RedirectUrl { get; set; }

        public ClaimsIdentity LoginIdentity { get; set; }
    }

    /// <summary>
    /// What an extension makes of an unauthenticated (401) response.
    /// </summary>
    public class ResponseResult
    {
        public ResponseAction ResponseAction { get; set; }

        public string RedirectUrl { get; set; }

        public ClaimsIdentity LoginIdentity { get; set; }
    }

    /// <summary>
    /// Sign-in with a user name and password on the login page. Its tasks complete at once, so
    /// the caller keeps its request context.
    /// </summary>
    public class FormsIdentityExtension
    {
        public bool EnablePasswordReset => true;

        /// <summary>
        /// Every request proceeds.
        /// </summary>
        public Task<RequestResult> ProcessRequestAsync()
        {
            return Task.FromResult(new RequestResult { RequestAction = RequestAction.Proceed });
        }

        /// <summary>
        /// Leaves a challenge for another authentication type to its middleware; otherwise sends
        /// the browser to the login page.
        /// </summary>
        public Task<ResponseResult> ProcessUnauthenticatedResponseAsync()
        {
            var context = new HttpContextWrapper(HttpContext.Current);
            var challenge = context.GetOwinContext().Authentication.AuthenticationResponseChallenge;
            if (challenge != null && challenge.AuthenticationTypes.Any(t => !string.IsNullOrEmpty(t)))
            {
                return Task.FromResult(new ResponseResult { ResponseAction = ResponseAction.Proceed });
            }
            return Task.FromResult(new ResponseResult
            {
                ResponseAction = ResponseAction.Redirect,
                RedirectUrl = "~/Account/Login?returnUrl=" + HttpUtility.UrlEncode(context.Request.RawUrl)
            });
        }

        /// <summary>
        /// The enabled, unlocked, non-temporary user of the requested tenant (any tenant when none
        /// is requested) with that name and password, else Guid.Empty.
        /// </summary>
        public Task<Guid> ValidateAndGetUserAsync(string username, string password)
        {
            var user = UserController.Users(UserController.InTenant + " and lower(u.username) = lower(@p1) and not u.disabled "
                + "and not u.is_temporary_user and u.locked_until_utc <= @p2 and u.password_format = 4 and u.password_hash <> ''",
                BusinessUnitLogic.RequestedBusinessUnit(), FormatUserName(username), DateTime.UtcNow)
                .FirstOrDefault(u => u.Password == UserController.HashPasswordFormat4(password ?? "", u.PasswordSalt));
            return Task.FromResult(user?.UserGuid ?? Guid.Empty);
        }

        public string FormatUserName(string username)
        {
            return username.Trim();
        }
    }
}
