using System;
using System.Collections.Generic;
using System.Globalization;

namespace Intelledox.Controller
{
    /// <summary>
    /// A user's culture, language and time zone: the user's value, else the tenant's option,
    /// else the server's.
    /// </summary>
    public static class LocalisationHelper
    {
        /// <summary>
        /// The languages the user interface has text for.
        /// </summary>
        public static IEnumerable<CultureInfo> SupportedUICultures { get; } = new[] { CultureInfo.GetCultureInfo("en") };

        public static string GetCulture(string userCulture, Guid businessUnitGuid)
        {
            return Choose(userCulture, businessUnitGuid, "Culture", CultureInfo.CurrentCulture.Name);
        }

        public static string GetLanguage(string userLanguage, Guid businessUnitGuid)
        {
            return Choose(userLanguage, businessUnitGuid, "Language", CultureInfo.CurrentUICulture.Name);
        }

        public static string GetTimeZone(string userTimeZone, Guid businessUnitGuid)
        {
            return Choose(userTimeZone, businessUnitGuid, "TimeZone", TimeZoneInfo.Local.Id);
        }

        private static string Choose(string userValue, Guid businessUnitGuid, string option, string serverValue)
        {
            return string.IsNullOrEmpty(userValue) ? GlobalOptionsController.Get(businessUnitGuid, option) ?? serverValue : userValue;
        }
    }
}
