/*
 * Runs the account pages of an MVC site: password and access-code sign-in, the follow-up gates,
 * logoff, emailed password reset, profile editing, authenticator-app codes, and mapping of
 * external OpenID Connect claims onto local users. A sign-in that still needs a two-factor code, a
 * password change or EULA acceptance gets a temporary login and is sent to that gate. The gate
 * actions refuse requests without a TempId cookie, read the pending user from it, and finish with
 * LoginUser and RedirectFromLogin. Gates are checked in the order code, password, EULA. Failed
 * attempts raise one counter that locks the account for five minutes at the configured limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Infiniti.MvcControllers.Middleware;
using Infiniti.MvcControllers.Resources;
using Infiniti.Encryption;
using Intelledox.Auth;
using Intelledox.Common;
using Intelledox.Common.Extensions;
using Intelledox.Common.Web;
using Intelledox.Controller;
using Intelledox.Data.Service;
using Intelledox.DataObjects;
using Intelledox.ExtensionService;
using Intelledox.Library;
using Intelledox.Model;
using System.IO;
using Microsoft.AspNet.Identity;
using Microsoft.Extensions.Configuration;
using CommonServiceLocator;
using Microsoft.Owin.Security;
using Aspose.BarCode;
using Aspose.BarCode.Generation;
using System.Drawing;
using System.Security.Cryptography;
using Microsoft.Owin.Security.OpenIdConnect;
using System.Security.Claims;
using System.Text;

namespace Infiniti.MvcControllers
{
    /// <summary>
    /// Request validation is turned off for every action, so posted values such as passwords may
    /// contain markup characters. Authorize requires a signed-in user except on actions marked
    /// AllowAnonymous, which covers all the sign-in, gate and reset pages.
    /// </summary>
    [ValidateInputAttribute(false)]
    [Authorize]
    public class AccountController : Controller
    {
        /// <summary>
        /// Shows the login form. It only fills the ViewBag with the username label, the return URL
        /// and any banner picked from the query string, and hands the view an empty model.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
            // Change display text based on system options
            ViewBag.UsernameTitle = ApplicationSettings.GetUsernameText();
            ViewBag.ReturnUrl = returnUrl;

            // Check for duplicate login
            if (Request.RawUrl.Contains("dup=1"))
            {
                ViewBag.Message = Strings.FailedLoginDuplicate;
            }

            // Check for forgot password confirmation message
            if (Request.QueryString["src"] == "fpsuccess")
            {
                // The ForgotPassword POST puts the address in TempData just before redirecting
                // here with src=fpsuccess. TempData lasts for one following request, so a refresh
                // of this page loses it and the generic no-email text is shown instead.
                string email = TempData["Email"] as string;
                if (string.IsNullOrEmpty(email))
                {
                    email = Strings.NoEmailDefaultMessage;
                }
                ViewBag.ConfirmationMessage = string.Format(Strings.ForgotPasswordConfirmMsg, email);
            }

            // Check for reset password confirmation message
            if (Request.QueryString["src"] == "rpsuccess")
            {
                ViewBag.ConfirmationMessage = Strings.ResetPasswordConfirmMsg;
            }

            return View(new LoginViewModel());
        }

        /// <summary>
        /// Bind limits model binding to UserName and Password, so no other posted field can reach
        /// the model. The anti-forgery token must be valid before this body runs.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [RedirectOnTokenError]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Login([Bind(Include = "UserName, Password")] Infiniti.MvcControllers.LoginViewModel model, string returnUrl)
        {
            //Guard
            if (model == null || string.IsNullOrEmpty(model.UserName))
            {
                ViewBag.UsernameTitle = ApplicationSettings.GetUsernameText();
                ViewBag.ReturnUrl = returnUrl;

                ModelState.AddModelError("UserName", string.Format(Strings.RequiredField, ApplicationSettings.GetUsernameText()));
                return View(model);
            }

            // Any other model error gets the generic failed-login message rather than field
            // detail.
            if (!ModelState.IsValid)
            {
                AddErrorMessageToViewBag(returnUrl);

                return View(model);
            }

            // ValidateAndGetUserAsync returns Guid.Empty for a failed check. Every other value is
            // taken as the authenticated user's id.
            Guid userId = await ExtensionService.ActiveFormsIdentityExtension().ValidateAndGetUserAsync(model.UserName, model.Password);
            if (userId != Guid.Empty)
            {
                // The formatted name returned here is discarded. Only the failure branch uses
                // FormatUserName's result.
                ExtensionService.ActiveFormsIdentityExtension().FormatUserName(model.UserName);

                Intelledox.Model.User userInfo = Intelledox.Controller.UserController.GetUser(userId);

                Intelledox.Model.BusinessUnit businessUnitInfo = Intelledox.Controller.BusinessUnitController.GetBusinessUnit(userInfo.BusinessUnitGuid);
                // The license is read for the user's own business unit. It only blocks sign-in
                // when the running application reports itself as "Produce", and then only for
                // Expired or Invalid license types.
                var license = ApplicationSettings.LicenseV10(userInfo.BusinessUnitGuid);

                if (AuditLogger.AppName == "Produce")
                {
                    if (license.Type == LicenseType.Expired)
                    {
                        return Redirect("~/RedirectExpiredLicense.htm");
                    }
                    else if (license.Type == LicenseType.Invalid)
                    {
                        return Redirect("~/RedirectInvalidLicense.htm");
                    }
                }

                // Each gate signs the user in temporarily and passes returnUrl on, so the gate
                // action can finish the login and land the user on the page they first asked for.
                // Only the first gate that applies is taken here; SendCode and ChangePassword go
                // on to check the later ones.
                if (RequiresVerification(userInfo, HttpContext))
                {
                    TempLoginUser(userInfo.UserGuid, HttpContext, null);

                    return RedirectToAction("SendCode", new { returnUrl = returnUrl });
                }

                if (RequiresPasswordChange(userInfo))
                {
                    TempLoginUser(userInfo.UserGuid, HttpContext, null);

                    return RedirectToAction("ChangePassword", new { returnUrl = returnUrl });
                }

                if (RequiresEula(userInfo, businessUnitInfo))
                {
                    TempLoginUser(userInfo.UserGuid, HttpContext, null);

                    return RedirectToAction("Eula", new { returnUrl = returnUrl });
                }

                // Full sign-in happens only when no gate applies. Passing a null access token
                // matches every other caller in this controller.
                LoginUser(userInfo, null);

                return this.RedirectFromLogin(returnUrl);
            }
            else
            {
                // On failure the typed name is formatted the same way a stored username is, then
                // looked up only within the business unit of the current request. A name that
                // exists only in another unit counts as unknown here.
                string formattedUsername = ExtensionService.ActiveFormsIdentityExtension().FormatUserName(model.UserName);
                // Handling failed logins
                Guid businessUnitId = BusinessUnitLogic.RequestedBusinessUnit();
                Intelledox.Model.User userInfo = UserController.FindUserByUsername(businessUnitId, formattedUsername);

                // Update the invalid login attempt count
                if (userInfo != null)
                {
                    // Lockout rule, e.g. limit 3: a user whose loaded count has reached 3 and who
                    // has no lock in force is locked for five minutes. Otherwise the response
                    // waits two seconds, but only when the limit is 2 or more. A limit of 0 turns
                    // off both the lock and the delay.
                    UserController.InvalidLogonAttempt(userInfo.UserGuid);
                    int invalidAttempts = GlobalOptionsController.GetInvalidPasswordAttempts(userInfo.BusinessUnitGuid, false);

                    if (invalidAttempts > 0
                        && (!userInfo.LockedUntilUtc.HasValue || userInfo.LockedUntilUtc < DateTime.UtcNow)
                        && userInfo.InvalidLogonAttempts >= invalidAttempts)
                    {
                        UserController.SetLockedOutUtc(
                            userInfo.UserGuid,
                            DateTime.UtcNow.AddMinutes(5));
                    }
                    else
                    {
                        if (invalidAttempts > 1)
                        {
                            // Throttle 2 sec for each login failure to make it harder to attempt automated guessing of passwords
                            await Task.Delay(new TimeSpan(0, 0, 2));
                        }
                    }
                    // Records the known user's id so the audit entry below names that account and
                    // leaves out the typed name. For an unknown name userId stays Guid.Empty and
                    // the typed name goes into the entry detail.
                    userId = userInfo.UserGuid;
                }

                AddErrorMessageToViewBag(returnUrl);
                AuditLogger.LogEvent(userId, "Login User Failed - " + AuditLogger.AppName + " - Forms Authentication", userId == Guid.Empty ? "Input User Name: " + model.UserName : "");
                return View(model);
            }
        }

        /// <summary>
        /// Fills the ViewBag for a redisplayed login form. It uses one message for both an unknown
        /// name and a wrong password, so the page does not reveal which one failed.
        /// </summary>
        private void AddErrorMessageToViewBag(string returnUrl)
        {
            ViewBag.UsernameTitle = ApplicationSettings.GetUsernameText();
            ViewBag.ReturnUrl = returnUrl;
            ViewBag.Message = string.Format(Strings.FailedLogin, ApplicationSettings.GetUsernameText());
        }

        /// <summary>
        /// Shows the access-code form used by temporary users. The view gets an email field only
        /// when there is no return URL, because only then is the address needed to find the user's
        /// work.
        /// </summary>
        [AllowAnonymous]
        public ActionResult TempLogin(string returnUrl)
        {
            ViewBag.AccessCodeTitle = Strings.AccessCode;
            ViewBag.ReturnUrl = returnUrl;
            // Check for duplicate login
            if (Request.RawUrl.Contains("dup=1"))
            {
                ViewBag.Message = Strings.FailedLoginDuplicate;
            }

            // Appends the logged-out notice after any duplicate-login text, with a <br> between
            // them when both apply.
            if (Request.RawUrl.Contains("lo=1"))
            {
                ViewBag.Message = (string.IsNullOrEmpty(ViewBag.Message) ? string.Empty : ViewBag.Message + "<br>") + Strings.AnonymousLoggedOut;
            }

            if (string.IsNullOrEmpty(returnUrl))
            {
                ViewBag.EmailRequired = "true";
            }

            return View(new TemporaryUserLoginViewModel());
        }

        [HttpPost]
        [AllowAnonymous]
        [RedirectOnTokenError]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> TempLogin(TemporaryUserLoginViewModel model, string returnUrl)
        {
            // An access code is required in every case; nothing else is looked up without one.
            if (model == null || string.IsNullOrEmpty(model.AccessCode))
            {
                ViewBag.AccessCodeTitle = Strings.AccessCode;
                ViewBag.ReturnUrl = returnUrl;

                ModelState.AddModelError("AccessCode", string.Format(Strings.RequiredField, Strings.AccessCode));
                return View(model);
            }
            // Without a return URL the email is what confirms the code holder, so it is required
            // here before any lookup.
            if (string.IsNullOrEmpty(returnUrl) && (model == null || string.IsNullOrEmpty(model.Email)))
            {
                ViewBag.AccessCodeTitle = Strings.AccessCode;
                ViewBag.ReturnUrl = "";
                ViewBag.EmailRequired = "true";
                ModelState.AddModelError("Email", string.Format(Strings.RequiredField, Strings.Email));
                return View(model);
            }

            // Finds the owner of the answer file or workflow task named in the return URL's query.
            // AnswerFileId is checked first, then AnswerFileGuid, then WorkflowId, and only the
            // first one present is used.
            Intelledox.Model.User userByQueryString = null;
            // IndexOf('?') > 0 skips URLs that start with '?'. The substring passed on keeps the
            // leading '?', which ParseQueryString drops.
            if (!String.IsNullOrEmpty(returnUrl) && (returnUrl.IndexOf('?') > 0))
            {
                System.Collections.Specialized.NameValueCollection nvc = HttpUtility.ParseQueryString(returnUrl.Substring(returnUrl.IndexOf('?')));

                if ((nvc["AnswerFileId"] != null) && (nvc["AnswerFileId"] != ""))
                {
                    // A non-numeric AnswerFileId gives a null answer file, so no owner is set and
                    // no attempt can be counted.
                    AnswerFile answer = int.TryParse(nvc["AnswerFileId"], out int answerFileId) ? AnswerFileController.GetAnswerFileNoXml(answerFileId) : null;
                    if (answer != null)
                    {
                        userByQueryString = UserController.GetUser(answer.UserGuid);
                        // The answer file id is kept so it can be copied onto the signed-in user
                        // later, but only if the code turns out to belong to this same owner.
                        userByQueryString.CurrentAnswerFileId = answer.AnswerFileId;
                    }
                }
                else if ((nvc["AnswerFileGuid"] != null) && (nvc["AnswerFileGuid"] != ""))
                {
                    // new Guid throws FormatException on a malformed AnswerFileGuid. The answer
                    // file is looked up under the tenant key of the current session's business
                    // unit.
                    AnswerFile answer = AnswerFileController.GetAnswerFile(new Guid(nvc["AnswerFileGuid"]), BusinessUnitController.GetTenantKey(UserSettings.BusinessUnit));
                    userByQueryString = UserController.GetUser(answer.UserGuid);
                }
                else if ((nvc["WorkflowId"] != null) && (nvc["WorkflowId"] != ""))
                {
                    Guid workflowTaskUser = WorkflowController.WorkflowUserByTaskListStateGuid(Guid.Parse(nvc["WorkflowId"]));
                    userByQueryString = UserController.GetUser(workflowTaskUser);
                }
            }

            bool isInvalid = false;
            // A linked owner who is disabled, locked or has no positive UserId makes the whole
            // attempt fail before the code is checked. The response is the same generic failure
            // message.
            if (userByQueryString != null)
            {
                if (userByQueryString.IsDisabled
                    ||
                    (userByQueryString.LockedUntilUtc.HasValue
                    && userByQueryString.LockedUntilUtc > DateTime.UtcNow)
                    || userByQueryString.UserId <= 0)
                {
                    isInvalid = true;
                }
            }

            Guid userId = Guid.Empty;
            if (!isInvalid)
            {

                // The access code identifies the user on its own. That user may differ from the
                // owner found through the return URL; the two are only compared when copying the
                // answer file id.
                Intelledox.Model.User userInfo = UserController.GetUserFromAccessCode(model.AccessCode);
                if (userInfo != null && userInfo.UserGuid != Guid.Empty)
                {
                    userId = userInfo.UserGuid;

                    // Access-code sign-in needs the ExternalUsers module on the user's business
                    // unit license. Without it the form returns a license message, and no audit
                    // entry or attempt count is made.
                    if (!LicenseController.HasModule(userInfo.BusinessUnitGuid, IntelledoxModule.ExternalUsers))
                    {
                        ViewBag.AccessCodeTitle = Strings.AccessCode;
                        ViewBag.ReturnUrl = returnUrl;
                        ViewBag.Message = Strings.LicenseFailed;
                        return View(model);
                    }

                    // This numeric business unit identifier goes into the generated form links and
                    // into the IxBUIdentifier cookie.
                    int buid = BusinessUnitController.GetBusinessUnit(userInfo.BusinessUnitGuid).IdentifyBusinessUnit;

                    //No access link or expired
                    if (string.IsNullOrEmpty(returnUrl))
                    {
                        if (!string.IsNullOrEmpty(userInfo.AddressDetails.Email) && userInfo.AddressDetails.Email.EqualsIgnoreCase(model.Email))
                        {
                            //Check user has any in progress answer files
                            AnswerFileCollection answerFiles = AnswerFileController.GetInProgressAnswerFiles(userInfo.UserGuid);
                            // The first in-progress answer file wins. If there is none, the first
                            // workflow task is used. If there are neither, returnUrl stays empty
                            // and RedirectFromLogin sends the user to the default page.
                            if (answerFiles.Count > 0)
                            {
                                userInfo.CurrentAnswerFileId = answerFiles[0].AnswerFileId;
                                returnUrl = new ProjectLink(ApplicationSettings.ProduceUrl,
                                    buid, answerFiles[0].ProjectGroupGuid,
                                    CollectedNumberGuid: "",
                                    WorkflowID: null,
                                    ReferenceNumber: "", AnswerFileId: answerFiles[0].AnswerFileId).ToString("");
                            }
                            else
                            {
                                foreach (TaskListResult w in new TaskListService().GetWorkflowList(userInfo.UserGuid))
                                {
                                    returnUrl = new ProjectLink(ApplicationSettings.ProduceUrl,
                                        buid, w.ProjectGroupGuid,
                                        CollectedNumberGuid: "",
                                        WorkflowID: w.TaskListStateId,
                                        ReferenceNumber: "").ToString("");
                                    break; // just get first one
                                }
                            }
                            LoginUser(userInfo, null);

                            // Remembers the user's business unit for two months in an HttpOnly
                            // cookie scoped to the whole site. Both success branches set the same
                            // cookie.
                            var idCookie = new HttpCookie("IxBUIdentifier", buid.ToString())
                            {
                                Path = "/",
                                Expires = DateTime.UtcNow.AddMonths(2),
                                HttpOnly = true
                            };
                            Response.Cookies.Add(idCookie);

                            return RedirectFromLogin(returnUrl);
                        }

                        ViewBag.EmailRequired = "true";
                    }
                    else
                    {
                        var idCookie = new HttpCookie("IxBUIdentifier", buid.ToString())
                        {
                            Path = "/",
                            Expires = DateTime.UtcNow.AddMonths(2),
                            HttpOnly = true
                        };

                        Response.Cookies.Add(idCookie);

                        // The answer file from the link is carried over only when the code holder
                        // owns that link's item. Otherwise the user signs in without a current
                        // answer file.
                        if (userByQueryString != null && userByQueryString.UserGuid == userInfo.UserGuid)
                        {
                            userInfo.CurrentAnswerFileId = userByQueryString.CurrentAnswerFileId;
                        }

                        LoginUser(userInfo, null);

                        return RedirectFromLogin(returnUrl);
                    }
                }
                else
                {
                    // A wrong code is counted against the owner of the linked item, with the same
                    // lock-or-delay rule as password sign-in. With no link, a wrong code counts
                    // against no one and only reaches the audit log.
                    if (userByQueryString != null)
                    {
                        UserController.InvalidLogonAttempt(userByQueryString.UserGuid);
                        int invalidAttempts = GlobalOptionsController.GetInvalidPasswordAttempts(userByQueryString.BusinessUnitGuid, false);

                        if (invalidAttempts > 0
                            && (!userByQueryString.LockedUntilUtc.HasValue || userByQueryString.LockedUntilUtc < DateTime.UtcNow)
                            && userByQueryString.InvalidLogonAttempts >= invalidAttempts)
                        {
                            UserController.SetLockedOutUtc(
                                userByQueryString.UserGuid,
                                DateTime.UtcNow.AddMinutes(5));
                        }
                        else
                        {
                            if (invalidAttempts > 1)
                            {
                                // Throttle 2 sec for each login failure to make it harder to attempt automated guessing of passwords
                                await Task.Delay(new TimeSpan(0, 0, 2));
                            }
                        }
                        userId = userByQueryString.UserGuid;
                    }
                }
            }
            // Every path that ends here shows the same failure text, and the typed access code is
            // written to the audit detail.
            ViewBag.AccessCodeTitle = Strings.AccessCode;
            ViewBag.ReturnUrl = returnUrl;
            ViewBag.Message = string.Format(Strings.FailedLogin, Strings.AccessCode);
            AuditLogger.LogEvent(userId, "Temporary User Access Failed", "Input Access Code: " + model.AccessCode);
            return View(model);
        }

        /// <summary>
        /// Shows the EULA of the pending user's business unit. Without a TempId cookie it returns
        /// 401 and reads nothing.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Eula()
        {
            if (HasMissingTempId())
            {
                return new HttpUnauthorizedResult();
            }

            Intelledox.Model.BusinessUnit businessUnitInfo = Intelledox.Controller.BusinessUnitController.GetBusinessUnit(BusinessUnitController.GetBusinessUnitForUser(GetTempLoginUser()));

            ViewBag.EulaText = businessUnitInfo.Eula;
            return View();
        }

        [HttpPost]
        [AllowAnonymous]
        public ActionResult Eula(string returnUrl)
        {
            if (HasMissingTempId())
            {
                return new HttpUnauthorizedResult();
            }

            Intelledox.DataObjects.User endUser = new Intelledox.DataObjects.User();
            bool blnExceedsLicenseLimit = false;

            // The pending user's GUID from the TempId cookie is turned into the numeric id that
            // the data object's Load expects.
            int currentUserId = UserController.GuidToId(GetTempLoginUser());

            endUser.Load(currentUserId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.ID);
            endUser.EulaAcceptanceUtc = DateTime.UtcNow;
            endUser.Update(ref blnExceedsLicenseLimit);

            LoginUser(UserController.GetUser(endUser.UserGuid), null);

            return RedirectFromLogin(returnUrl);
        }

        /// <summary>
        /// Shows the forced password change form, only for a request carrying a TempId cookie.
        /// </summary>
        [AllowAnonymous]
        public ActionResult ChangePassword()
        {
            if (HasMissingTempId())
            {
                return new HttpUnauthorizedResult();
            }

            return View();
        }

        /// <summary>
        /// Sets a new password for a user sent here by the password-change gate. On success it
        /// clears the change flag and may restart the expiry clock. The EULA gate still follows,
        /// since it comes after this one.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        public ActionResult ChangePassword(string returnUrl, string changePassword1, string changePassword2)
        {
            if (HasMissingTempId())
            {
                return new HttpUnauthorizedResult();
            }

            // This comparison is exact and case-sensitive; a mismatch returns before anything is
            // loaded or counted.
            if (changePassword1 != changePassword2)
            {
                ViewBag.Message = Strings.PasswordNoMatch;
                return View();
            }

            Intelledox.DataObjects.User endUser = new Intelledox.DataObjects.User();
            var message = PasswordValidationError.None;

            bool blnExceedsLicenseLimit = false;

            int currentUserId = UserController.GuidToId(GetTempLoginUser());
            endUser.Load(currentUserId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.ID);

            // The new password is put on the data object before validation, and Update saves it
            // only when validation passes.
            endUser.Password = changePassword1;
            if (endUser.ValidatePasswordAgainstSecuritySettings(changePassword1, endUser.Password, ref message))
            {
                endUser.ChangePassword = false;

                // PasswordSetUtc is reset only when passwords expire under the current settings,
                // which restarts the expiry period from now.
                if (UserController.DoesPasswordExpire(endUser.PasswordSetUtc))
                {
                    endUser.PasswordSetUtc = DateTime.UtcNow;
                }

                endUser.Update(ref blnExceedsLicenseLimit);
                // The audit entry records the caller's remote address along with the user.
                AuditLogger.LogAdhocEvent(Request.ServerVariables["REMOTE_ADDR"], endUser.UserGuid, endUser.Username, "Change Password - " + AuditLogger.AppName, "");

                var user = UserController.GetUser(endUser.UserGuid);
                var businessUnit = BusinessUnitController.GetBusinessUnit(user.BusinessUnitGuid);

                // The user is reloaded so the EULA check sees the saved state. If a EULA is due,
                // the temporary login stays in place and the EULA page finishes sign-in.
                if (RequiresEula(user, businessUnit))
                {
                    return RedirectToAction("Eula", new { returnUrl = returnUrl });
                }

                LoginUser(user, null);
                return RedirectFromLogin(returnUrl);
            }
            else
            {
                string strErrorMsg = string.Empty;
                // Turns the validation code into a message, filling in limits from the user's
                // business unit settings. A code not listed here leaves the message empty.
                switch (message)
                {
                    case PasswordValidationError.HistoryCompliance:
                        strErrorMsg = string.Format(Strings.PasswordValidation_History, GlobalOptionsController.GetPasswordHistoryCount(endUser.BusinessUnitGuid, false));
                        break;
                    case PasswordValidationError.MinLength:
                        strErrorMsg = string.Format(Strings.PasswordValidation_MinimumLength, GlobalOptionsController.GetMinimumPasswordLength(endUser.BusinessUnitGuid, false));
                        break;
                    case PasswordValidationError.StrongPassword:
                        strErrorMsg = string.Format(Strings.PasswordValidation_ComplexPassword, ApplicationSettings.GetUsernameText());
                        break;
                    case PasswordValidationError.CommonPassword:
                        strErrorMsg = Strings.PasswordValidation_DisallowCommonPwd;
                        break;
                }

                ViewBag.Message = strErrorMsg;
            }

            return View();
        }

        /// <summary>
        /// A request already signed in with a Windows identity goes straight to the home page. Any
        /// other request has its session state cleared and gets a 401, which asks the browser to
        /// authenticate.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Challenge()
        {
            if (this.User.Identity is System.Security.Principal.WindowsIdentity && Request.IsAuthenticated)
            {
                // Goto application
                return ApplicationSettings.HomePageActionResult();
            }

            SessionProperties.ClearState();

            return new HttpUnauthorizedResult();
        }

        [AllowAnonymous]
        public ActionResult LogOff()
        {
            // The session id is normally the cookie value. When the value starts with "chunks:",
            // the id is read from the first chunk cookie instead, and it is null if that cookie is
            // absent.
            var sessionCookie = Request.Cookies[SessionProperties.CookieName()];
            if (sessionCookie != null)
            {
                var sessionId = sessionCookie.Value;
                if (sessionId.StartsWith("chunks:", StringComparison.Ordinal))
                {
                    sessionId = Request.Cookies[SessionProperties.CookieNameChunk1()]?.Value;
                }
                UserSessionController.Logout(sessionId);
            }

            // Signs out of OWIN, clears the session properties and the ASP.NET session. This
            // happens before the redirect is chosen, so every branch below sees a signed-out
            // request.
            Request.GetOwinContext().Authentication.SignOut();
            SessionProperties.ClearState();
            Session.Clear();

            bool isTempUser = Request.QueryString["temp"] == "1";

            // Clearing cached access and writing the audit entry may fail after the session has
            // been cleared. The empty catch lets logout finish regardless.
            try
            {
                // Clear any cached BU information
                UserSettings.ClearCachedAccess(UserSettings.UserGuid);

                AuditLogger.LogEvent("Logout User - " + AuditLogger.AppName, "");
            }
            catch { }

            // A local returnurl is honoured unless this is a duplicate-login logout. "Logout=1" in
            // it is replaced, case-insensitively, by "l=0", so a URL ending "?Logout=1" comes back
            // ending "?l=0".
            if (MvcControllers.Middleware.CustomAuthMiddleware.IsLocalUrl(Request.QueryString["returnurl"]) && Request.QueryString["dup"] != "1")
            {
                // If requested, put back the return url so user get back to where they came from on login without us messing with the return url
                return Redirect(Request.QueryString["returnurl"].ReplaceIgnoreCase("Logout=1", "l=0"));
            }
            else
            {
                // With no portal URL configured, temporary users (temp=1) go back to the
                // access-code page and everyone else to the home page. The duplicate flag is
                // passed on in both cases.
                if (string.IsNullOrEmpty(ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:PortalURL"]))
                {
                    if (Request.QueryString["dup"] == "1")
                    {
                        if (isTempUser)
                        {
                            return RedirectToAction("TempLogin", "Account", new { dup = "1", l = "1" });
                        }
                        else
                        {
                            return RedirectToAction("Index", "Home", new { dup = "1" });
                        }
                    }
                    else
                    {
                        if (isTempUser)
                        {
                            return RedirectToAction("TempLogin", "Account", new { l = "1" });
                        }
                        else
                        {
                            // For some reason empty url will have us redirected to http://localhost:84/Account/Login
                            return RedirectToAction("Index", "Home");
                        }
                    }
                }
                else
                {
                    // Redirecting to Portal site
                    if (Request.QueryString["dup"] == "1")
                    {
                        // With a portal URL configured, the user leaves for it, with "?dup=1"
                        // appended for duplicate logouts. This assumes the configured URL has no
                        // query string of its own.
                        return Redirect(ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:PortalURL"] + "?dup=1");
                    }
                    else
                    {
                        return Redirect(ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:PortalURL"]);
                    }
                }
            }
        }

        [AllowAnonymous]
        public ActionResult ForgotPassword(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        /// <summary>
        /// Emails password reset links to the address given. Whether or not an account exists, a
        /// sent email leads to the same redirect and confirmation, and only send failures or a
        /// malformed address keep the user on this form.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult ForgotPassword(string usernameEmail, string returnUrl)
        {
            if (Intelledox.Common.Functions.IsValidEmailAddress(usernameEmail))
            {
                Guid defaultBusinessUnit;
                // With no business unit on the request, users are searched with Guid.Empty and the
                // default tenant provides the sender address and system name. Otherwise both come
                // from the requested unit.
                Guid requestBusinessUnit = BusinessUnitLogic.RequestedBusinessUnit();
                UserCollection colUsers;
                if (requestBusinessUnit == Guid.Empty)
                {
                    defaultBusinessUnit = GlobalOptionsController.GetDefaultTenant(false);
                    colUsers = UserController.GetUsersByUsernameOrEmail(Guid.Empty, usernameEmail);
                }
                else
                {
                    defaultBusinessUnit = requestBusinessUnit;
                    colUsers = UserController.GetUsersByUsernameOrEmail(requestBusinessUnit, usernameEmail);
                }

                // No matching account still sends an email, one saying no account was found, and
                // then shows the same confirmation as a real reset.
                if (colUsers == null || colUsers.Count == 0)
                {
                    try
                    {
                        EmailHelper.SendEmail("Forgot Password", System.Guid.Empty,
                                    Strings.ForgotPasswordSubject, usernameEmail,
                                    GlobalOptionsController.GetFromEmailAddress(defaultBusinessUnit, false),
                                    GlobalOptionsController.GetSystemName(defaultBusinessUnit, false),
                                    string.Format(Strings.ForgotPasswordBodyNoUser,
                                                    GlobalOptionsController.GetSystemName(defaultBusinessUnit, false)),
                                    defaultBusinessUnit, System.Guid.Empty);
                        this.TempData["Email"] = usernameEmail;

                        return RedirectToRoute("Default", new { controller = "Account", action = "Login", returnUrl = returnUrl, src = "fpsuccess" });
                    }
                    catch
                    {
                        ViewBag.Message = Strings.SendEmailError;
                    }
                }
                else
                {
                    string resetPwdURL = "";
                    string emailContent = "";
                    string systemName = "";
                    int validUserCount = 0;
                    Intelledox.Model.User userInfo = null;
                    // The configured ProduceURL is the base for every link. When it is empty,
                    // GetResetPwdURL falls back to each user's business unit URL.
                    string rawURL = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:ProduceURL"];
                    // Temporary users never get reset links. When more than one real account
                    // matches, each link is labelled with its system name so the reader can tell
                    // them apart.
                    int linkedUserCount = colUsers.Count(u => !u.IsTemporaryUser);

                    foreach (Intelledox.Model.User user in colUsers)
                    {
                        if (!user.IsTemporaryUser)
                        {
                            userInfo = user;
                            systemName = GlobalOptionsController.GetSystemName(userInfo.BusinessUnitGuid, false);
                            // Each real account gets its own new token, stored with a one-hour
                            // expiry, and its link is followed by "<br><br>".
                            resetPwdURL = resetPwdURL + GetResetPwdURL(linkedUserCount, userInfo, systemName, rawURL) + "<br><br>";
                            validUserCount++;
                        }
                    }

                    if(!string.IsNullOrEmpty(resetPwdURL))
                    {
                        // The last separator, "<br><br>", is 8 characters long, so removing 8
                        // characters drops it. Two links become "link1<br><br>link2".
                        resetPwdURL = resetPwdURL.Substring(0, resetPwdURL.Length - 8); // Remove the last <br><br>
                    }

                    // Zero means every match was a temporary user, so the no-account text is sent.
                    // One account sends from that user's business unit. More than one uses the
                    // multiple-accounts text and the default or requested unit's sender.
                    if (validUserCount == 0)
                    {
                        emailContent = string.Format(Strings.ForgotPasswordBodyNoUser,
                                GlobalOptionsController.GetSystemName(defaultBusinessUnit,
                                false));
                    }
                    else if (validUserCount == 1)
                    {
                        emailContent = string.Format(Strings.ForgotPasswordBodyValidUser,
                                systemName, resetPwdURL);
                        defaultBusinessUnit = userInfo.BusinessUnitGuid;
                    }
                    else
                    {
                        emailContent = string.Format(Strings.ForgotPasswordBodyValidMultipleUsers,
                                resetPwdURL);
                    }

                    try
                    {
                        EmailHelper.SendEmail("Forgot Password", System.Guid.Empty,
                                        Strings.ForgotPasswordSubject, usernameEmail,
                                        GlobalOptionsController.GetFromEmailAddress(defaultBusinessUnit, false),
                                        GlobalOptionsController.GetSystemName(defaultBusinessUnit, false),
                                        emailContent, defaultBusinessUnit, System.Guid.Empty);
                        this.TempData["Email"] = usernameEmail;

                        return RedirectToRoute("Default", new { controller = "Account", action = "Login", returnUrl = returnUrl, src = "fpsuccess" });
                    }
                    catch(Exception ex)
                    {
                        ViewBag.Message = Strings.SendEmailError;
                        string errorString = "Error sending password reset email: " + ex.Message;
                        if (ex.InnerException != null)
                        {
                            errorString = errorString + " " + ex.InnerException.Message;
                        }
                        EventLogController.Log(errorString, EventLevel.Error);
                    }
                }
            }
            else
            {
                ViewBag.Message = Strings.InvalidEmailAddress;
            }

            ViewBag.UserName = usernameEmail;
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        /// <summary>
        /// Checks the reset token before showing the form. An empty InvalidRequest means the token
        /// matched a user, whose name is shown.
        /// </summary>
        [AllowAnonymous]
        public ActionResult ResetPassword(string token)
        {
            Intelledox.Model.User userInfo = UserController.GetUserByResetPwdToken(token);
            if (userInfo == null)
            {
                ViewBag.InvalidRequest = Strings.ResetPwdInvalidRequest;
            }
            else
            {
                ViewBag.UserName = userInfo.Username;
            }

            return View();
        }

        /// <summary>
        /// Sets a new password from an emailed reset token. The token is checked again on post, the
        /// passwords must be non-empty and match, and security settings must pass. On success the
        /// token is cleared and a confirmation email is attempted.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult ResetPassword(string token, string password1, string password2)
        {
            PasswordValidationError message = PasswordValidationError.None;
            Intelledox.Model.User userInfo = UserController.GetUserByResetPwdToken(token);

            if (userInfo == null)
            {
                ViewBag.InvalidRequest = Strings.ResetPwdInvalidRequest;
                return View();
            }

            if (string.IsNullOrEmpty(password1))
            {
                ViewBag.Message = Strings.NoPasswordInput;
                ViewBag.UserName = userInfo.Username;
                return View();
            }

            // string.Equals is ordinal and case-sensitive; password1 is known to be non-empty
            // here, so calling Equals on it cannot throw.
            if (!password1.Equals(password2))
            {
                ViewBag.Message = Strings.PasswordNoMatch;
                ViewBag.UserName = userInfo.Username;
                return View();
            }

            // Update password
            if (string.IsNullOrEmpty(userInfo.PasswordSalt))
            {
                userInfo.PasswordSalt = UserController.CreateSalt();
            }
            userInfo.Password = UserController.HashPasswordFormat4(password1, userInfo.PasswordSalt);
            userInfo.PasswordFormat = 4;

            // Validate new password based on password compliance
            Intelledox.DataObjects.User endUser = new Intelledox.DataObjects.User();
            // The data object is loaded only so ValidatePasswordAgainstSecuritySettings can apply
            // this user's business unit rules; it is not saved here.
            endUser.Load(userInfo.UserId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.ID);

            if (endUser.ValidatePasswordAgainstSecuritySettings(password1, userInfo.Password, ref message))
            {
                UserController.UpdatePassword(userInfo.UserGuid, userInfo.Password, userInfo.PasswordSalt);
                // A null token with DateTime.MinValue expiry clears the reset request, so the
                // emailed link stops working once used.
                UserController.UpdateResetPwdRequest(userInfo.UserGuid, null, DateTime.MinValue);
                AuditLogger.LogAdhocEvent(Request.ServerVariables["REMOTE_ADDR"], userInfo.UserGuid, userInfo.Username, "Reset Password - " + AuditLogger.AppName, "");

                try
                {
                    // The confirmation goes to the stored email, or to the username when no email
                    // is stored. A send failure is logged at Security level and does not stop the
                    // redirect.
                    EmailHelper.SendEmail("Forgot Password", System.Guid.Empty,
                                    Strings.ForgotPasswordSubject, string.IsNullOrEmpty(userInfo.AddressDetails.Email) ? userInfo.Username : userInfo.AddressDetails.Email,
                                    GlobalOptionsController.GetFromEmailAddress(userInfo.BusinessUnitGuid, false),
                                    GlobalOptionsController.GetSystemName(userInfo.BusinessUnitGuid, false),
                                    Strings.ResetPasswordConfirmMsg, userInfo.BusinessUnitGuid, System.Guid.Empty);
                }
                catch (Exception ex)
                {
                    string errorString = "Error sending password reset email: " + ex.Message;
                    if (ex.InnerException != null)
                    {
                        errorString = errorString + " " + ex.InnerException.Message;
                    }

                    EventLogController.Log(errorString, EventLevel.Security);
                }

                return this.RedirectToRoute("Default", new { controller = "Account", action = "Login", src = "rpsuccess" });
            }
            else
            {
                string strErrorMsg = string.Empty;
                switch (message)
                {
                    case PasswordValidationError.HistoryCompliance:
                        strErrorMsg = string.Format(Strings.PasswordValidation_History, GlobalOptionsController.GetPasswordHistoryCount(userInfo.BusinessUnitGuid, false));
                        break;
                    case PasswordValidationError.MinLength:
                        strErrorMsg = string.Format(Strings.PasswordValidation_MinimumLength, GlobalOptionsController.GetMinimumPasswordLength(userInfo.BusinessUnitGuid, false));
                        break;
                    case PasswordValidationError.StrongPassword:
                        strErrorMsg = string.Format(Strings.PasswordValidation_ComplexPassword, ApplicationSettings.GetUsernameText());
                        break;
                    case PasswordValidationError.CommonPassword:
                        strErrorMsg = Strings.PasswordValidation_DisallowCommonPwd;
                        break;
                }

                ViewBag.Message = strErrorMsg;
                ViewBag.UserName = userInfo.Username;
            }

            return View();
        }

        /// <summary>
        /// Starts an OpenID Connect sign-in. After the provider returns, the user is sent to the
        /// API cookie-to-session endpoint when source is "api", otherwise to the site root.
        /// </summary>
        [AllowAnonymous]
        public void OidcLogin(string source)
        {
            Request.GetOwinContext().Authentication.Challenge(
                new AuthenticationProperties { RedirectUri = (source == "api" ? Url.Content("~/api/v1/Login/CookieToSession") : Url.Content("~/")) },
                OpenIdConnectAuthenticationDefaults.AuthenticationType);
        }

        /// <summary>
        /// Shows the two-factor code form, only for a request carrying a TempId cookie.
        /// </summary>
        [AllowAnonymous]
        public ActionResult SendCode(string returnUrl)
        {
            if (HasMissingTempId())
            {
                return new HttpUnauthorizedResult();
            }

            return View();
        }

        //
        // POST: /Account/SendCode
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult SendCode(string returnUrl, string code, bool? rememberBrowser)
        {
            if (HasMissingTempId())
            {
                return new HttpUnauthorizedResult();
            }

            Intelledox.Model.User userInfo = UserController.GetUser(GetTempLoginUser());
            // The stored secret is Base64 of the app-encrypted Base32 secret, the reverse of how
            // EnableTwoFactorAuthentication saves it.
            string secret = Security.AppDecrypt(Convert.FromBase64String(userInfo.TwoFactorSecret));
            // Only the code for the current 30-second step is accepted; no earlier or later step
            // is tried. A code typed just as its step ends therefore fails.
            int validCode = CalculateOneTimeCode(secret);
            // While the account is locked even a correct code is refused, and the lock is not
            // extended by that attempt.
            bool isLocked = userInfo.LockedUntilUtc.HasValue && userInfo.LockedUntilUtc > DateTime.UtcNow;

            // The code is compared as a number, so leading zeros do not matter: a displayed
            // "012345" parses to 12345 and matches a computed value of 12345.
            if (!isLocked && int.TryParse(code, out var intCode) && validCode == intCode)
            {
                var businessUnit = BusinessUnitController.GetBusinessUnit(
                    userInfo.BusinessUnitGuid);

                if (rememberBrowser.HasValue && rememberBrowser.Value)
                {
                    // The remember-browser cookie lasts 90 days and holds the app-encrypted user
                    // GUID in Base64.
                    Response.Cookies["TwoFactorRememberBrowser"].Expires = DateTime.UtcNow.AddDays(90);
                    Response.Cookies["TwoFactorRememberBrowser"].Value =
                        Convert.ToBase64String(Security.AppEncrypt(userInfo.UserGuid.ToString()));
                }

                // The temporary login is still in place, so the password and EULA gates can finish
                // sign-in themselves.
                if (RequiresPasswordChange(userInfo))
                {
                    return RedirectToAction("ChangePassword", new { returnUrl = returnUrl });
                }

                if (RequiresEula(userInfo, businessUnit))
                {
                    return RedirectToAction("Eula", new { returnUrl = returnUrl });
                }

                LoginUser(userInfo, null);
                return RedirectFromLogin(returnUrl);
            }
            else
            {
                // A wrong code counts as a failed login, so guessing codes locks the account as Login does
                UserController.InvalidLogonAttempt(userInfo.UserGuid);
                int invalidAttempts = GlobalOptionsController.GetInvalidPasswordAttempts(userInfo.BusinessUnitGuid, false);
                // Same lock rule as password sign-in, but with no delay. A lock already in force
                // is neither extended nor reset.
                if (invalidAttempts > 0 && !isLocked && userInfo.InvalidLogonAttempts >= invalidAttempts)
                {
                    UserController.SetLockedOutUtc(userInfo.UserGuid, DateTime.UtcNow.AddMinutes(5));
                }

                ViewBag.Message = Strings.Failed2FA;
                return View();
            }
        }

        /// <summary>
        /// Starts authenticator setup for a signed-in, non-guest user. It makes a new random secret
        /// on every visit, and nothing is saved until the POST confirms a code.
        /// </summary>
        [RestrictGuest]
        [DuplicateLoginCheck]
        public ActionResult EnableTwoFactorAuthentication()
        {
            var user = UserController.GetUser(UserSettings.UserGuid);

            // Generate secret
            byte[] key = new byte[20];
            // 20 random bytes give 160 bits of secret, which Base32 encodes as 32 characters.
            using (var csp = new RNGCryptoServiceProvider())
            {
                csp.GetBytes(key);
            }
            var strSecret = Base32Encoding.ToString(key);

            ViewBag.Secret = strSecret;
            // The secret is lowercased and split into groups of four for display: 32 characters
            // become eight groups, each followed by a space.
            ViewBag.DisplaySecret = Regex.Replace(strSecret.ToLower(), "(.{4})", "$1 ");
            ViewBag.QRCode = CreateSecretQRCode(
                strSecret,
                GlobalOptionsController.GetSystemName(user.BusinessUnitGuid, false),
                user.Username);

            return View();
        }

        /// <summary>
        /// Saves the secret only after the user proves it works. The secret comes back from the
        /// form, is checked against the typed code for the current step, and is stored
        /// app-encrypted in Base64.
        /// </summary>
        [RestrictGuest]
        [DuplicateLoginCheck]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EnableTwoFactorAuthentication(string secret, string code)
        {
            // validate token
            int validCode = CalculateOneTimeCode(secret);

            if (int.TryParse(code, out var intCode) && validCode == intCode)
            {
                //save the secret
                Intelledox.DataObjects.User endUser = new Intelledox.DataObjects.User();
                bool blnExceedsLicenseLimit = false;

                endUser.Load(UserSettings.UserId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.ID);

                endUser.TwoFactorSecret = Convert.ToBase64String(
                    Security.AppEncrypt(secret));

                endUser.Update(ref blnExceedsLicenseLimit);

                return RedirectToAction("Index", new { buid = 1 });
            }
            else
            {
                // On a wrong code the same secret is shown again, so an authenticator entry
                // already added from it stays valid.
                var user = UserController.GetUser(UserSettings.UserGuid);

                ViewBag.Secret = secret;
                ViewBag.DisplaySecret = Regex.Replace(secret.ToLower(), "(.{4})", "$1 ");
                ViewBag.Message = Strings.Failed2FA;
                ViewBag.QRCode = CreateSecretQRCode(
                    secret,
                    GlobalOptionsController.GetSystemName(user.BusinessUnitGuid, false),
                    user.Username);

                return View();
            }
        }

        /// <summary>
        /// Turns off two-factor by clearing the stored secret. A remember-browser cookie the
        /// request carries is expired by giving it a past expiry date.
        /// </summary>
        [RestrictGuest]
        [DuplicateLoginCheck]
        public ActionResult DisableTwoFactorAuthentication()
        {
            Intelledox.DataObjects.User endUser = new Intelledox.DataObjects.User();
            bool blnExceedsLicenseLimit = false;

            endUser.Load(UserSettings.UserId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.ID);

            endUser.TwoFactorSecret = "";
            endUser.Update(ref blnExceedsLicenseLimit);

            if (Request.Cookies["TwoFactorRememberBrowser"] != null)
            {
                Response.Cookies["TwoFactorRememberBrowser"].Expires = DateTime.UtcNow.AddDays(-1);
            }

            return RedirectToAction("Index", new { buid = 1 });
        }

        /// <summary>
        /// Shows the profile page when the business unit allows it, and 404 when it does not. The
        /// culture data is cleared first so the culture lists are built fresh.
        /// </summary>
        [RestrictGuest]
        [DuplicateLoginCheck]
        public ActionResult Index()
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture.ClearCachedData();

            if (!GlobalOptionsController.GetShowProfilePage(UserSettings.BusinessUnit, true))
            {
                return HttpNotFound();
            }
            Intelledox.Model.User userInfo = UserController.GetUser(UserSettings.UserGuid);
            Intelledox.Model.AddressBookItem addressInfo = AddressController.GetUserAddress(UserSettings.UserId);

            AccountViewModel model = CreateAccountModel(userInfo, addressInfo);

            return View(model);
        }

        /// <summary>
        /// Saves profile, preferences, custom fields and an optional password change. All checks
        /// add to ModelState and nothing is saved unless every check passes; otherwise the form is
        /// rebuilt from what was posted.
        /// </summary>
        [ValidateInputAttribute(false)]
        [HttpPost]
        [RestrictGuest]
        [DuplicateLoginCheck]
        [ValidateAntiForgeryToken]
        public async System.Threading.Tasks.Task<ActionResult> Index(bool resettingPassword, string currentPassword, string password1, string password2, string selectedTheme,
            string culture, string language, string timezone, string currentUserGroup)
        {
            int intUserId = UserSettings.UserId;
            Intelledox.DataObjects.User user = new Intelledox.DataObjects.User();
            Intelledox.Model.User userModel = UserController.GetUser(UserSettings.UserGuid);
            Intelledox.Model.AddressBookItem profileModel = AddressController.GetUserAddress(UserSettings.UserId);
            var message = PasswordValidationError.None;

            bool blnExceedsLicenseLimit = false;
            // Binds the posted form onto the stored address with AddressId excluded, so the form
            // cannot change which address record is updated.
            TryUpdateModel(profileModel, null, null, new[] { "AddressId" });

            user.Load(intUserId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.ID);

            if (resettingPassword)
            {
                // Password mismatch, wrong current password and rule failures each add their own
                // error, so the user sees them all at once.
                if (password1 != password2)
                {
                    ModelState.AddModelError("Password2", Strings.PasswordNoMatch);
                }

                string username = user.Username;

                if (await ExtensionService.ActiveFormsIdentityExtension().ValidateAndGetUserAsync(username, currentPassword) == Guid.Empty)
                {
                    ModelState.AddModelError("CurrentPassword", Strings.PasswordNoMatchCurrent);
                }

                // The new password sits on the user object and is only saved by Update when
                // ModelState is valid.
                user.Password = password1;

                if (!user.ValidatePasswordAgainstSecuritySettings(password1, user.Password, ref message))
                {
                    string errorString = string.Empty;
                    switch (message)
                    {
                        case PasswordValidationError.HistoryCompliance:
                            errorString = string.Format(Strings.PasswordValidation_History, GlobalOptionsController.GetPasswordHistoryCount(UserSettings.BusinessUnit, false));
                            break;
                        case PasswordValidationError.MinLength:
                            errorString = string.Format(Strings.PasswordValidation_MinimumLength, GlobalOptionsController.GetMinimumPasswordLength(UserSettings.BusinessUnit, false));
                            break;
                        case PasswordValidationError.StrongPassword:
                            errorString = string.Format(Strings.PasswordValidation_ComplexPassword, ApplicationSettings.GetUsernameText());
                            break;
                        case PasswordValidationError.CommonPassword:
                            errorString = Strings.PasswordValidation_DisallowCommonPwd;
                            break;
                    }
                    ModelState.AddModelError("Password2", errorString);
                }
            }

            // Custom field indexes start at 1 to match the names LoadCustomFields gives the form:
            // the second field's upload is read from "CustomFields[2].BinaryValue".
            int i = 0;
            foreach (var customField in profileModel.CustomFields)
            {
                i += 1;
                customField.AddressId = profileModel.AddressId;

                if (customField.ValidationType == (int)ValidationType.Image)
                {
                    var file = Request.Files["CustomFields[" + i + "].BinaryValue"];
                    if (file != null && file.ContentLength > 0)
                    {
                        // Only the file extension is checked. A field with no upload passes and
                        // keeps its stored value.
                        if (!Functions.HasImageExtension(file.FileName))
                        {
                            var fieldTitle = CustomFieldController.GetCustomField(customField.CustomFieldId, UserSettings.BusinessUnit).Title;
                            ModelState.AddModelError("CustomFields[" + i + "].BinaryValue", 
                                string.Format(Strings.MsgInvalidFileTypeSpecified, string.Join(", ", ConstantValues.IMAGE_EXTENSIONS), fieldTitle));
                        }
                    }
                }
            }

            if (ModelState.IsValid)
            {
                // FullName is prefix, first and last name joined by spaces, then trimmed at the
                // ends: no prefix gives "Jane Doe", but a missing first name leaves a double space
                // inside.
                profileModel.FullName = profileModel.Prefix + " " + profileModel.FirstName + " " + profileModel.LastName;
                profileModel.FullName = profileModel.FullName.Trim();

                user.SelectedTheme = selectedTheme;
                user.Culture = culture;
                user.Language = language;
                user.Timezone = timezone;

                // The group value must be a numeric group id; int.Parse throws on anything else.
                if (!string.IsNullOrEmpty(currentUserGroup))
                {
                    Session["UserGroup"] = currentUserGroup;
                    Session["UserGroupGuid"] = UserController.GroupIdToGuid(int.Parse(currentUserGroup));
                }

                // Custom values are normalised and new images stored first, so
                // AddressController.Update saves the final values and image keys.
                SaveCustomFields(profileModel);

                AddressController.Update(profileModel);
                user.AddressId = profileModel.AddressId;

                user.Update(ref blnExceedsLicenseLimit);

                if (resettingPassword)
                {
                    AuditLogger.LogEvent("Edit User Profile - " + AuditLogger.AppName + " (Change Password)", "");
                }

                // The preferences are copied into HttpOnly cookies so later requests can read them
                // without loading the user.
                Response.Cookies["MyTheme"].Value = selectedTheme;
                Response.Cookies["MyTheme"].HttpOnly = true;
                Response.Cookies["Culture"].Value = culture;
                Response.Cookies["Culture"].HttpOnly = true;
                Response.Cookies["Language"].Value = language;
                Response.Cookies["Language"].HttpOnly = true;
                Response.Cookies["Timezone"].Value = timezone;
                Response.Cookies["Timezone"].HttpOnly = true;
                
                return RedirectToAction("Index", new { buid = 1 });
            }
            else
            {
                // Something wrong has happened so we're going to have to recreate the model
                userModel.SelectedTheme = selectedTheme;
                userModel.Culture = culture;
                userModel.Language = language;
                userModel.Timezone = timezone;

                AccountViewModel model = CreateAccountModel(userModel, profileModel);
                model.IsResettingPassword = resettingPassword;

                if (resettingPassword)
                {
                    model.ShowResetButton = false;
                }

                return View(model);
            }
        }

        [AllowAnonymous]
        public ActionResult LoggedOff()
        {
            return View();
        }

        /// <summary>
        /// Builds the profile view model: the user and address, whether password change is offered,
        /// select lists for culture, language, time zone, theme and group, and the custom field
        /// rows.
        /// </summary>
        private AccountViewModel CreateAccountModel(Intelledox.Model.User user, Intelledox.Model.AddressBookItem profile)
        {
            AccountViewModel model = new AccountViewModel();
            model.User = user;
            model.Profile = profile;
            // Password change is offered only when the identity extension allows resets and the
            // business unit does not use SAML.
            model.ShowResetButton = ExtensionService.ActiveIdentityExtension().EnablePasswordReset && !Intelledox.Controller.BusinessUnitController.GetBusinessUnit(UserSettings.BusinessUnit).SamlEnabled;

            string currentCulture = Intelledox.Controller.LocalisationHelper.GetCulture(
                model.User.Culture, UserSettings.BusinessUnit);
            string currentLanguage = Intelledox.Controller.LocalisationHelper.GetLanguage(
                model.User.Language, UserSettings.BusinessUnit);
            string currentTimezone = Intelledox.Controller.LocalisationHelper.GetTimeZone(
                model.User.Timezone, UserSettings.BusinessUnit);

            // Every specific culture is listed, sorted by display name. The current one is picked
            // by exact, case-sensitive name; languages below are matched ignoring case.
            model.Cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .OrderBy(c => c.DisplayName)
                .Select(
                ci => new SelectListItem()
                {
                    Text = ci.DisplayName,
                    Value = ci.Name,
                    Selected = ci.Name == currentCulture
                }).ToList();

            model.Languages = Intelledox.Controller.LocalisationHelper.SupportedUICultures
                .OrderBy(c => c.DisplayName)
                .Select(
                ci => new SelectListItem()
                {
                    Text = ci.DisplayName,
                    Value = ci.Name,
                    Selected = string.Equals(ci.Name, currentLanguage, StringComparison.OrdinalIgnoreCase)
                }).ToList();

            // Time zones keep the system's order and are matched by id.
            model.Timezones = TimeZoneInfo.GetSystemTimeZones()
                .Select(
                tz => new SelectListItem()
                {
                    Text = tz.DisplayName,
                    Value = tz.Id,
                    Selected = currentTimezone == tz.Id
                }).ToList();

            // Grab the current theme
            model.Themes = new List<SelectListItem>();
            // The first, blank theme entry stands for no theme. The folder names under App_Themes
            // follow.
            model.Themes.Add(new SelectListItem());

            if (Directory.Exists(Server.MapPath("~/App_Themes")))
            {
                foreach (string strDir in Directory.GetDirectories(Server.MapPath("~/App_Themes"), "*", SearchOption.TopDirectoryOnly))
                {
                    model.Themes.Add(new SelectListItem()
                    {
                        Text = Path.GetFileName(strDir),
                        Value = Path.GetFileName(strDir)
                    });
                }
            }

            var currentTheme = model.Themes.FirstOrDefault(theme => theme.Value == model.User.SelectedTheme);

            if (currentTheme != null)
            {
                currentTheme.Selected = true;
            }

            //User Groups
            var endUser = new Intelledox.DataObjects.User();
            endUser.Load(user.UserId, DataMemberBase.IDTypeEnum.ID);
            model.UserGroups = new List<SelectListItem>();
            // The group list is filled only when the user belongs to more than one group. A
            // non-empty session UserGroup selects that group; otherwise the user's default group
            // is selected.
            if (endUser.UserGroups.Count > 1)
            {
                foreach (Intelledox.DataObjects.UserGroup m in endUser.UserGroups)
                {
                    model.UserGroups.Add(new SelectListItem()
                    {
                        Text = m.Name,
                        Value = m.ID.ToString(),
                        Selected = ((string)HttpContext.Session["UserGroup"]) != "" ? (string)HttpContext.Session["UserGroup"] == m.ID.ToString() : m.IsDefault
                    });
                }
            }
            LoadCustomFields(model);

            return model;
        }

        /// <summary>
        /// Adds one row per profile custom field set up for the business unit, with a 1-based
        /// Index. A row takes its stored value when one exists. Fields without one keep an
        /// AddressCustomFieldId equal to the negative field id, e.g. field 7 gets -7.
        /// </summary>
        private void LoadCustomFields(AccountViewModel model)
        {
            Guid busUnitGuid = UserSettings.BusinessUnit;
            Intelledox.Model.CustomFieldCollection customFields = Intelledox.Controller.CustomFieldController.GetCustomFields(Intelledox.Model.CustomFieldLocation.UserProfile, busUnitGuid);

            int index = 0;
            foreach (var customField in customFields)
            {
                index += 1;
                ContactCustomFieldViewModel contactField = new ContactCustomFieldViewModel()
                {
                    Id = customField.Id,
                    Title = customField.Title,
                    ValidationType = (int)customField.ValidationType,
                    Index = index,
                    AddressCustomFieldId = -customField.Id
                };

                foreach (var customFieldValue in model.Profile.CustomFields)
                {
                    if (customFieldValue.CustomFieldId == customField.Id)
                    {
                        contactField.AddressCustomFieldId = customFieldValue.AddressCustomFieldId;
                        if (customField.ValidationType == ValidationType.Date)
                        {
                            // A stored date is read as invariant culture first, then current
                            // culture, and shown as the current culture's short date. A value
                            // neither can read leaves the row without a value.
                            if (!string.IsNullOrEmpty(customFieldValue.Value))
                            {
                                DateTime tmpDate;
                                if (DateTime.TryParse(customFieldValue.Value, CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out tmpDate))
                                {
                                    contactField.Value = tmpDate.ToShortDateString();
                                }
                                else if (DateTime.TryParse(customFieldValue.Value, CultureInfo.CurrentCulture,
                                    DateTimeStyles.None, out tmpDate))
                                {
                                    contactField.Value = tmpDate.ToShortDateString();
                                }
                            }
                        }
                        else
                        {
                            contactField.Value = customFieldValue.Value;
                        }
                        break;
                    }
                }

                model.CustomFields.Add(contactField);
            }
        }

        /// <summary>
        /// Gets custom field values ready for saving. Dates become yyyy-MM-dd or empty when
        /// unreadable, and uploaded images are written to the library under a GUID key that becomes
        /// the field value.
        /// </summary>
        private void SaveCustomFields(Intelledox.Model.AddressBookItem address)
        {
            int i = 0;
            foreach (var customField in address.CustomFields)
            {
                i += 1;
                customField.AddressId = address.AddressId;
                if (customField.ValidationType == (int)ValidationType.Date)
                {
                    DateTime tmpDate = DateHelper.ToDate(customField.Value);
                    if (tmpDate == DateTime.MinValue)
                    {
                        customField.Value = string.Empty;
                    }
                    else
                    {
                        customField.Value = tmpDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                }
                else if (customField.ValidationType == (int)ValidationType.Image)
                {
                    var file = Request.Files["CustomFields[" + i + "].BinaryValue"];
                    if (file != null && file.ContentLength > 0)
                    {
                        IntelledoxLibraryProvider lib = new IntelledoxLibraryProvider();
                        System.IO.BinaryReader binRdr = new System.IO.BinaryReader(file.InputStream);

                        // An empty value or the empty GUID text means no image is stored yet, so a
                        // new GUID key is made. Otherwise the upload replaces the image under the
                        // existing key.
                        if (string.IsNullOrEmpty(customField.Value) || customField.Value == "00000000-0000-0000-0000-000000000000")
                        {
                            //Insert new row
                            Guid guidFileName = Guid.NewGuid();
                            lib.UpdateDataBinary(ApplicationSettings.Conn, guidFileName.ToString(), binRdr.ReadBytes(file.ContentLength), Functions.SafeGetExtension(file.FileName));
                            customField.Value = guidFileName.ToString();
                        }
                        else
                        {
                            //Update existing record
                            lib.UpdateDataBinary(ApplicationSettings.Conn, customField.Value, binRdr.ReadBytes(file.ContentLength), Functions.SafeGetExtension(file.FileName));
                        }
                    }
                }
            }
        }

        private void LoginUser(Intelledox.Model.User userInfo, string accessToken)
        {
            Infiniti.MvcControllers.Middleware.CustomAuthMiddleware.LoginUser(userInfo, accessToken);
        }

        private static void TempLoginUser(Guid userGuid, HttpContextBase context, string accessToken)
        {
            Infiniti.MvcControllers.Middleware.CustomAuthMiddleware.TempLoginUser(userGuid, context, accessToken);
        }

        /// <summary>
        /// Reads the pending user from the TempId cookie, a Base64 MachineKey-protected GUID string
        /// with purpose "TempLogin". Callers check HasMissingTempId first, since the cookie must
        /// exist. An empty value gives Guid.Empty, and a value protected for another purpose makes
        /// Unprotect throw.
        /// </summary>
        private Guid GetTempLoginUser()
        {
            string cookie = Request.Cookies["TempId"].Value;
            if (string.IsNullOrEmpty(cookie))
            {
                return Guid.Empty;
            }
            return new Guid(System.Text.Encoding.UTF8.GetString(System.Web.Security.MachineKey.Unprotect(Convert.FromBase64String(cookie), "TempLogin")));
        }

        private string GetTempLoginToken()
        {
            return MvcControllers.Middleware.CustomAuthMiddleware.GetTempLoginToken();
        }

        /// <summary>
        /// Keeps returnUrl only when it is local and names a launch, wizard, form, API or
        /// pending-workflow page. Anything else, including an empty or absolute external URL, is
        /// replaced by the default page. A "flag=bypassskincache" in the dropped URL is carried
        /// over.
        /// </summary>
        private RedirectResult RedirectFromLogin(string returnUrl)
        {
            //If the return URL is a launch page, use that.
            //Otherwise we want to go to the home page

            if (string.IsNullOrEmpty(returnUrl)
                || (!returnUrl.ContainsIgnoreCase("launch.aspx")
                && !returnUrl.ContainsIgnoreCase("/wizard/")
                && !returnUrl.ContainsIgnoreCase("/form/")
                && !returnUrl.ContainsIgnoreCase("/api/")
                && !returnUrl.ContainsIgnoreCase("/pendingworkflow")
                && !returnUrl.ContainsIgnoreCase("/launch"))
                || !MvcControllers.Middleware.CustomAuthMiddleware.IsLocalUrl(returnUrl))
            {
                if (!string.IsNullOrEmpty(returnUrl) && returnUrl.ContainsIgnoreCase("flag=bypassskincache"))
                {
                    returnUrl = ApplicationSettings.DefaultPageURL() + "?flag=bypassskincache";
                }
                else
                {
                    returnUrl = ApplicationSettings.DefaultPageURL();
                }
            }

            return this.Redirect(returnUrl);
        }

        /// <summary>
        /// Makes a 10-character token, stores it with a one-hour expiry, and returns an HTML link
        /// to the reset page. A base URL without a trailing slash gets one. With more than one
        /// account, the link is preceded by "System Name: " and the system name.
        /// </summary>
        private string GetResetPwdURL(int userCount, Intelledox.Model.User userInfo, string systemName, string rawURL)
        {
            string token = GenerateResetPasswordToken();

            DateTime requestDate = DateTime.UtcNow.AddHours(1);

            string url = rawURL;
            UserController.UpdateResetPwdRequest(userInfo.UserGuid, token, requestDate);

            if (string.IsNullOrEmpty(url))
            {
                url = GlobalOptionsController.GetProduceUrl(userInfo.BusinessUnitGuid, false, true);
            }

            if (!url.EndsWith("/"))
            {
                url = url + "/";
            }

            url = url + "Account/ResetPassword?token=" + token;

            url = "<a href='" + url + "' > Click here</a>";

            if (userCount > 1)
            {
                // When the system name is this built-in default, the license holder's name is
                // shown instead.
                if (systemName.EqualsIgnoreCase("Cybevex Infiniti"))
                {
                    systemName = GlobalOptionsController.GetLicenseHolder(userInfo.BusinessUnitGuid, false);
                }
                return "System Name: " + systemName + "<br>" + url;
            }

            return url;
        }

        /// <summary>
        /// Makes a 10-character token from 62 letters and digits. maxrand is 62 × 4 = 248, so byte
        /// values 248 to 255 are redrawn and each character is equally likely. For example, byte
        /// 200 gives 200 % 62 = 14, the letter 'O'.
        /// </summary>
        private string GenerateResetPasswordToken()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789abcdefghijklmnopqrstuvwxyz";

            // Calculate how many bytes we can use 'safely'.
            // Safe = rounding up won't add any bias to the selection
            int maxrand = chars.Length * (255 / chars.Length);

            // Get the requested number of bytes.
            StringBuilder sb = new StringBuilder();
            byte[] b = new byte[1];

            int i = 0;
            using (var csp = new RNGCryptoServiceProvider())
            {
                while (i < 10)
                {
                    csp.GetBytes(b);

                    int rand = b[0];
                    if (rand >= maxrand)
                        continue;

                    sb.Append(chars.Substring(rand % chars.Length, 1));

                    i++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Seconds since the Unix epoch, rounded to the nearest second, so 29.6 seconds into a step
        /// counts as the next whole second.
        /// </summary>
        private static Int64 GetUnixTimestamp()
        {
            return Convert.ToInt64(Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds));
        }

        /// <summary>
        /// TOTP code for the current 30-second step. The step number is turned into 8 big-endian
        /// bytes (reversed from little-endian) and hashed with HMAC-SHA1 under the Base32 key. The
        /// low 4 bits of the last hash byte give an offset from 0 to 15, and the four bytes there,
        /// with the top bit cleared, are reduced mod 1000000 to a code from 0 to 999999.
        /// </summary>
        private int CalculateOneTimeCode(string secret)
        {
            byte[] key = Base32Encoding.ToBytes(secret);

            // Make key using OTP method
            byte[] dataBytes = BitConverter.GetBytes(GetUnixTimestamp() / 30).Reverse().ToArray();

            HMACSHA1 hmac = new HMACSHA1(key);
            byte[] hash = hmac.ComputeHash(dataBytes);
            int offset = hash[hash.Length - 1] & 0xf;
            int value = ((hash[offset] & 0x7f) << 24
                            | (hash[offset + 1] & 0xff) << 16
                            | (hash[offset + 2] & 0xff) << 8
                            | (hash[offset + 3] & 0xff)) % 1000000;

            return value;
        }

        /// <summary>
        /// Only a missing cookie counts; a cookie with an empty value passes this check.
        /// </summary>
        private bool HasMissingTempId()
        {
            return Request.Cookies["TempId"] == null;
        }

        private static bool RequiresVerification(Intelledox.Model.User userInfo, HttpContextBase context)
        {
            return MvcControllers.Middleware.CustomAuthMiddleware.RequiresVerification(userInfo, context);
        }

        private static bool RequiresEula(Intelledox.Model.User userInfo, Intelledox.Model.BusinessUnit businessUnit)
        {
            return MvcControllers.Middleware.CustomAuthMiddleware.RequiresEula(userInfo, businessUnit);
        }

        /// <summary>
        /// A password change is needed when the password has expired under the business unit's
        /// settings or the user is flagged to change it.
        /// </summary>
        private static bool RequiresPasswordChange(Intelledox.Model.User userInfo)
        {
            return UserController.HasPasswordExpired(userInfo.UserGuid, userInfo.BusinessUnitGuid) || userInfo.ChangePassword;
        }

        /// <summary>
        /// Returns a Base64 PNG QR code of an otpauth TOTP URI labelled "site:user" with the site
        /// as issuer. UrlEncode turns spaces into '+', which is swapped for %20 in the site name
        /// only. The image is a fixed 170-pixel square with no margins, border or caption text.
        /// </summary>
        private string CreateSecretQRCode(string secret, string siteName, string userName)
        {
            var otpauthUrl = $"otpauth://totp/{Server.UrlEncode(siteName).Replace("+", "%20")}:{Server.UrlEncode(userName)}?secret={Server.UrlEncode(secret)}&issuer={Server.UrlEncode(siteName).Replace("+", "%20")}";

            new Aspose.BarCode.License().SetLicense("Aspose.Total.lic");

            BarCodeBuilder builder = new BarCodeBuilder();
            builder.EncodeType = EncodeTypes.QR;
            builder.CodeText = otpauthUrl;
            builder.GraphicsUnit = GraphicsUnit.Pixel;
            builder.Margins.Bottom = 0;
            builder.Margins.Right = 0;
            builder.Margins.Top = 0;
            builder.Margins.Left = 0;
            builder.BorderVisible = false;
            builder.BorderWidth = 0;
            builder.CodeLocation = CodeLocation.None;
            builder.AutoSize = false;

            // Required size to be compatible with Google Authenticator
            builder.ImageHeight = 170;
            builder.ImageWidth = 170;
            builder.BarHeight = 169;
            builder.xDimension = 3;

            using (MemoryStream stream = new MemoryStream())
            {
                // Output image format must be 'Png' to be compatible with Google Authenticator,
                // even images from jQuery QrCode comes in 'Png' format
                builder.Save(stream, BarCodeImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Maps an external identity onto a local user. The user is found by a configured name
        /// claim, or created, and must not be disabled or locked. Profile fields and roles are
        /// synced from claims, and the local claims replace the external name identifier. It
        /// returns false after redirecting to a pending gate, and true after logging a completed
        /// sign-in.
        /// </summary>
        public static bool ClaimsTransformAndLogin(
            ClaimsIdentity identity,
            string returnUrl,
            HttpContextBase context)
        {
            // Claims Transformation
            // - check that the external login has the minimum required user info
            //    no name or username is present throws login error
            // - auto create new user if not exists
            // - maintain mapping of fields to user attributes (USERNAME, EMAIL, NAME, FIRSTNAME, LASTNAME, PREFIX)


            Guid businessUnitGuid = BusinessUnitLogic.DetermineBusinessUnit();
            Intelledox.Model.BusinessUnit business = BusinessUnitController.GetBusinessUnit(
                businessUnitGuid);
            var profileMap = new UserProfileMapService().GetConfiguredMapping(businessUnitGuid).ToList();

            // The "sub" claim holds the username unless a USERNAME mapping names another claim
            // type. A missing claim throws, stopping the sign-in.
            string nameType = "sub";
            if (profileMap.Any(m => m.FieldFrom == "USERNAME"))
            {
                nameType = profileMap.First(m => m.FieldFrom == "USERNAME").FieldTo;
            }

            // Assume that user name is set in nameType
            Claim userNameClaim = identity.FindFirst(nameType);
            string emailAddress = identity.FindFirstValue("email");
            string roleChange = "";
            string message = "";

            if (userNameClaim == null)
            {
                throw new Exception("Required name claim is null");
            }

            Intelledox.Model.User userModel = UserController.FindUserByUsername(businessUnitGuid, userNameClaim.Value);
            Intelledox.Model.AddressBookItem addressBookItem;
            Intelledox.DataObjects.User endUser = new Intelledox.DataObjects.User();
            bool exceedsLicenseLimit = false;

            // Create New User if not exists
            if (userModel == null)
            {
                // A new user needs an address first, so an empty address record is saved to get
                // its AddressId. The user is then created with ID 0 and WinNTUser set, and read
                // back by username to get its full model.
                addressBookItem = new Intelledox.Model.AddressBookItem();
                AddressController.Update(addressBookItem);

                endUser.ID = 0;
                endUser.Username = userNameClaim.Value;
                endUser.WinNTUser = true;
                endUser.BusinessUnitGuid = businessUnitGuid;
                endUser.AddressId = addressBookItem.AddressId;
                endUser.Update(ref exceedsLicenseLimit);

                userModel = UserController.FindUserByUsername(
                    businessUnitGuid, userNameClaim.Value);
            }
            else
            {
                endUser.Load(userModel.UserId, DataMemberBase.IDTypeEnum.UserId);
                addressBookItem = AddressController.GetUserAddress(userModel.UserId);
            }

            // Covers a user that could not be read back after creation as well as disabled, locked
            // or invalid accounts; each one stops the sign-in with an exception.
            if (userModel == null || userModel.IsDisabled
                || (userModel.LockedUntilUtc.HasValue && userModel.LockedUntilUtc > DateTime.UtcNow)
                || userModel.UserId <= 0)
            {
                throw new Exception("Account disabled or locked");
            }

            // synchronising user profile 
            if (!String.IsNullOrEmpty(emailAddress))
            {
                // Email comes from the email claim, or from the name claim when that holds a valid
                // address. Standard claims are applied first, and configured mappings below can
                // overwrite them, including with an empty string when a mapped claim is absent.
                addressBookItem.EmailAddress = emailAddress;
            }
            else if (identity.HasClaim(c => c.Type == "name") && Functions.IsValidEmailAddress(identity.FindFirstValue("name")))
            {
                addressBookItem.EmailAddress = identity.FindFirstValue("name");
            }
            if (identity.HasClaim(c => c.Type == "name"))
            {
                addressBookItem.FullName = identity.FindFirstValue("name");
            }
            if (identity.HasClaim(c => c.Type == "given_name"))
            {
                addressBookItem.FirstName = identity.FindFirstValue("given_name");
            }
            if (identity.HasClaim(c => c.Type == "family_name"))
            {
                addressBookItem.LastName = identity.FindFirstValue("family_name");
            }
            if (identity.HasClaim(c => c.Type == "phone_number"))
            {
                addressBookItem.PhoneNumber = identity.FindFirstValue("phone_number");
            }
            UpdateUserProfileClaims(endUser, addressBookItem, identity, profileMap);
            endUser.Update(ref exceedsLicenseLimit);
            AddressController.Update(addressBookItem);

            // synchronising claims based roles
            if (identity.HasClaim(c => c.Type == "roles"))
            {
                // Role names from claims are matched ignoring case. The business unit's role
                // descriptions have their spaces removed first, so a claim "FormDesigner" matches
                // the role "Form Designer". The user's current roles are compared as stored.
                var roleClaims = identity.FindAll("roles");
                var userRoles = endUser.Roles();
                RoleCollection businessUnitRoles = RoleController.GetRoles(userModel.BusinessUnitGuid);
                businessUnitRoles.ToList().ForEach(r =>  r.Description = r.Description.Replace(" ", ""));

                // remove roles not in claims
                foreach (Intelledox.DataObjects.Role role in userRoles)
                {
                    bool found = false;
                    foreach (var claim in roleClaims)
                    {
                        if (string.Equals(role.Description, claim.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        var localUserRole = new Intelledox.DataObjects.UserRole();
                        localUserRole.RoleGuid = role.RoleGuid;
                        localUserRole.UserGuid = userModel.UserGuid;
                        localUserRole.Delete();

                        if (string.IsNullOrEmpty(roleChange))
                        {
                            roleChange = " | Removed Role(s): ";
                        }
                        else
                        {
                            roleChange = roleChange + ", ";
                        }

                        roleChange = roleChange + role.RoleGuid + "(" + role.Description + ")";
                    }
                }
                message = roleChange + message;
                roleChange = "";

                // add required roles to user
                foreach (Claim roleClaim in roleClaims)
                {
                    bool found = false;
                    foreach (Intelledox.DataObjects.Role role in userRoles)
                    {
                        if (string.Equals(role.Description, roleClaim.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        Intelledox.Model.Role localRole = businessUnitRoles.FirstOrDefault(r => string.Equals(r.Description, roleClaim.Value, StringComparison.OrdinalIgnoreCase));
                        if (localRole != null)
                        {
                            var localUserRole = new Intelledox.DataObjects.UserRole();
                            localUserRole.RoleGuid = localRole.RoleGuid;
                            localUserRole.UserGuid = userModel.UserGuid;
                            localUserRole.Update();

                            if (String.IsNullOrEmpty(roleChange))
                            {
                                roleChange = " | Added Role(s): ";
                            }
                            else
                            {
                                roleChange = roleChange + ", ";
                            }

                            roleChange = roleChange + localRole.RoleGuid + "(" + localRole.Description + ")";
                        }
                    }
                }
                // Added roles end up before removed roles in the audit text, e.g. " | Added
                // Role(s): … | Removed Role(s): …".
                message = roleChange + message;
            }

            // set authentication claims and merge with external identity
            ClaimsIdentity claimsIdentity = Intelledox.Auth.SessionProperties.GetClaimsIdentity(
                    userModel.UserId, userModel.CurrentAnswerFileId, false);

            if (!string.IsNullOrEmpty(message))
            {
                string strMessage = "User Guid: " + userModel.UserGuid + " | User Name: " + userModel.Username + message;
                AuditLogger.LogEvent(userModel.UserGuid, "Edit User Roles and Groups", strMessage);
            }
            // The external name identifier is dropped before the local claims are added, so the
            // identity carries the local user's identifier.
            identity.TryRemoveClaim(identity.FindFirst(ClaimTypes.NameIdentifier));
            identity.AddClaims(claimsIdentity.Claims);

            string redirectUrl = NextAuthenticationStep(
                AuthenticationStep.Login, userModel, returnUrl, business, context);

            if (!String.IsNullOrEmpty(redirectUrl))
            {
                // The redirect is written straight to the response; false tells the caller that
                // sign-in is not finished.
                context.Response.Redirect(redirectUrl);
                return false;
            }

            AuditLogger.LogEvent(userModel.UserGuid, "Login User - " + AuditLogger.AppName + " - External Authentication", "");
            return true;
        }

        /// <summary>
        /// Copies claim values onto the user and address by the configured mappings. FieldFrom
        /// names the local attribute and FieldTo the claim type, and a missing claim gives an empty
        /// string. Culture, time zone and language are set only when the value is valid, and
        /// invalid ones are skipped silently.
        /// </summary>
        private static void UpdateUserProfileClaims(Intelledox.DataObjects.User endUser,
            Intelledox.Model.AddressBookItem addressBookItem, ClaimsIdentity identity,
            List<Intelledox.Model.UserProfileMapping> profileMap)
        {
            foreach (Intelledox.Model.UserProfileMapping map in profileMap.Where(f => !f.CustomFieldId.HasValue))
            {
                string value = identity.FindFirstValue(map.FieldTo) ?? "";
                if (map.FieldFrom == "EMAIL")
                {
                    addressBookItem.EmailAddress = value;
                }
                else if (map.FieldFrom == "FIRSTNAME")
                {
                    addressBookItem.FirstName = value;
                }
                else if (map.FieldFrom == "LASTNAME")
                {
                    addressBookItem.LastName = value;
                }
                else if (map.FieldFrom == "PREFIX")
                {
                    addressBookItem.Prefix = value;
                }
                else if (map.FieldFrom == "ORGANISATION")
                {
                    addressBookItem.Organisation = value;
                }
                else if (map.FieldFrom == "JOBTITLE")
                {
                    addressBookItem.Title = value;
                }
                else if (map.FieldFrom == "FULLNAME")
                {
                    addressBookItem.FullName = value;
                }
                else if (map.FieldFrom == "PHONENUMBER")
                {
                    addressBookItem.PhoneNumber = value;
                }
                else if (map.FieldFrom == "FAXNUMBER")
                {
                    addressBookItem.FaxNumber = value;
                }
                else if (map.FieldFrom == "CULTURE")
                {
                    try
                    {
                        // CultureInfo.GetCultureInfo accepts an empty name and returns the
                        // invariant culture, so a missing culture claim sets Culture to an empty
                        // string.
                        CultureInfo.GetCultureInfo(value);
                        endUser.Culture = value;
                    }
                    catch { }
                }
                else if (map.FieldFrom == "TIMEZONE")
                {
                    try
                    {
                        endUser.Timezone = TimeZoneInfo.FindSystemTimeZoneById(value).Id;
                    }
                    catch { }
                }
                else if (map.FieldFrom == "LANGUAGE")
                {
                    try
                    {
                        // The language is kept only if it is one of the supported UI cultures; an
                        // unknown name throws inside the try and is ignored.
                        if (Intelledox.Controller.LocalisationHelper.SupportedUICultures.Contains(new CultureInfo(value)))
                        {
                            endUser.Language = value;
                        }
                    }
                    catch { }
                }
                else if (map.FieldFrom == "SADDRESS1")
                {
                    addressBookItem.StreetAddress.Address1 = value;
                }
                else if (map.FieldFrom == "SADDRESS2")
                {
                    addressBookItem.StreetAddress.Address2 = value;
                }
                else if (map.FieldFrom == "SSUBURB")
                {
                    addressBookItem.StreetAddress.Suburb = value;
                }
                else if (map.FieldFrom == "SSTATE")
                {
                    addressBookItem.StreetAddress.State = value;
                }
                else if (map.FieldFrom == "SPOSTAL")
                {
                    addressBookItem.StreetAddress.Postcode = value;
                }
                else if (map.FieldFrom == "SCOUNTRY")
                {
                    addressBookItem.StreetAddress.Country = value;
                }
                else if (map.FieldFrom == "PADDRESS1")
                {
                    addressBookItem.PostalAddress.Address1 = value;
                }
                else if (map.FieldFrom == "PADDRESS2")
                {
                    addressBookItem.PostalAddress.Address2 = value;
                }
                else if (map.FieldFrom == "PSUBURB")
                {
                    addressBookItem.PostalAddress.Suburb = value;
                }
                else if (map.FieldFrom == "PSTATE")
                {
                    addressBookItem.PostalAddress.State = value;
                }
                else if (map.FieldFrom == "PPOSTAL")
                {
                    addressBookItem.PostalAddress.Postcode = value;
                }
                else if (map.FieldFrom == "PCOUNTRY")
                {
                    addressBookItem.PostalAddress.Country = value;
                }
            }
            // Mappings with a custom field id go to profile custom fields. The field list is
            // loaded once, and mappings to fields the business unit does not have are skipped.
            var customProfileMap = profileMap.Where(f => f.CustomFieldId.HasValue);

            if (customProfileMap.Any())
            {

                CustomFieldCollection customfields = CustomFieldController.GetCustomFields(CustomFieldLocation.UserProfile, endUser.BusinessUnitGuid);
                foreach (UserProfileMapping map in customProfileMap)
                {
                    string value = identity.FindFirstValue(map.FieldTo) ?? "";
                    string dataValue = string.Empty;
                    CustomField field = customfields.FirstOrDefault(f => f.Id == map.CustomFieldId);

                    if (field != null)
                    {
                        if (value != null)
                        {
                            // Dates are read in the current culture and stored as yyyy-MM-dd; an
                            // unreadable date is stored as empty.
                            if (field.ValidationType == ValidationType.Date)
                            {
                                DateTime tmpDate;
                                if (DateTime.TryParse(value, out tmpDate))
                                {
                                    dataValue = tmpDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            {
                                dataValue = value;
                            }
                        }

                        if (addressBookItem.CustomFields.Any(f => f.CustomFieldId == map.CustomFieldId))
                        {
                            addressBookItem.CustomFields.First(f => f.CustomFieldId == map.CustomFieldId).Value
                                = dataValue;
                        }
                        else
                        {
                            // A field the address lacks is added with AddressCustomFieldId set to
                            // the negative field id, the same marker LoadCustomFields uses for a
                            // value not yet saved.
                            var newCustomField = new AddressCustomField()
                            {
                                CustomFieldId = field.Id,
                                AddressCustomFieldId = -field.Id,
                                Value = dataValue
                            };
                            addressBookItem.CustomFields.Add(newCustomField);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Names the authentication step just completed. NextAuthenticationStep checks gates only
        /// after Login.
        /// </summary>
        private enum AuthenticationStep
        {
            Login,
            Verification,
            PasswordChange,
            Eula
        }

        /// <summary>
        /// Returns the app-relative URL of the first gate still needed, or an empty string when
        /// none is. The order is verification, password change, then EULA, as in the login POST.
        /// Each gate first sets a temporary login, and returnUrl is URL-encoded, e.g. "/form/x?a=1"
        /// becomes "%2fform%2fx%3fa%3d1".
        /// </summary>
        private static string NextAuthenticationStep(AuthenticationStep currentStep, Intelledox.Model.User userInfo,
            string returnUrl, Intelledox.Model.BusinessUnit businessUnit,
            HttpContextBase context)
        {

            if (currentStep == AuthenticationStep.Login
                && RequiresVerification(userInfo, context))
            {
                TempLoginUser(userInfo.UserGuid, context, null);
                return "~/Account/SendCode?returnUrl=" + HttpUtility.UrlEncode(returnUrl);
            }

            if (currentStep == AuthenticationStep.Login
                && RequiresPasswordChange(userInfo))
            {
                TempLoginUser(userInfo.UserGuid, context, null);
                return "~/Account/ChangePassword?returnUrl=" + HttpUtility.UrlEncode(returnUrl);
            }

            if (currentStep == AuthenticationStep.Login
                && RequiresEula(userInfo, businessUnit))
            {
                TempLoginUser(userInfo.UserGuid, context, null);
                return "~/Account/Eula?returnUrl=" + HttpUtility.UrlEncode(returnUrl);
            }

            return string.Empty;
        }
    }
}
