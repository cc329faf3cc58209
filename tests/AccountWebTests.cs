/*
 * Drives the account pages over HTTP through the running web application with Browser, checking
 * redirect locations, page text, status codes, and what the database and mail hold afterwards.
 * Most tests make their own tenant and users through TestDatabase, and SignedIn gives a browser
 * that has already passed OpenID Connect sign-in. No licence is set here: forms and access-code
 * logins are expected to stop at a licence check, while OpenID Connect sign-in goes through.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Intelledox;
using Intelledox.Controller;
using Xunit;
using User = Intelledox.Model.User;

namespace Security.Tests
{
    /// <summary>
    /// The account jobs as a browser reaches them through the running web application.
    /// </summary>
    [Collection("Web")]
    public class AccountWebTests
    {
        /// <summary>
        /// A browser of a new tenant, signed in through OpenID Connect as that user, which it creates.
        /// </summary>
        private static Browser SignedIn(out User user, Action<Guid> setUp = null)
        {
            // setUp runs before the browser exists, so tenant rows such as custom fields are in
            // place before the first sign-in.
            Guid tenant = TestDatabase.CreateTenant();
            setUp?.Invoke(tenant);
            var browser = new Browser(tenant);
            // A fresh name per call keeps users from colliding across tests; the sub claim carries
            // it, and the user is then found under that same name.
            string name = "oidc" + Guid.NewGuid().ToString("N");
            Assert.Equal("/", browser.SignInWithOpenIdConnect("sub", name, "email", name + "@localhost", "name", "Olive Ives").Location);
            user = UserController.FindUserByUsername(tenant, name);
            return browser;
        }

        [Fact]
        public void LoginPageMessages()
        {
            // The dup and src query values each select the message the login page shows.
            var browser = new Browser();
            Assert.Contains("signed in somewhere else", browser.Get("/Account/Login?dup=1").Text);
            Assert.Contains("If an account uses your email address", browser.Get("/Account/Login?src=fpsuccess").Text);
            Assert.Contains("Your password has been reset.", browser.Get("/Account/Login?src=rpsuccess").Text);
        }

        [Fact]
        public void FormsLoginStopsAtTheLicenceAndCountsFailures()
        {
            // The correct password reaches the invalid-licence page, so the licence is checked
            // only after the password. A wrong password gives the usual message, raises
            // InvalidLogonAttempts to 1 and writes an audit row that carries the user name.
            Guid tenant = TestDatabase.CreateTenant();
            var user = TestDatabase.CreateUser(tenant, "Start123");
            var browser = new Browser(tenant);

            var page = browser.Post("/Account/Login", "/Account/Login", "UserName", user.Username, "Password", "Start123");
            Assert.Equal("/RedirectInvalidLicense.htm", page.Location);
            Assert.Contains("Invalid licence", browser.Get(page.Location).Text);

            Assert.Contains("The Username or password is incorrect.",
                browser.Post("/Account/Login", "/Account/Login", "UserName", user.Username, "Password", "wrong").Text);
            Assert.Equal(1, UserController.GetUser(user.UserGuid).InvalidLogonAttempts);
            Assert.Equal(user.Username, Db.Scalar("select user_name from audit_log where user_guid = @p0 and message = @p1",
                user.UserGuid, "Login User Failed - Produce - Forms Authentication"));
        }

        [Fact]
        public void AccessCodeLoginStopsAtTheLicence()
        {
            // A known access code gets the licence message, while an unknown one gets the generic
            // message, so the code is checked before the licence.
            var user = TestDatabase.CreateUser(TestDatabase.CreateTenant());
            TestDatabase.Change(user, "is_temporary_user", true);
            TestDatabase.Change(user, "access_code", user.Username);
            var browser = new Browser();

            Assert.Contains("The licence does not allow temporary users to sign in.",
                browser.Post("/Account/TempLogin?returnUrl=%2fwizard%2f1", "/Account/TempLogin", "AccessCode", user.Username).Text);
            Assert.Contains("The Access code or password is incorrect.",
                browser.Post("/Account/TempLogin?returnUrl=%2fwizard%2f1", "/Account/TempLogin", "AccessCode", "unknown").Text);
        }

        [Fact]
        public void OpenIdConnectSignInCreatesTheUser()
        {
            // Sign-in is expected to create the user with the e-mail claim as its address and the
            // name claim as its full name.
            var browser = SignedIn(out User user);

            Assert.Equal(user.Username + "@localhost", AddressController.GetUserAddress(user.UserId).EmailAddress);
            Assert.Contains("Welcome, " + user.Username, browser.Get("/").Text);
            Assert.Contains("Your profile", browser.Get("/Account/Index").Text);
            Assert.Equal("Olive Ives", AddressController.GetUserAddress(user.UserId).FullName);
        }

        [Fact]
        public void ProfileIsReadAndSaved()
        {
            // The tenant gets two custom fields of types 0 and 3; the test expects the page to
            // render the first as a text input and the second as a file input.
            var browser = SignedIn(out User user, tenant => Db.Execute("insert into custom_field (business_unit_guid, title, validation_type) "
                + "values (@p0, 'Nickname', 0), (@p0, 'Photo', 3)", tenant));
            string form = browser.Get("/Account/Index").Text;
            Assert.Contains(user.Username + "@localhost", form);

            // The custom fields as the page names them, the image field last, with a text and a file.
            string text = Regex.Match(form, "name=\"(CustomFields[^\"]+)\" type=\"text\"").Groups[1].Value;
            // Collects every CustomFields input as name and value pairs, hidden ones included, so
            // that indexes and ids go back as the page gave them; only the text field's value is
            // replaced with "Ollie".
            var fields = Regex.Matches(form, "name=\"(CustomFields[^\"]+)\"(?: type=\"\\w+\")? value=\"([^\"]*)\"").Cast<Match>()
                .SelectMany(m => new[] { m.Groups[1].Value, m.Groups[1].Value == text ? "Ollie" : m.Groups[2].Value });
            int other = (int)Db.Scalar("insert into address_book (first_name) values ('Other') returning address_id");
            // The four bytes are uploaded under the file input's name. AddressId names another
            // address_book row, yet the test expects the user's own entry to be saved and the
            // other row's first name to stay "Other".
            var page = browser.Upload("/Account/Index", "/Account/Index", Regex.Match(form, "type=\"file\" name=\"([^\"]+)\"").Groups[1].Value,
                "me.png", new byte[] { 137, 80, 78, 71 }, fields.Concat(new[] { "resettingPassword", "false", "FirstName", "Olga", "AddressId", other.ToString(),
                "selectedTheme", "Default", "culture", "en-AU", "language", "en", "timezone", "Australia/Sydney" }).ToArray());

            Assert.Equal("/Account?buid=1", page.Location);
            user = UserController.GetUser(user.UserGuid);
            Assert.Equal("en-AU|en|Australia/Sydney|Default", user.Culture + "|" + user.Language + "|" + user.Timezone + "|" + user.SelectedTheme);
            var profile = AddressController.GetUserAddress(user.UserId);
            Assert.Equal("Olga", profile.FirstName);
            Assert.Equal("Other", Db.Scalar("select first_name from address_book where address_id = @p0", other));
            Assert.Equal("Ollie", profile.CustomFields[0].Value);
            // The image field's value is the id of the binary_data row that holds the uploaded
            // bytes.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, (byte[])Db.Scalar("select data from binary_data where id = @p0", profile.CustomFields[1].Value));
            // Saving also sets the MyTheme cookie to the chosen theme.
            Assert.Equal("Default", browser.Cookies.GetCookies(new Uri(WebFixture.Address))["MyTheme"].Value);

            // A value of another entry that the post names stays as it is.
            int theirs = (int)Db.Scalar("insert into address_custom_field (address_id, custom_field_id, value) values (@p0, @p1, 'Theirs') returning address_custom_field_id",
                other, profile.CustomFields[0].CustomFieldId);
            // Takes the first run of digits in the text field's name; for a name such as
            // CustomFields[0].Value this gives "0".
            string index = Regex.Match(text, "\\d+").Value;
            browser.Post("/Account/Index", "/Account/Index", "resettingPassword", "false", "CustomFields.Index", index,
                "CustomFields[" + index + "].AddressCustomFieldId", theirs.ToString(), text, "Mine");
            Assert.Equal("Theirs", Db.Scalar("select value from address_custom_field where address_custom_field_id = @p0", theirs));
        }

        /// <summary>
        /// A GET of the enable page is expected to fail with 500. Posting a secret with a matching
        /// code redirects to the account page and stores the secret as AppEncrypt output in base64.
        /// A GET of the disable page turns two-factor off again.
        /// </summary>
        [Fact]
        public void TwoFactorIsTurnedOnAndOff()
        {
            var browser = SignedIn(out User user);
            const string secret = "JBFHX9CSUMMI2IFV";

            Assert.Equal(HttpStatusCode.InternalServerError, browser.Get("/Account/EnableTwoFactorAuthentication").Status);
            Assert.Equal("/Account?buid=1", browser.Post("/Account/EnableTwoFactorAuthentication", "/Account/Index",
                "secret", secret, "code", WebFixture.Totp(secret)).Location);
            Assert.Equal(secret, Infiniti.Encryption.Security.AppDecrypt(Convert.FromBase64String(UserController.GetUser(user.UserGuid).TwoFactorSecret)));

            browser.Get("/Account/DisableTwoFactorAuthentication");
            Assert.False(UserController.GetUser(user.UserGuid).IsTwoFactor);
        }

        [Fact]
        public void TwoFactorCodeLetsTheUserIn()
        {
            // The secret is stored in the same base64 AppEncrypt form that
            // TwoFactorIsTurnedOnAndOff reads back.
            Guid tenant = TestDatabase.CreateTenant();
            var user = TestDatabase.CreateUser(tenant);
            const string secret = "JBFHX9CSUMMI2IFV";
            TestDatabase.Change(user, "two_factor_secret", Convert.ToBase64String(Infiniti.Encryption.Security.AppEncrypt(secret)));
            var browser = new Browser(tenant);

            // Sign-in stops at SendCode. After a good code with rememberBrowser, signing in again
            // on the same browser goes straight to "/".
            Assert.Equal("/Account/SendCode?returnUrl=", browser.SignInWithOpenIdConnect("sub", user.Username).Location);
            Assert.Contains("The verification code is not valid.", browser.Post("/Account/SendCode", "/Account/SendCode", "code", "1").Text);
            Assert.Equal("/Home", browser.Post("/Account/SendCode", "/Account/SendCode",
                "code", WebFixture.Totp(secret), "rememberBrowser", "true").Location);
            Assert.Equal(HttpStatusCode.OK, browser.Get("/Account/Index").Status);
            Assert.Equal("/", browser.SignInWithOpenIdConnect("sub", user.Username).Location);

            // Wrong codes lock the account as failed logins do: then the right code is refused too.
            TestDatabase.SetOption(tenant, "InvalidPasswordAttempts", "1");
            // A new browser has no remembered-browser cookie, so it is asked for a code again;
            // with a limit of 1, the two wrong codes lock the account.
            browser = new Browser(tenant);
            browser.SignInWithOpenIdConnect("sub", user.Username);
            browser.Post("/Account/SendCode", "/Account/SendCode", "code", "1");
            browser.Post("/Account/SendCode", "/Account/SendCode", "code", "1");
            Assert.Contains("The verification code is not valid.", browser.Post("/Account/SendCode", "/Account/SendCode", "code", WebFixture.Totp(secret)).Text);
        }

        /// <summary>
        /// Sign-in stops at the Eula page, which shows the tenant's text. Posting accepts it,
        /// records EulaAcceptanceUtc and leads to /Home. A browser that never signed in is sent to
        /// login instead.
        /// </summary>
        [Fact]
        public void EulaIsAcceptedBeforeSignIn()
        {
            Guid tenant = TestDatabase.CreateTenant();
            Db.Execute("update business_unit set enforce_eula = true, eula = 'Be kind' where business_unit_guid = @p0", tenant);
            var user = TestDatabase.CreateUser(tenant);
            var browser = new Browser(tenant);

            Assert.Equal("/Account/Eula?returnUrl=", browser.SignInWithOpenIdConnect("sub", user.Username).Location);
            Assert.Contains("Be kind", browser.Get("/Account/Eula").Text);
            Assert.Equal("/Home", browser.Post("/Account/Eula", null).Location);
            Assert.NotNull(UserController.GetUser(user.UserGuid).EulaAcceptanceUtc);
            Assert.Equal("/Account/Login?returnUrl=%2fAccount%2fEula", new Browser().Get("/Account/Eula").Location);
        }

        /// <summary>
        /// A mismatch is refused and leaves the change flag set. "Short1" has six characters and
        /// fails the minimum of 8. A valid pair clears the flag and stores HashPasswordFormat4 of
        /// the new password with the user's stored salt.
        /// </summary>
        [Fact]
        public void ForcedPasswordChange()
        {
            Guid tenant = TestDatabase.CreateTenant();
            TestDatabase.SetOption(tenant, "MinimumPasswordLength", "8");
            var user = TestDatabase.CreateUser(tenant);
            TestDatabase.Change(user, "change_password", true);
            var browser = new Browser(tenant);

            Assert.Equal("/Account/ChangePassword?returnUrl=", browser.SignInWithOpenIdConnect("sub", user.Username).Location);
            Assert.Contains("The passwords do not match.", browser.Post("/Account/ChangePassword", null,
                "changePassword1", "LongEnough1", "changePassword2", "LongEnough2").Text);
            Assert.True(UserController.GetUser(user.UserGuid).ChangePassword);
            Assert.Contains("at least 8 characters", browser.Post("/Account/ChangePassword", null,
                "changePassword1", "Short1", "changePassword2", "Short1").Text);
            Assert.Equal("/Home", browser.Post("/Account/ChangePassword", null,
                "changePassword1", "LongEnough1", "changePassword2", "LongEnough1").Location);
            var changed = UserController.GetUser(user.UserGuid);
            Assert.False(changed.ChangePassword);
            Assert.Equal(UserController.HashPasswordFormat4("LongEnough1", changed.PasswordSalt), changed.Password);
        }

        /// <summary>
        /// Protected pages redirect to login with their own path as an encoded returnUrl;
        /// weblogin.aspx is expected not to exist.
        /// </summary>
        [Fact]
        public void UnauthenticatedRequestsGoToLogin()
        {
            var browser = new Browser();
            Assert.Equal("/Account/Login?returnUrl=%2fAccount%2fChallenge", browser.Get("/Account/Challenge").Location);
            Assert.Equal("/Account/Login?returnUrl=%2fAccount%2fIndex", browser.Get("/Account/Index").Location);
            Assert.Equal("/Account/Login?returnUrl=%2fReport.aspx", browser.Get("/Report.aspx").Location);
            Assert.Equal(HttpStatusCode.NotFound, browser.Get("/weblogin.aspx").Status);
        }

        [Fact]
        public void LogOffEndsTheSession()
        {
            var browser = SignedIn(out User user);
            string session = browser.Cookies.GetCookies(new Uri(WebFixture.Address))[".AspNet.Cookies"].Value;

            Assert.Equal("/", browser.Get("/Account/LogOff").Location);
            Assert.Null(new UserSessionController().RetrieveAsync(session).Result);
            Assert.Equal("/Account/Login?returnUrl=%2fAccount%2fIndex", browser.Get("/Account/Index").Location);
            // Each LogOff query leads to a different place: dup=1 goes to /?dup=1, which in turn
            // leads to the login page's message. temp=1 goes to the access-code login page. A
            // return URL with Logout=1 comes back with l=0.
            Assert.Equal("/?dup=1", browser.Get("/Account/LogOff?dup=1").Location);
            Assert.Contains("signed in somewhere else", browser.Get(browser.Get("/?dup=1").Location).Text);
            Assert.Equal("/Account/TempLogin?l=1", browser.Get("/Account/LogOff?temp=1").Location);
            Assert.Equal("/wizard/1?l=0", browser.Get("/Account/LogOff?returnurl=%2fwizard%2f1%3fLogout%3d1").Location);
        }

        /// <summary>
        /// An address without an account still gets the success page and a mail saying so, while a
        /// value that is not an e-mail address is refused. Once a user has the address, the mail
        /// carries a reset token.
        /// </summary>
        [Fact]
        public void ForgotPasswordMailsAndResetPassword()
        {
            Guid tenant = TestDatabase.CreateTenant();
            TestDatabase.SetOption(tenant, "MinimumPasswordLength", "8");
            string email = "fp" + Guid.NewGuid().ToString("N") + "@localhost";
            var browser = new Browser();
            Assert.Equal("/Account/Login?src=fpsuccess", browser.Post("/Account/ForgotPassword", "/Account/ForgotPassword", "usernameEmail", email).Location);
            Assert.Contains(email, browser.Get("/Account/Login?src=fpsuccess").Text);
            Assert.Contains("no account uses it", WebFixture.MailTo(email));
            Assert.Contains("Please enter a valid email address.", browser.Post("/Account/ForgotPassword", "/Account/ForgotPassword", "usernameEmail", "nobody").Text);

            var user = TestDatabase.CreateUser(tenant);
            TestDatabase.Change(user, "username", email);
            browser.Post("/Account/ForgotPassword", "/Account/ForgotPassword", "usernameEmail", email);
            // Takes the word characters after token= in the mail as the reset token.
            string reset = "/Account/ResetPassword?token=" + Regex.Match(WebFixture.MailTo(email), "token=(\\w+)").Groups[1].Value;

            Assert.Contains(email, browser.Get(reset).Text);
            Assert.Contains("Please enter a new password.", browser.Post(reset, reset, "password1", "").Text);
            Assert.Contains("The passwords do not match.", browser.Post(reset, reset, "password1", "LongEnough1", "password2", "Other").Text);
            Assert.Contains("at least 8 characters", browser.Post(reset, reset, "password1", "Short1", "password2", "Short1").Text);
            Assert.Equal("/Account/Login?src=rpsuccess", browser.Post(reset, reset, "password1", "LongEnough1", "password2", "LongEnough1").Location);
            // The token works once: after a successful reset, the same link reports it as not
            // valid or expired.
            Assert.Contains("not valid or has expired", browser.Get(reset).Text);

            // With two tenants' users on the same address, the test expects the mail to list two
            // systems.
            TestDatabase.Change(TestDatabase.CreateUser(TestDatabase.CreateTenant()), "username", email);
            browser.Post("/Account/ForgotPassword", "/Account/ForgotPassword", "usernameEmail", email);
            Assert.Equal(2, Regex.Matches(WebFixture.MailTo(email), "System Name: ").Count);
        }

        [Fact]
        public void LoggedOffPage()
        {
            Assert.Contains("You have signed out.", new Browser().Get("/Account/LoggedOff").Text);
        }

        [Fact]
        public void ForwardedProtoMakesTheRedirectUriHttps()
        {
            Assert.Contains("redirect_uri=https%3a%2f%2flocalhost%3a8081%2f", new Browser().Get("/Account/OidcLogin", "X-Forwarded-Proto", "https").Location);
            Assert.Contains("redirect_uri=http%3a%2f%2flocalhost%3a8081%2f", new Browser().Get("/Account/OidcLogin", "X-Forwarded-Proto", "http").Location);
        }

        [Fact]
        public void GuestIsSentHome()
        {
            // The user is made a guest only after the first sign-in, then signs in again so the
            // new flag takes effect. The profile page then sends the user to /Home, which itself
            // still answers.
            var browser = SignedIn(out User user, tenant => { });
            TestDatabase.Change(user, "is_guest", true);
            browser.SignInWithOpenIdConnect("sub", user.Username);

            Assert.Equal("/Home", browser.Get("/Account/Index").Location);
            Assert.Equal(HttpStatusCode.OK, browser.Get("/Home").Status);
        }

        [Fact]
        public void MissingAntiForgeryTokenRedirects()
        {
            Assert.Equal(WebFixture.Address + "/Account/Login", new Browser().Post("/Account/Login", null, "UserName", "x").Location);
            Assert.Equal("/wizard/1", SignedIn(out User user).Post("/Account/TempLogin?ReturnUrl=%2fwizard%2f1", null, "AccessCode", "x").Location);
        }
    }
}
