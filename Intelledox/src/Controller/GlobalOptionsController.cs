using System;

namespace Intelledox.Controller
{
    /// <summary>
    /// Reads the options table, keyed by tenant and option name, with a default for a missing row.
    /// The useCache arguments are accepted and not needed: every call reads the table.
    /// Options without a tenant argument are the system's, kept under Guid.Empty.
    /// </summary>
    public static class GlobalOptionsController
    {
        /// <summary>
        /// Default empty: the caller then shows its own word for the user name.
        /// </summary>
        public static string GetUsernameText(bool useCache)
        {
            return Get(Guid.Empty, "UsernameText") ?? "";
        }

        public static bool GetEnableAuditing(bool useCache)
        {
            return GetBool(Guid.Empty, "EnableAuditing", false);
        }

        /// <summary>
        /// Failed attempts before a lockout; 0 never locks.
        /// </summary>
        public static int GetInvalidPasswordAttempts(Guid businessUnitGuid, bool useCache)
        {
            return GetInt(businessUnitGuid, "InvalidPasswordAttempts");
        }

        public static int GetPasswordHistoryCount(Guid businessUnitGuid, bool useCache)
        {
            return GetInt(businessUnitGuid, "PasswordHistoryCount");
        }

        public static int GetMinimumPasswordLength(Guid businessUnitGuid, bool useCache)
        {
            return GetInt(businessUnitGuid, "MinimumPasswordLength");
        }

        public static Guid GetDefaultTenant(bool useCache)
        {
            return Guid.TryParse(Get(Guid.Empty, "DefaultTenant"), out var tenant) ? tenant : Guid.Empty;
        }

        public static string GetFromEmailAddress(Guid businessUnitGuid, bool useCache)
        {
            return Get(businessUnitGuid, "FromEmailAddress") ?? "noreply@localhost";
        }

        public static string GetSystemName(Guid businessUnitGuid, bool useCache)
        {
            return Get(businessUnitGuid, "SystemName") ?? "Cybevex Infiniti";
        }

        public static string GetLicenseHolder(Guid businessUnitGuid, bool useCache)
        {
            return Get(businessUnitGuid, "LicenseHolder") ?? "";
        }

        public static bool GetShowProfilePage(Guid businessUnitGuid, bool useCache)
        {
            return GetBool(businessUnitGuid, "ShowProfilePage", true);
        }

        /// <summary>
        /// Default "/", the application's root.
        /// </summary>
        public static string GetManageUrl(Guid businessUnitGuid, bool useCache, bool endWithSlash)
        {
            return Url(businessUnitGuid, "ManageUrl", endWithSlash);
        }

        /// <summary>
        /// Default "/", the application's root.
        /// </summary>
        public static string GetProduceUrl(Guid businessUnitGuid, bool useCache, bool endWithSlash)
        {
            return Url(businessUnitGuid, "ProduceUrl", endWithSlash);
        }

        internal static string Get(Guid businessUnitGuid, string name)
        {
            return (string)Db.Scalar("select option_value from global_options where business_unit_guid = @p0 and option_code = @p1",
                businessUnitGuid, name);
        }

        internal static int GetInt(Guid businessUnitGuid, string name)
        {
            return int.TryParse(Get(businessUnitGuid, name), out var value) ? value : 0;
        }

        internal static bool GetBool(Guid businessUnitGuid, string name, bool defaultValue)
        {
            return bool.TryParse(Get(businessUnitGuid, name), out var value) ? value : defaultValue;
        }

        private static string Url(Guid businessUnitGuid, string name, bool endWithSlash)
        {
            string url = Get(businessUnitGuid, name) ?? "/";
            return endWithSlash && !url.EndsWith("/") ? url + "/" : url;
        }
    }
}
