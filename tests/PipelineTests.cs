/*
 * Tests the authentication middleware, filters and the ApplicationSettings and UserSettings
 * helpers by building requests in process with InProcess.Request, which sets the current
 * HttpContext, session and principal that these static helpers read. Several tests write to the
 * shared test database or change the license and configuration, so the class runs in the Database
 * collection and resets license and configuration after each test. The theme test writes files
 * under the test's base folder, which a custom worker request maps to.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using Infiniti.MvcControllers;
using Infiniti.MvcControllers.Converters;
using Infiniti.MvcControllers.Middleware;
using Intelledox;
using Intelledox.Auth;
using Intelledox.Controller;
using Intelledox.Model;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The rules of the middlewares, filters and settings that the jobs rest on.
    /// </summary>
    [Collection("Database")]
    public class PipelineTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the class after each test, so a license or setting one test changes does
        /// not carry into the next.
        /// </summary>
        public void Dispose()
        {
            LicenseController.SetLicense(LicenseType.Invalid);
            TestDatabase.Configure();
        }

        [Fact]
        public void RememberedBrowserSkipsVerification()
        {
            var user = new User { UserGuid = Guid.NewGuid(), TwoFactorSecret = "secret" };
            // The remember-browser cookie holds the Base64 of the user's id encrypted with the
            // application key; only a cookie that decrypts to this user's id skips verification.
            string remembered = Convert.ToBase64String(Infiniti.Encryption.Security.AppEncrypt(user.UserGuid.ToString()));
            Func<string, bool> requires = cookie => CustomAuthMiddleware.RequiresVerification(user, new HttpContextWrapper(InProcess.Request("/", cookie)));

            Assert.False(requires("TwoFactorRememberBrowser=" + remembered));
            Assert.True(requires("TwoFactorRememberBrowser=" + Convert.ToBase64String(Infiniti.Encryption.Security.AppEncrypt(Guid.NewGuid().ToString()))));
            Assert.True(requires("TwoFactorRememberBrowser=not base64"));
            Assert.True(requires(""));
            // With no two-factor secret, no verification is needed even without the cookie.
            user.TwoFactorSecret = "";
            Assert.False(requires(""));
        }

        [Fact]
        public void LocalUrls()
        {
            InProcess.Request("/");
            Assert.All(new[] { "/", "/a b", "~/a", "http://LOCALHOST/a" }, url => Assert.True(CustomAuthMiddleware.IsLocalUrl(url), url));
            // Protocol-relative and backslash forms, other hosts, relative paths and a bare '~'
            // are all rejected, as are null and empty.
            Assert.All(new[] { null, "", "//evil/a", "/\\evil", "http://evil/a", "a", "~" }, url => Assert.False(CustomAuthMiddleware.IsLocalUrl(url), url));
        }

        [Fact]
        public void RedirectIdentitySendsAVerifyingUserToTheCode()
        {
            var user = TestDatabase.CreateUser(TestDatabase.CreateTenant());
            TestDatabase.Change(user, "two_factor_secret", "secret");
            var context = InProcess.Request("/");
            var middleware = new CustomAuthMiddleware(null);

            // An identity with no NameIdentifier claim cannot be redirected and throws.
            Assert.Throws<InvalidOperationException>(() => middleware.RedirectIdentity(new HttpContextWrapper(context), new ClaimsIdentity()));
            // A user with a two-factor secret is sent to SendCode with the return URL encoded, and
            // a TempId cookie is set.
            middleware.RedirectIdentity(new HttpContextWrapper(context), new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, user.UserGuid.ToString()) }), "/wizard/1");
            Assert.Equal("/Account/SendCode?returnUrl=%2fwizard%2f1", context.Response.RedirectLocation);
            Assert.NotNull(context.Response.Cookies["TempId"].Value);
        }

        /// <summary>
        /// Builds a cookie-authenticated identity whose Timestamp claim uses the round-trip 'o'
        /// format.
        /// </summary>
        private static ClaimsIdentity Timestamped(Guid user, DateTime timestamp)
        {
            return new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.ToString()),
                new Claim("Timestamp", timestamp.ToString("o")),
            }, "Cookies");
        }

        [Fact]
        public void OlderLoginIsADuplicate()
        {
            // LogonTracking keeps state across requests: a first login and a later one are both
            // new, but a request carrying the earlier timestamp again counts as a duplicate and
            // the filter sends it to LogOff with dup=1.
            var user = Guid.NewGuid();
            var first = DateTime.UtcNow;
            InProcess.Request("/", "", Timestamped(user, first));
            Assert.False(LogonTracking.IsDuplicate());
            InProcess.Request("/", "", Timestamped(user, first.AddMinutes(1)));
            Assert.False(LogonTracking.IsDuplicate());

            var context = InProcess.Request("/", "", Timestamped(user, first));
            var filter = new ActionExecutingContext { HttpContext = new HttpContextWrapper(context) };
            new DuplicateLoginCheckAttribute().OnActionExecuting(filter);
            Assert.Equal("~/Account/LogOff?dup=1", ((RedirectResult)filter.Result).Url);
        }

        [Fact]
        public void ModesAndUrls()
        {
            // Configure takes key and value pairs; 'x' for WizardMode still reads as on, and
            // 'FALSE' turns UseCdn off regardless of case. The query gives Portal=0 as off and
            // PortalSave=yes as on.
            TestDatabase.Configure("AppSettings:WizardMode", "x", "AppSettings:AllowTimeout", "True", "AppSettings:UseCdn", "FALSE");
            InProcess.Request("/?Portal=0&PortalSave=yes");

            Assert.False(ApplicationSettings.PortalMode);
            Assert.True(ApplicationSettings.PortalSaveMode);
            Assert.True(ApplicationSettings.WizardMode);
            Assert.True(ApplicationSettings.AllowTimeout);
            Assert.False(ApplicationSettings.UseCdn);
            Assert.Equal("~/Home/Portal", ApplicationSettings.DefaultPageURL());
            Assert.Equal("http://localhost:8080/Account/LogOff?temp=1", ApplicationSettings.ProduceLogOffURL(true));
            // The script clears wiz.formIsDirty before alerting and navigating, and the apostrophe
            // in the message is escaped as \x27 so it cannot end the quoted string.
            Assert.Equal("<script type=\"text/javascript\">if (window.wiz != null) { wiz.formIsDirty=false; }alert('it\\x27s');window.location='/x';</script>",
                ((ContentResult)ApplicationSettings.RedirectScript("/x", "it's")).Content);
        }

        /// <summary>
        /// Maps the application's virtual paths into the test's folder.
        /// </summary>
        private class Worker : System.Web.Hosting.SimpleWorkerRequest
        {
            public Worker() : base("", "", new StringWriter())
            {
            }

            /// <summary>
            /// Joins the base folder and the path with no separator, so App_Themes lookups land in
            /// the test's output folder.
            /// </summary>
            public override string MapPath(string path)
            {
                return AppDomain.CurrentDomain.BaseDirectory + path;
            }
        }

        [Fact]
        public void ThemeSectionsInOldAndNewForm()
        {
            string theme = "T" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Themes", theme));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Themes", theme, "a.css"), "");
            // The skin mixes both forms: a value as the tag's inner content, and as a Text
            // attribute on a self-closing tag.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Themes", theme, "a.skin"),
                "<asp:Label SkinId=\"PageTitle\" runat=\"server\"> Forms</asp:Label>\n" +
                "<asp:Label SkinId=\"LoginBeforeSkin\" Text=\"Hello\" runat=\"server\" />\n" +
                "<asp:Label SkinId=\"LoginAfterSkin\" runat=\"server\"><b>Bye</b></asp:Label>\n");
            InProcess.Request("/", "MyTheme=" + theme, null, new Worker());

            // The page title's inner text, leading space included, is appended to a fixed prefix;
            // a skin with no WizardFooter entry gives an empty string.
            Assert.Equal("Cybevex Infiniti Forms", ApplicationSettings.ThemePageTitle);
            Assert.Equal("Hello", ApplicationSettings.ThemeLoginBefore);
            Assert.Equal("<b>Bye</b>", ApplicationSettings.ThemeLoginAfter);
            Assert.Equal("", ApplicationSettings.ThemeWizardFooter);
            Assert.Equal("<link href=\"/App_Themes/" + theme + "/a.css\" type=\"text/css\" rel=\"stylesheet\" />", ApplicationSettings.ThemeCss("/"));

            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Themes", theme, "a.skin"),
                "<asp:Label SkinId=\"PageTitle\" text=\"Acme\" runat=\"server\" />");
            // Themes are cached, so without clearing the cache the old title would still be read;
            // the lower-case text attribute is accepted too.
            ApplicationSettings.ClearCachedThemes();
            Assert.Equal("Acme", ApplicationSettings.ThemePageTitle);
        }

        [Fact]
        public void AccessPermissionsNeedTheirModules()
        {
            Guid tenant = TestDatabase.CreateTenant();
            var user = TestDatabase.CreateUser(tenant);
            var role = Guid.NewGuid();
            Db.Execute("insert into role values (@p0, @p1, 'All', '{PRJ_DESIGN,CNT_MANAGE,WRF_MANAGE}')", role, tenant);
            new Intelledox.DataObjects.UserRole { RoleGuid = role, UserGuid = user.UserGuid }.Update();

            // Without licensed modules only PRJ_DESIGN survives; licensing DynamicContent and
            // Workflow brings in the content and workflow permissions.
            Assert.Equal(new[] { "PRJ_DESIGN" }, UserSettings.GetAccessPermissions(user.UserGuid));
            LicenseController.SetLicense(LicenseType.Valid, IntelledoxModule.DynamicContent, IntelledoxModule.Workflow);
            Assert.Equal(new[] { "PRJ_DESIGN", "CNT_MANAGE", "WRF_MANAGE" }, UserSettings.GetAccessPermissions(user.UserGuid));

            // The claims identity carries the user, tenant and answer file id 5, which
            // UserSettings reads back from the current principal.
            InProcess.Request("/", "", SessionProperties.GetClaimsIdentity(user.UserId, 5, true));
            Assert.True(UserSettings.IsLoggedIn);
            Assert.Equal(tenant, UserSettings.BusinessUnit);
            Assert.Equal(user.UserId, UserSettings.UserId);
            Assert.Equal(5, UserSettings.CurrentAnswerFileId);
            Assert.True(UserSettings.HasAccess(Permissions.CNT_MANAGE));
            Assert.True(UserSettings.HasAccess(user.UserGuid, Permissions.WRF_MANAGE));
            Assert.False(UserSettings.HasAccess(Permissions.USR_MANAGE));
            // An identity with only a BusinessUnit claim is not logged in.
            InProcess.Request("/", "", new ClaimsIdentity(new[] { new Claim("BusinessUnit", tenant.ToString()) }));
            Assert.False(UserSettings.IsLoggedIn);
        }

        [Fact]
        public void DatesInTheUsersTimeZone()
        {
            // The Timezone cookie selects Australia/Brisbane, UTC+10 with no daylight saving, so
            // midnight UTC formats as 10:00 and local 10:00 converts back to midnight.
            InProcess.Request("/", "Timezone=Australia/Brisbane");

            Assert.Equal("2026-01-01 10:00", UserSettings.FormatLocalDate(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), "yyyy-MM-dd HH:mm"));
            Assert.Equal("", UserSettings.FormatLocalDate(null));
            Assert.Equal(new DateTime(2026, 1, 1), UserSettings.ToUniversalTime(new DateTime(2026, 1, 1, 10, 0, 0)));
            Assert.Equal(new DateTime(2001, 3, 4), Infiniti.MvcControllers.DateHelper.ToDate("2001-03-04"));
            // Text that does not parse as a date gives DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, Infiniti.MvcControllers.DateHelper.ToDate("not a date"));
        }

        [Fact]
        public void ConvertedDatesAreUtc()
        {
            var converter = new UtcDateTimeConverter();

            // Text with no offset is taken as UTC as it stands and comes back with Kind set to
            // Utc, while 10:00+02:00 is converted to 08:00 UTC.
            var unspecified = (DateTime)converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, "2026-01-01 10:00");
            var offset = (DateTime)converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, "2026-01-01T10:00:00+02:00");

            Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc), unspecified);
            Assert.Equal(DateTimeKind.Utc, unspecified.Kind);
            Assert.Equal(new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc), offset);
        }
    }
}
