/*
 * Calls the account controller's actions directly, in process, to check forms login, which return
 * URLs a login keeps, the order of the steps after a correct password, lockout and throttling of
 * failed logins, access-code login for temporary users, the mapping of OpenID Connect claims, and
 * log off. Each test makes its own tenant and users through TestDatabase and Db, builds a request
 * with InProcess.Request and hands it to InProcess.Controller. Passing the same context to a
 * helper lets the test read cookies and the signed-in identity from it afterwards. xUnit makes a
 * new instance for each test, so the constructor and Dispose wrap every single test.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Infiniti.MvcControllers;
using Intelledox;
using Intelledox.Controller;
using Intelledox.Model;
using Xunit;
using User = Intelledox.Model.User;

namespace Security.Tests
{
    /// <summary>
    /// The account jobs behind the licence check, called as the pipeline calls them, with the
    /// licence that the test sets.
    /// </summary>
    [Collection("Database")]
    public class AccountControllerTests : IDisposable
    {
        public AccountControllerTests()
        {
            AuditLogger.AppName = "Produce";
            AuditLogger.SetupLogger();
            // Every test starts from a valid licence that includes external users; a test that
            // needs another licence, such as LoginStepsComeInOrder with Expired, sets it itself.
            LicenseController.SetLicense(LicenseType.Valid, IntelledoxModule.ExternalUsers);
        }

        public void Dispose()
        {
            // Runs after every test, so an Expired licence or a PortalURL set by one test does not
            // reach the next one.
            LicenseController.SetLicense(LicenseType.Invalid);
            TestDatabase.Configure();
        }

        /// <summary>
        /// Without a context, a fresh Login request for the user's business unit is built on each
        /// call. A test passes its own context when it must inspect that request's cookies or
        /// signed-in identity afterwards.
        /// </summary>
        private static Task<ActionResult> Login(User user, string password, string returnUrl = null, HttpContext context = null)
        {
            context = context ?? InProcess.Request("/Account/Login?buid=" + TestDatabase.Buid(user.BusinessUnitGuid));
            return InProcess.Controller(context).Login(new LoginViewModel { UserName = user.Username, Password = password }, returnUrl);
        }

        /// <summary>
        /// Reduces a redirect to the value the tests compare: the action name of a route redirect,
        /// or the URL of a plain redirect. Any other result, such as a ViewResult, fails the cast
        /// with InvalidCastException, so an assertion on Step also proves that the action
        /// redirected.
        /// </summary>
        private static object Step(ActionResult result)
        {
            return result is RedirectToRouteResult route ? route.RouteValues["action"] : ((RedirectResult)result).Url;
        }

        /// <summary>
        /// The local wizard return URL is followed as given, and the signed-in identity carries the
        /// user's Guid as its NameIdentifier claim.
        /// </summary>
        [Fact]
        public async Task FormsLoginSignsIn()
        {
            var user = TestDatabase.CreateUser(TestDatabase.CreateTenant());
            var context = InProcess.Request("/Account/Login?buid=" + TestDatabase.Buid(user.BusinessUnitGuid));

            Assert.Equal("/wizard/x", Step(await Login(user, "Start123", "/wizard/x", context)));
            Assert.Equal(user.UserGuid.ToString(), InProcess.SignedIn(context).FindFirst(ClaimTypes.NameIdentifier).Value);
        }

        /// <summary>
        /// Expected results: a local /form/ path comes back unchanged, query included. Any other
        /// local path becomes ~/Home, and only a bypassskincache flag is carried over, as in the
        /// third case. An absolute URL to another host also gives ~/Home.
        /// </summary>
        [Theory]
        [InlineData("/form/x?a=1", "/form/x?a=1")]
        [InlineData("/other", "~/Home")]
        [InlineData("/other?flag=bypassskincache", "~/Home?flag=bypassskincache")]
        [InlineData("http://elsewhere/wizard/x", "~/Home")]
        public async Task LoginKeepsOnlyLocalFormUrls(string returnUrl, string expected)
        {
            Assert.Equal(expected, Step(await Login(TestDatabase.CreateUser(TestDatabase.CreateTenant()), "Start123", returnUrl)));
        }

        /// <summary>
        /// The user is given every pending step at once (two-factor secret, forced password change,
        /// enforced EULA), and each step is then cleared in turn. The expected order is therefore
        /// SendCode, then ChangePassword, then Eula. An expired licence takes precedence even while
        /// the EULA is still pending.
        /// </summary>
        [Fact]
        public async Task LoginStepsComeInOrder()
        {
            Guid tenant = TestDatabase.CreateTenant();
            Db.Execute("update business_unit set enforce_eula = true where business_unit_guid = @p0", tenant);
            var user = TestDatabase.CreateUser(tenant);
            TestDatabase.Change(user, "change_password", true);
            TestDatabase.Change(user, "two_factor_secret", "secret");
            var context = InProcess.Request("/Account/Login?buid=" + TestDatabase.Buid(tenant));

            Assert.Equal("SendCode", Step(await Login(user, "Start123", null, context)));
            // At the two-factor step the user is not signed in yet; the response only carries a
            // TempId cookie.
            Assert.NotNull(context.Response.Cookies["TempId"].Value);
            Assert.Null(InProcess.SignedIn(context));
            // With the secret emptied, the test expects the two-factor step to be skipped on the
            // next login.
            TestDatabase.Change(user, "two_factor_secret", "");
            Assert.Equal("ChangePassword", Step(await Login(user, "Start123")));
            TestDatabase.Change(user, "change_password", false);
            Assert.Equal("Eula", Step(await Login(user, "Start123")));

            LicenseController.SetLicense(LicenseType.Expired);
            Assert.Equal("~/RedirectExpiredLicense.htm", Step(await Login(user, "Start123")));
        }

        /// <summary>
        /// With a limit of one attempt, the first wrong password leaves LockedUntilUtc in the past.
        /// The second wrong password moves it into the future. After that, even the right password
        /// returns the login view instead of a redirect.
        /// </summary>
        [Fact]
        public async Task FailedLoginsLockTheAccount()
        {
            Guid tenant = TestDatabase.CreateTenant();
            TestDatabase.SetOption(tenant, "InvalidPasswordAttempts", "1");
            var user = TestDatabase.CreateUser(tenant);

            var watch = Stopwatch.StartNew();
            var result = (ViewResult)await Login(user, "wrong");
            // Under a limit of 1 the failure is answered in under two seconds, whereas
            // FailedLoginsAreThrottled expects at least two seconds under a limit of 3.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
            Assert.Equal("The Username or password is incorrect.", result.ViewBag.Message);
            Assert.True(UserController.GetUser(user.UserGuid).LockedUntilUtc < DateTime.UtcNow);
            await Login(user, "wrong");
            Assert.True(UserController.GetUser(user.UserGuid).LockedUntilUtc > DateTime.UtcNow);
            Assert.IsType<ViewResult>(await Login(user, "Start123"));
        }

        [Fact]
        public async Task FailedLoginsAreThrottled()
        {
            Guid tenant = TestDatabase.CreateTenant();
            TestDatabase.SetOption(tenant, "InvalidPasswordAttempts", "3");
            var watch = Stopwatch.StartNew();

            await Login(TestDatabase.CreateUser(tenant), "wrong");

            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// A temporary user with an access code and an e-mail address.
        /// </summary>
        private static User UserWithAddress(Guid tenant)
        {
            // The inserted address_book row's id, returned by RETURNING, becomes the user's
            // address_id; its e-mail is the user name at localhost.
            var user = TestDatabase.CreateUser(tenant);
            TestDatabase.Change(user, "address_id", Db.Scalar("insert into address_book (email_address) values (@p0) returning address_id", user.Username + "@localhost"));
            return user;
        }

        private static User TemporaryUser(Guid tenant)
        {
            var user = UserWithAddress(tenant);
            // The access code is set to the user name, so the tests pass user.Username as the
            // code.
            TestDatabase.Change(user, "is_temporary_user", true);
            TestDatabase.Change(user, "access_code", user.Username);
            return user;
        }

        /// <summary>
        /// Same pattern as Login: pass a context to inspect it later, or leave it null for a fresh
        /// TempLogin request.
        /// </summary>
        private static Task<ActionResult> TempLogin(string code, string email, string returnUrl = null, HttpContext context = null)
        {
            return InProcess.Controller(context ?? InProcess.Request("/Account/TempLogin"))
                .TempLogin(new TemporaryUserLoginViewModel { AccessCode = code, Email = email }, returnUrl);
        }

        /// <summary>
        /// An answer file owned by the temporary user makes access-code login redirect to that
        /// form's wizard, with buid and AnswerFileId in the query. The user is signed in with a
        /// CurrentAnswerFileID claim, and an IxBUIdentifier cookie is set to the buid.
        /// </summary>
        [Fact]
        public async Task AccessCodeLoginOpensTheAnswerFile()
        {
            Guid tenant = TestDatabase.CreateTenant();
            var user = TemporaryUser(tenant);
            var form = Guid.NewGuid();
            int answerFile = (int)Db.Scalar("insert into answer_file (answer_file_guid, user_guid, project_group_guid) values (@p0, @p1, @p2) returning answer_file_id",
                Guid.NewGuid(), user.UserGuid, form);
            var context = InProcess.Request("/Account/TempLogin");

            // The e-mail is sent in upper case, so the match against the stored lower-case address
            // must ignore case.
            var result = await TempLogin(user.Username, user.Username.ToUpper() + "@LOCALHOST", null, context);

            string buid = TestDatabase.Buid(tenant).ToString();
            Assert.Equal("http://localhost:8080/wizard/" + form + "?buid=" + buid + "&AnswerFileId=" + answerFile, Step(result));
            Assert.Equal(answerFile.ToString(), InProcess.SignedIn(context).FindFirst("CurrentAnswerFileID").Value);
            Assert.Equal(buid, context.Response.Cookies["IxBUIdentifier"].Value);

            // A return link naming another user's answer file signs in without it.
            context = InProcess.Request("/Account/TempLogin");
            int othersFile = (int)Db.Scalar("insert into answer_file (answer_file_guid, user_guid, project_group_guid) values (@p0, @p1, @p2) returning answer_file_id",
                Guid.NewGuid(), TestDatabase.CreateUser(tenant).UserGuid, form);
            // The e-mail is null here; the code alone is expected to sign the user in.
            await TempLogin(user.Username, null, "/wizard/x?AnswerFileId=" + othersFile, context);
            Assert.Null(InProcess.SignedIn(context).FindFirst("CurrentAnswerFileID"));
        }

        /// <summary>
        /// A workflow task assigned to the user gives a WorkflowId redirect. A wrong e-mail returns
        /// the view with EmailRequired "true" and the generic message. An empty e-mail puts a
        /// ModelState error under Email. A wrong code returns the view. A disabled user is refused
        /// even with the right code.
        /// </summary>
        [Fact]
        public async Task AccessCodeLoginBranches()
        {
            Guid tenant = TestDatabase.CreateTenant();
            var user = TemporaryUser(tenant);
            var task = Guid.NewGuid();
            var form = Guid.NewGuid();
            Db.Execute("insert into workflow_task (task_list_state_guid, assigned_user_guid, project_group_guid) values (@p0, @p1, @p2)", task, user.UserGuid, form);

            Assert.Equal("http://localhost:8080/wizard/" + form + "?buid=" + TestDatabase.Buid(tenant) + "&WorkflowId=" + task,
                Step(await TempLogin(user.Username, user.Username + "@localhost")));

            var wrongEmail = (ViewResult)await TempLogin(user.Username, "other@localhost");
            Assert.Equal("true", wrongEmail.ViewBag.EmailRequired);
            Assert.Equal("The Access code or password is incorrect.", wrongEmail.ViewBag.Message);
            Assert.True(((ViewResult)await TempLogin(user.Username, "")).ViewData.ModelState.ContainsKey("Email"));

            Assert.IsType<ViewResult>(await TempLogin("wrong", null, "/wizard/x?WorkflowId=" + task));
            // After the failed attempts above, the test expects the user's counter to stand at
            // exactly 1.
            Assert.Equal(1, UserController.GetUser(user.UserGuid).InvalidLogonAttempts);
            TestDatabase.Change(user, "disabled", true);
            Assert.IsType<ViewResult>(await TempLogin(user.Username, null, "/wizard/x?WorkflowId=" + task));
        }

        /// <summary>
        /// The role claim "SiteAdmins" is expected to match the role named 'Site Admins'.
        /// Afterwards the user holds only that role: the Editors membership added beforehand is
        /// removed because no claim names it. The "sub" claim is not used to find the user; the
        /// mapped email claim is.
        /// </summary>
        [Fact]
        public void OpenIdConnectSignInSyncsRolesAndMapsFields()
        {
            Guid tenant = TestDatabase.CreateTenant();
            Guid admins = Guid.NewGuid(), editors = Guid.NewGuid();
            Db.Execute("insert into role values (@p0, @p2, 'Site Admins', '{USR_MANAGE}'), (@p1, @p2, 'Editors', '{PRJ_DESIGN}')", admins, editors, tenant);
            int birthday = (int)Db.Scalar("insert into custom_field (business_unit_guid, title, validation_type) values (@p0, 'Birthday', 1) returning custom_field_id", tenant);
            // The tenant's mapping rows send the email claim to USERNAME and org to ORGANISATION;
            // the last row names the Birthday custom field instead of a profile field.
            Db.Execute("insert into user_profile_mapping values (@p0, 'USERNAME', 'email', null), (@p0, 'ORGANISATION', 'org', null), (@p0, '', 'birthdate', @p1)", tenant, birthday);
            var user = UserWithAddress(tenant);
            new Intelledox.DataObjects.UserRole { RoleGuid = editors, UserGuid = user.UserGuid }.Update();
            var identity = new ClaimsIdentity(new[]
            {
                new Claim("sub", "ignored"), new Claim("email", user.Username), new Claim("roles", "SiteAdmins"),
                new Claim("org", "Acme"), new Claim("birthdate", "2001-03-04T10:00:00"),
            }, "Cookies");
            var context = new HttpContextWrapper(InProcess.Request("/?buid=" + TestDatabase.Buid(tenant)));

            Assert.True(AccountController.ClaimsTransformAndLogin(identity, "", context));

            var endUser = new Intelledox.DataObjects.User();
            endUser.Load(user.UserId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.UserId);
            Assert.Equal(new[] { admins }, endUser.Roles().Select(r => r.RoleGuid));
            var profile = AddressController.GetUserAddress(user.UserId);
            Assert.Equal("Acme", profile.Organisation);
            // The claim's date and time, 2001-03-04T10:00:00, is expected to be stored as the date
            // alone, 2001-03-04.
            Assert.Equal("2001-03-04", profile.CustomFields.Single().Value);
            // The transform replaces the identity's NameIdentifier with the user's Guid, in the
            // identity object passed in.
            Assert.Equal(user.UserGuid.ToString(), identity.FindFirst(ClaimTypes.NameIdentifier).Value);

            // An identity without claims fails for lack of a name claim. A disabled user fails
            // with the account message, even with the same identity that succeeded above.
            Assert.Equal("Required name claim is null",
                Assert.Throws<Exception>(() => AccountController.ClaimsTransformAndLogin(new ClaimsIdentity(), "", context)).Message);
            TestDatabase.Change(user, "disabled", true);
            Assert.Equal("Account disabled or locked",
                Assert.Throws<Exception>(() => AccountController.ClaimsTransformAndLogin(identity, "", context)).Message);
        }

        [Fact]
        public void LogOffGoesToThePortal()
        {
            // With PortalURL configured, log off redirects there. A dup query is carried over, as
            // in the first call; with no query the URL is plain.
            TestDatabase.Configure("AppSettings:PortalURL", "http://localhost/portal");

            Assert.Equal("http://localhost/portal?dup=1", Step(InProcess.Controller(InProcess.Request("/Account/LogOff?dup=1")).LogOff()));
            Assert.Equal("http://localhost/portal", Step(InProcess.Controller(InProcess.Request("/Account/LogOff")).LogOff()));
        }
    }
}
