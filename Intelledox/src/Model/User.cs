using System;

namespace Intelledox.Model
{
    /// <summary>
    /// A stored user of a tenant.
    /// </summary>
    public class User
    {
        public int UserId { get; set; }

        public Guid UserGuid { get; set; }

        public Guid BusinessUnitGuid { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// The stored hash of the password.
        /// </summary>
        public string Password { get; set; }

        public string PasswordSalt { get; set; }

        public int PasswordFormat { get; set; }

        public bool ChangePassword { get; set; }

        public bool IsDisabled { get; set; }

        public bool IsTemporaryUser { get; set; }

        public DateTime? LockedUntilUtc { get; set; }

        public int InvalidLogonAttempts { get; set; }

        public string TwoFactorSecret { get; set; }

        /// <summary>
        /// True when a two-factor secret is stored.
        /// </summary>
        public bool IsTwoFactor => !string.IsNullOrEmpty(TwoFactorSecret);

        public DateTime? EulaAcceptanceUtc { get; set; }

        public string SelectedTheme { get; set; }

        public string Culture { get; set; }

        public string Language { get; set; }

        public string Timezone { get; set; }

        /// <summary>
        /// The answer file the user works on in this sign-in; not stored.
        /// </summary>
        public int? CurrentAnswerFileId { get; set; }

        public AddressDetails AddressDetails { get; set; }
    }

    /// <summary>
    /// Contact details of a user's address book entry.
    /// </summary>
    public class AddressDetails
    {
        public string Email { get; set; }
    }
}
