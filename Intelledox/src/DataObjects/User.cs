/*
 * Maps one app_user row to an editable object. Load fills the properties and the salt from the row
 * and clears any pending state. Update inserts or updates the row and then, only if Password was
 * assigned since, hashes that password with the user's salt and saves it separately.
 * ValidatePasswordAgainstSecuritySettings checks a candidate against the tenant's options, reading
 * a common-password list from an embedded resource and the stored hashes for the history rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intelledox.Controller;
using Intelledox.Model;

namespace Intelledox.DataObjects
{
    /// <summary>
    /// Base of the editable records.
    /// </summary>
    public abstract class DataMemberBase
    {
        /// <summary>
        /// How Load reads its id; all three name the user's integer id.
        /// </summary>
        public enum IDTypeEnum
        {
            ID,
            UserId,
            Unique
        }
    }

    /// <summary>
    /// A user to load, change and save; a password assigned here is stored hashed on Update.
    /// </summary>
    public class User : DataMemberBase
    {
        private const string Columns = "username, business_unit_guid, win_nt_user, address_id, change_password, password_set_utc, "
            + "eula_acceptance_utc, two_factor_secret, selected_theme, culture, language, timezone, user_guid";

        /// <summary>
        /// Read on first use and shared by all instances. Lines are split on line breaks with
        /// blanks dropped and compared ignoring case, so "Password" matches "password".
        /// </summary>
        private static readonly Lazy<HashSet<string>> m_CommonPasswords = new Lazy<HashSet<string>>(() =>
        {
            using (var reader = new StreamReader(typeof(User).Assembly.GetManifestResourceStream("CommonPasswords.txt")))
            {
                return new HashSet<string>(reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            }
        });

        private string m_Password;
        /// <summary>
        /// Set by the Password setter, even when the value is null. Load and Update clear it, and
        /// it alone decides whether Update writes a new hash.
        /// </summary>
        private bool m_PasswordChanged;
        private string m_Salt = "";
        private List<UserGroup> m_UserGroups;

        public User()
        {
        }

        public User(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public int ID { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// The new password in plain text, once assigned.
        /// </summary>
        public string Password
        {
            get { return m_Password; }
            set
            {
                m_Password = value;
                m_PasswordChanged = true;
            }
        }

        public Guid UserGuid { get; set; }

        public Guid BusinessUnitGuid { get; set; }

        public bool WinNTUser { get; set; }

        public int AddressId { get; set; }

        public bool ChangePassword { get; set; }

        public DateTime? PasswordSetUtc { get; set; }

        public DateTime? EulaAcceptanceUtc { get; set; }

        public string TwoFactorSecret { get; set; }

        public string SelectedTheme { get; set; }

        public string Culture { get; set; }

        public string Language { get; set; }

        public string Timezone { get; set; }

        /// <summary>
        /// The user's groups, read once per load.
        /// </summary>
        public List<UserGroup> UserGroups => m_UserGroups ?? (m_UserGroups = Db.Query("select g.group_id, g.name, m.is_default from user_group g "
            + "join user_group_member m on m.group_id = g.group_id where m.user_guid = @p0 order by g.name",
            record => new UserGroup { ID = (int)record[0], Name = (string)record[1], IsDefault = (bool)record[2] }, UserGuid));

        public void Load(int id, IDTypeEnum idType)
        {
            // Rows are matched on user_id. When no row matches, the callback never runs and the
            // properties keep their previous values.
            Db.Query("select * from app_user where user_id = @p0", record =>
            {
                ID = id;
                Username = (string)record["username"];
                UserGuid = (Guid)record["user_guid"];
                BusinessUnitGuid = (Guid)record["business_unit_guid"];
                WinNTUser = (bool)record["win_nt_user"];
                AddressId = (int)record["address_id"];
                ChangePassword = (bool)record["change_password"];
                PasswordSetUtc = record["password_set_utc"] as DateTime?;
                EulaAcceptanceUtc = record["eula_acceptance_utc"] as DateTime?;
                TwoFactorSecret = (string)record["two_factor_secret"];
                SelectedTheme = record["selected_theme"] as string;
                Culture = record["culture"] as string;
                Language = record["language"] as string;
                Timezone = record["timezone"] as string;
                m_Salt = (string)record["password_salt"];
                return id;
            }, id);
            // Cleared after reading, so a loaded user has no pending password and its groups are
            // read again for the new UserGuid.
            m_Password = null;
            m_PasswordChanged = false;
            m_UserGroups = null;
        }

        /// <summary>
        /// Inserts the user when ID is 0, else updates it. The flag tells whether the tenant's
        /// licence is exceeded, which it is without a valid licence; the user is saved anyway.
        /// </summary>
        public void Update(ref bool exceedsLicenseLimit)
        {
            // Checked before saving and only reported; the save below goes ahead either way.
            exceedsLicenseLimit = LicenseController.GetLicense(BusinessUnitGuid).Type != LicenseType.Valid;
            if (ID == 0 && UserGuid == Guid.Empty)
            {
                UserGuid = Guid.NewGuid();
            }

            // A null TwoFactorSecret is stored as an empty string, because Load casts that column
            // straight to string.
            var values = new List<object> { Username, BusinessUnitGuid, WinNTUser, AddressId, ChangePassword, PasswordSetUtc,
                EulaAcceptanceUtc, TwoFactorSecret ?? "", SelectedTheme, Culture, Language, Timezone, UserGuid };
            if (ID == 0)
            {
                // RETURNING gives the generated user_id, which is stored in ID, so a second call
                // updates the row instead of inserting it.
                ID = (int)Db.Scalar("insert into app_user (" + Columns + ") values (" + Db.Params(values.Count) + ") returning user_id", values.ToArray());
            }
            else
            {
                values.Add(ID);
                // ID is appended last, so with 13 columns the set list binds @p0 to @p12 and the
                // where clause uses @p13.
                Db.Execute("update app_user set (" + Columns + ") = (" + Db.Params(values.Count - 1) + ") where user_id = @p" + (values.Count - 1), values.ToArray());
            }

            if (m_PasswordChanged)
            {
                // A user's first password gets a fresh salt; a user who already has a salt keeps
                // it.
                if (m_Salt == "")
                {
                    m_Salt = UserController.CreateSalt();
                }
                // A null password is hashed as the empty string, and the hash is written by
                // UserGuid after the row is saved.
                UserController.UpdatePassword(UserGuid, UserController.HashPasswordFormat4(m_Password ?? "", m_Salt), m_Salt);
                m_PasswordChanged = false;
            }
        }

        /// <summary>
        /// Checks a new password against the tenant's options in this order: minimum length,
        /// strong password (upper, lower, digit, not holding the username), common password,
        /// history (not one of the last N passwords). Reports the first failure.
        /// </summary>
        public bool ValidatePasswordAgainstSecuritySettings(string password, string storedForm, ref PasswordValidationError error)
        {
            password = password ?? "";
            // Only the first failing rule sets error. For example, a 4-character password under a
            // minimum of 8 reports MinLength even if it is also a common password.
            if (password.Length < GlobalOptionsController.GetMinimumPasswordLength(BusinessUnitGuid, false))
            {
                error = PasswordValidationError.MinLength;
            }
            else if (GlobalOptionsController.GetBool(BusinessUnitGuid, "StrongPassword", false)
                && !(password.Any(char.IsUpper) && password.Any(char.IsLower) && password.Any(char.IsDigit)
                    && password.IndexOf(Username, StringComparison.OrdinalIgnoreCase) < 0))
            {
                // Reached when strong passwords are on and the candidate lacks an upper-case
                // letter, a lower-case letter or a digit, or contains the username ignoring case.
                // For example, "Alice1x" fails for the user "alice".
                error = PasswordValidationError.StrongPassword;
            }
            else if (GlobalOptionsController.GetBool(BusinessUnitGuid, "DisallowCommonPasswords", false) && m_CommonPasswords.Value.Contains(password))
            {
                error = PasswordValidationError.CommonPassword;
            }
            else if (IsInHistory(password))
            {
                error = PasswordValidationError.HistoryCompliance;
            }
            else
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The user's roles.
        /// </summary>
        public List<Role> Roles()
        {
            return RoleController.Query("role_guid in (select role_guid from user_role where user_guid = @p0)", UserGuid);
        }

        private bool IsInHistory(string password)
        {
            // The current hash is tagged 'infinity' so that it sorts ahead of every history row.
            // With a count of 3, the limit keeps the current hash plus the two newest history
            // hashes. Empty hashes are skipped.
            var hashes = Db.Query("select password_hash from (select password_hash, 'infinity'::timestamp as d from app_user where user_guid = @p0 "
                + "union all select password_hash, date_created_utc from password_history where user_guid = @p0) h "
                + "where password_hash <> '' order by d desc limit @p1",
                record => (string)record[0], UserGuid, GlobalOptionsController.GetPasswordHistoryCount(BusinessUnitGuid, false));
            // The candidate is hashed with the current salt and compared against the stored
            // hashes. A history count of 0 returns no rows, so this check passes.
            return hashes.Count > 0 && hashes.Contains(UserController.HashPasswordFormat4(password, m_Salt));
        }
    }
}
