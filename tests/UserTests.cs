/*
 * Checks how UserController keeps failed logons, lockout time, reset tokens and access codes in
 * the database, and which users the active forms identity extension lets sign in. Each test makes
 * its own tenant and user, changes columns through TestDatabase.Change and reads the user back, so
 * every assertion sees the stored row rather than the object in hand.
 */
using System;
using System.Threading.Tasks;
using Intelledox.Controller;
using Intelledox.ExtensionService;
using Xunit;

namespace Security.Tests
{
    [Collection("Database")]
    public class UserTests
    {
        [Fact]
        public void LockoutCounting()
        {
            var user = TestDatabase.CreateUser(TestDatabase.CreateTenant());
            // A new user's lockout time is already in the past, so the user starts unlocked.
            Assert.True(user.LockedUntilUtc < DateTime.UtcNow);

            UserController.InvalidLogonAttempt(user.UserGuid);
            UserController.InvalidLogonAttempt(user.UserGuid);
            // Each InvalidLogonAttempt adds one to the stored count: two calls give 2.
            Assert.Equal(2, UserController.GetUser(user.UserGuid).InvalidLogonAttempts);

            var until = new DateTime(2100, 1, 2, 3, 4, 5);
            UserController.SetLockedOutUtc(user.UserGuid, until);
            // Equal compares the full DateTime, so the stored value must come back unchanged.
            Assert.Equal(until, UserController.GetUser(user.UserGuid).LockedUntilUtc);

            UserController.ClearInvalidLogonAttempts(user.UserGuid);
            Assert.Equal(0, UserController.GetUser(user.UserGuid).InvalidLogonAttempts);
        }

        [Fact]
        public void ResetTokenMatchesUntilItExpires()
        {
            var user = TestDatabase.CreateUser(TestDatabase.CreateTenant());
            string token = Guid.NewGuid().ToString("N");

            UserController.UpdateResetPwdRequest(user.UserGuid, token, DateTime.UtcNow.AddHours(1));
            Assert.Equal(user.UserGuid, UserController.GetUserByResetPwdToken(token).UserGuid);
            // Only the exact token matches; one extra character gives null.
            Assert.Null(UserController.GetUserByResetPwdToken(token + "x"));

            // The same token rewritten with an expiry a minute ago is no longer found, so expiry
            // is checked at lookup.
            UserController.UpdateResetPwdRequest(user.UserGuid, token, DateTime.UtcNow.AddMinutes(-1));
            Assert.Null(UserController.GetUserByResetPwdToken(token));
        }

        [Fact]
        public void AccessCodeFindsOnlyTemporaryUsers()
        {
            var user = TestDatabase.CreateUser(TestDatabase.CreateTenant());
            string code = Guid.NewGuid().ToString("N");
            TestDatabase.Change(user, "access_code", code);
            // The access code alone finds nothing; the user is returned only once
            // is_temporary_user is set.
            Assert.Null(UserController.GetUserFromAccessCode(code));

            TestDatabase.Change(user, "is_temporary_user", true);
            Assert.Equal(user.UserGuid, UserController.GetUserFromAccessCode(code).UserGuid);
        }

        [Fact]
        public async Task FormsExtensionValidatesUsableUsers()
        {
            Guid tenant = TestDatabase.CreateTenant();
            var user = TestDatabase.CreateUser(tenant, "Right1");
            InProcess.Request("/?buid=" + TestDatabase.Buid(tenant));
            var forms = ExtensionService.ActiveFormsIdentityExtension();

            // Spaces around the name and upper case still match, so the extension trims the name
            // and ignores case.
            Assert.Equal(user.UserGuid, await forms.ValidateAndGetUserAsync(" " + user.Username.ToUpperInvariant() + " ", "Right1"));
            Assert.Equal(Guid.Empty, await forms.ValidateAndGetUserAsync(user.Username, "Wrong1"));
            // Each case changes one column and undoes the previous one, so every Guid.Empty has a
            // single cause: a lockout five minutes ahead, then disabled, then temporary.
            TestDatabase.Change(user, "locked_until_utc", DateTime.UtcNow.AddMinutes(5));
            Assert.Equal(Guid.Empty, await forms.ValidateAndGetUserAsync(user.Username, "Right1"));
            TestDatabase.Change(user, "locked_until_utc", DateTime.UtcNow.AddMinutes(-1));
            TestDatabase.Change(user, "disabled", true);
            Assert.Equal(Guid.Empty, await forms.ValidateAndGetUserAsync(user.Username, "Right1"));
            TestDatabase.Change(user, "disabled", false);
            TestDatabase.Change(user, "is_temporary_user", true);
            Assert.Equal(Guid.Empty, await forms.ValidateAndGetUserAsync(user.Username, "Right1"));

            // The user is otherwise usable again, yet is refused because the request now names a
            // different tenant.
            InProcess.Request("/?buid=" + TestDatabase.Buid(TestDatabase.CreateTenant()));
            TestDatabase.Change(user, "is_temporary_user", false);
            Assert.Equal(Guid.Empty, await forms.ValidateAndGetUserAsync(user.Username, "Right1"));
        }
    }
}
