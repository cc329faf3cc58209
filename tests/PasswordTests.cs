/*
 * Tests password hashing and the tenant's password policy through
 * User.ValidatePasswordAgainstSecuritySettings, against the shared test database. Each test makes
 * its own tenant so the options it sets apply only to its users, then loads users as data objects
 * before validating.
 */
using System;
using Intelledox.Controller;
using Intelledox.DataObjects;
using Intelledox.Model;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Tests in the Database collection do not run in parallel, as they share one database.
    /// </summary>
    [Collection("Database")]
    public class PasswordTests
    {
        [Fact]
        public void HashIsSaltedPbkdf2()
        {
            string salt = UserController.CreateSalt();

            Assert.NotEqual(salt, UserController.CreateSalt());
            Assert.Equal(UserController.HashPasswordFormat4("pw", salt), UserController.HashPasswordFormat4("pw", salt));
            Assert.NotEqual(UserController.HashPasswordFormat4("pw", salt), UserController.HashPasswordFormat4("pw", UserController.CreateSalt()));
            // The hash is Base64 text that decodes to 32 bytes, and it changes with the salt but
            // not between calls with the same salt.
            Assert.Equal(32, Convert.FromBase64String(UserController.HashPasswordFormat4("pw", salt)).Length);
        }

        [Fact]
        public void ValidationReportsTheFirstFailureInOrder()
        {
            Guid tenant = TestDatabase.CreateTenant();
            var user = Load(TestDatabase.CreateUser(tenant, "Current9x"));
            // With no options set, even a one-letter password passes.
            Assert.True(Validate(user, "a", PasswordValidationError.None));

            TestDatabase.SetOption(tenant, "MinimumPasswordLength", "8");
            TestDatabase.SetOption(tenant, "StrongPassword", "true");
            TestDatabase.SetOption(tenant, "DisallowCommonPasswords", "true");
            TestDatabase.SetOption(tenant, "PasswordHistoryCount", "3");

            // Each password below passes every earlier check, so the error names the first rule it
            // breaks, in the order length, strength, common list, history: 'Sh0rt' is 5 characters
            // against a minimum of 8.
            Assert.False(Validate(user, "Sh0rt", PasswordValidationError.MinLength));
            Assert.False(Validate(user, "alllowercase1", PasswordValidationError.StrongPassword));
            // Adding an upper-case letter and a digit to the username still fails the strength
            // rule.
            Assert.False(Validate(user, "X1" + user.Username, PasswordValidationError.StrongPassword));
            Assert.False(Validate(user, "Password1", PasswordValidationError.CommonPassword));
            Assert.False(Validate(user, "Current9x", PasswordValidationError.HistoryCompliance));
            Assert.True(Validate(user, "Brand9New", PasswordValidationError.None));
        }

        [Fact]
        public void HistoryHoldsTheLastNPasswords()
        {
            Guid tenant = TestDatabase.CreateTenant();
            TestDatabase.SetOption(tenant, "PasswordHistoryCount", "2");
            var user = Load(TestDatabase.CreateUser(tenant, "First1"));
            bool exceeds = false;
            user.Password = "Second2";
            // Update sets the exceeds flag through its ref argument; the test only requires it to
            // be true after these updates.
            user.Update(ref exceeds);
            user.Password = "Third3";
            user.Update(ref exceeds);
            user = Load(UserController.GetUser(user.UserGuid));

            // With a history of 2, the two later passwords are remembered and the first has
            // dropped out.
            Assert.True(Validate(user, "First1", PasswordValidationError.None));
            Assert.False(Validate(user, "Second2", PasswordValidationError.HistoryCompliance));
            Assert.False(Validate(user, "Third3", PasswordValidationError.HistoryCompliance));
            Assert.True(exceeds);
        }

        /// <summary>
        /// Turns the model returned by the test database into a data object by loading it by its
        /// UserId.
        /// </summary>
        private static Intelledox.DataObjects.User Load(Intelledox.Model.User model)
        {
            var user = new Intelledox.DataObjects.User();
            user.Load(model.UserId, DataMemberBase.IDTypeEnum.ID);
            return user;
        }

        private static bool Validate(Intelledox.DataObjects.User user, string password, PasswordValidationError expected)
        {
            var error = PasswordValidationError.None;
            bool valid = user.ValidatePasswordAgainstSecuritySettings(password, "", ref error);
            Assert.Equal(expected, error);
            return valid;
        }
    }
}
