using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Intelledox.Model;

namespace Intelledox.Controller
{
    /// <summary>
    /// Finds users and keeps their sign-in state and passwords.
    /// </summary>
    public static class UserController
    {
        /// <summary>
        /// Matches users of the tenant in @p0, or of any tenant when @p0 is Guid.Empty.
        /// </summary>
        internal const string InTenant = "@p0 in (u.business_unit_guid, '00000000-0000-0000-0000-000000000000')";

        public static User GetUser(Guid userGuid)
        {
            return Users("u.user_guid = @p0", userGuid).FirstOrDefault();
        }

        /// <summary>
        /// Null when the tenant (any tenant for Guid.Empty) has no user of that name.
        /// </summary>
        public static User FindUserByUsername(Guid businessUnitGuid, string username)
        {
            return Users(InTenant + " and lower(u.username) = lower(@p1)", businessUnitGuid, username).FirstOrDefault();
        }

        public static UserCollection GetUsersByUsernameOrEmail(Guid businessUnitGuid, string usernameOrEmail)
        {
            var users = new UserCollection();
            users.AddRange(Users(InTenant + " and (lower(u.username) = lower(@p1) or lower(a.email_address) = lower(@p1))", businessUnitGuid, usernameOrEmail));
            return users;
        }

        /// <summary>
        /// The temporary user with that access code, or null.
        /// </summary>
        public static User GetUserFromAccessCode(string accessCode)
        {
            return Users("u.is_temporary_user and u.access_code = @p0", accessCode).FirstOrDefault();
        }

        /// <summary>
        /// Null unless the token matches and has not expired.
        /// </summary>
        public static User GetUserByResetPwdToken(string token)
        {
            return Users("u.reset_pwd_token = @p0 and u.reset_pwd_expiry_utc > @p1", token, DateTime.UtcNow).FirstOrDefault();
        }

        public static int GuidToId(Guid userGuid)
        {
            return Convert.ToInt32(Db.Scalar("select user_id from app_user where user_guid = @p0", userGuid));
        }

        public static Guid GroupIdToGuid(int groupId)
        {
            return (Guid)Db.Scalar("select group_guid from user_group where group_id = @p0", groupId);
        }

        public static void InvalidLogonAttempt(Guid userGuid)
        {
            Db.Execute("update app_user set invalid_logon_attempts = invalid_logon_attempts + 1 where user_guid = @p0", userGuid);
        }

        public static void ClearInvalidLogonAttempts(Guid userGuid)
        {
            Db.Execute("update app_user set invalid_logon_attempts = 0 where user_guid = @p0", userGuid);
        }

        public static void SetLockedOutUtc(Guid userGuid, DateTime lockedUntilUtc)
        {
            Db.Execute("update app_user set locked_until_utc = @p1 where user_guid = @p0", userGuid, lockedUntilUtc);
        }

        /// <summary>
        /// A new random salt, as Base64 text.
        /// </summary>
        public static string CreateSalt()
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            return Convert.ToBase64String(salt);
        }

        /// <summary>
        /// The stored form of a password: PBKDF2 over the password and salt, as Base64 text.
        /// </summary>
        public static string HashPasswordFormat4(string password, string salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 10000))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        /// <summary>
        /// Stores a new password hash; the previous one goes into the password history.
        /// </summary>
        public static void UpdatePassword(Guid userGuid, string passwordHash, string salt)
        {
            Db.Execute("insert into password_history (user_guid, password_hash, date_created_utc) "
                + "select user_guid, password_hash, @p1 from app_user where user_guid = @p0 and password_hash <> ''; "
                + "update app_user set password_hash = @p2, password_salt = @p3, password_format = 4, password_set_utc = @p1 where user_guid = @p0",
                userGuid, DateTime.UtcNow, passwordHash, salt);
        }

        public static void UpdateResetPwdRequest(Guid userGuid, string token, DateTime expiryUtc)
        {
            Db.Execute("update app_user set reset_pwd_token = @p1, reset_pwd_expiry_utc = @p2 where user_guid = @p0", userGuid, token, expiryUtc);
        }

        /// <summary>
        /// True when a tenant sets a password expiry.
        /// </summary>
        public static bool DoesPasswordExpire(DateTime? passwordSetUtc)
        {
            return Db.Scalar("select 1 from global_options where option_code = 'PasswordExpiryDays' and option_value not in ('', '0')") != null;
        }

        /// <summary>
        /// True when the tenant's password expiry (in days) has passed since the password was set.
        /// </summary>
        public static bool HasPasswordExpired(Guid userGuid, Guid businessUnitGuid)
        {
            int days = GlobalOptionsController.GetInt(businessUnitGuid, "PasswordExpiryDays");
            var setUtc = Db.Scalar("select password_set_utc from app_user where user_guid = @p0", userGuid) as DateTime?;
            return days > 0 && setUtc?.AddDays(days) < DateTime.UtcNow;
        }

        /// <summary>
        /// The users that a condition on app_user u and address_book a selects.
        /// </summary>
        internal static List<User> Users(string where, params object[] args)
        {
            return Db.Query("select u.*, a.email_address from app_user u left join address_book a on a.address_id = u.address_id where "
                + where + " order by u.user_id", Read, args);
        }

        private static User Read(IDataRecord record)
        {
            return new User
            {
                UserId = (int)record["user_id"],
                UserGuid = (Guid)record["user_guid"],
                BusinessUnitGuid = (Guid)record["business_unit_guid"],
                Username = (string)record["username"],
                Password = (string)record["password_hash"],
                PasswordSalt = (string)record["password_salt"],
                PasswordFormat = (int)record["password_format"],
                ChangePassword = (bool)record["change_password"],
                IsDisabled = (bool)record["disabled"],
                IsTemporaryUser = (bool)record["is_temporary_user"],
                LockedUntilUtc = (DateTime)record["locked_until_utc"],
                InvalidLogonAttempts = (int)record["invalid_logon_attempts"],
                TwoFactorSecret = (string)record["two_factor_secret"],
                EulaAcceptanceUtc = record["eula_acceptance_utc"] as DateTime?,
                SelectedTheme = record["selected_theme"] as string,
                Culture = record["culture"] as string,
                Language = record["language"] as string,
                Timezone = record["timezone"] as string,
                AddressDetails = new AddressDetails { Email = record["email_address"] as string }
            };
        }
    }
}
