/*
 * Static access point for the current user's identity, permissions and timezone, read from the
 * claims of the current principal and from the request's Timezone cookie. Login state, ids, flags
 * and the current answer file come from claims, while the business unit falls back to a value held
 * in a static field when nobody is signed in. Permissions come either from role claims or per user
 * from stored role flags, which are cached for twenty minutes; ResetAccess signs the user in again
 * and drops that cache entry. The date helpers convert between UTC and the zone from GetTimezone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Intelledox.Controller;
using Intelledox.Data.Service;
using Intelledox.DataObjects;
using Intelledox.Auth;
using Intelledox.Model;
using System.Web.Mvc;
using System.Security.Principal;
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace Infiniti.MvcControllers
{
    public class UserSettings
    {
        /// <summary>
        /// Shared by all requests in the process and assigned only in the BusinessUnit getter, for
        /// callers who are not signed in; nothing resets it, so later changes to the default tenant
        /// or the number of business units are not picked up.
        /// </summary>
        private static Guid m_BusinessUnit = Guid.Empty;

        private UserSettings()
        {

        }

        public static Guid BusinessUnit
        {
            get
            {
                // IsLoggedIn has just confirmed that a BusinessUnit claim exists, so FindFirst
                // finds one here.
                if (IsLoggedIn)
                {
                    return new Guid(ClaimsPrincipal.Current.FindFirst("BusinessUnit").Value);
                }
                if (!m_BusinessUnit.Equals(Guid.Empty))
                {
                    return m_BusinessUnit;
                }

                // Exactly one business unit in the catalog means that unit is used; zero or
                // several fall back to the default tenant from global options.
                var intelledoxCatalog = new IntelledoxCatalog();
                if (intelledoxCatalog.BusinessUnits.Count() == 1)
                {
                    m_BusinessUnit = intelledoxCatalog.BusinessUnits.First().BusinessUnitGuid;
                }
                else
                {
                    m_BusinessUnit = GlobalOptionsController.GetDefaultTenant(false);
                }
                return m_BusinessUnit;
            }
        }

        /// <summary>
        /// Throws when there is no UserId claim, because FindFirst returns null, or when the value
        /// is not an integer.
        /// </summary>
        public static int UserId
        {
            get
            {
                return Int32.Parse(ClaimsPrincipal.Current.FindFirst("UserId").Value);
            }
        }

        /// <summary>
        /// The user GUID comes from the NameIdentifier claim; a missing claim or a value that is
        /// not a GUID throws.
        /// </summary>
        public static Guid UserGuid
        {
            get
            {
                Claim claim = ClaimsPrincipal.Current.FindFirst(ClaimTypes.NameIdentifier);
                return new Guid(claim.Value);
            }
        }

        /// <summary>
        /// Only an IsAdmin claim issued by Infiniti counts, whatever its value; the guest and
        /// temporary-user checks below accept their claim type from any issuer.
        /// </summary>
        public static bool IsAdmin
        {
            get
            {
                var principal = ClaimsPrincipal.Current;
                return principal.HasClaim(c => c.Type == "IsAdmin" && c.Issuer == "Infiniti");
            }
        }

        public static bool IsGuest
        {
            get
            {
                var principal = ClaimsPrincipal.Current;
                return principal.HasClaim(c => c.Type == "IsGuest");
            }
        }

        public static bool IsTemporaryUser
        {
            get
            {
                var principal = ClaimsPrincipal.Current;
                return principal.HasClaim(c => c.Type == "IsTemporaryUser");
            }
        }

        /// <summary>
        /// Being signed in means holding a BusinessUnit claim from issuer Infiniti, which the first
        /// branch of BusinessUnit relies on.
        /// </summary>
        public static bool IsLoggedIn
        {
            get
            {
                var principal = ClaimsPrincipal.Current;
                return principal.HasClaim(c => c.Issuer == "Infiniti" && c.Type == "BusinessUnit");
            }
        }

        /// <summary>
        /// Returns null when the claim is absent; a claim that is present but not numeric throws.
        /// </summary>
        public static int? CurrentAnswerFileId
        {
            get
            {
                var principal = ClaimsPrincipal.Current;
                if (principal.HasClaim(c => c.Type == "CurrentAnswerFileID"))
                {
                    return Int32.Parse(ClaimsPrincipal.Current.FindFirst("CurrentAnswerFileID").Value);
                }

                return null;
            }
        }

        /// <summary>
        /// Expects value in UTC and returns an empty string for null or DateTime.MinValue. With no
        /// format, the local time uses the culture's default format; otherwise format is spliced
        /// into a composite format, e.g. "yyyy-MM-dd" becomes "{0:yyyy-MM-dd}".
        /// </summary>
        public static string FormatLocalDate(DateTime? value, string format = "", bool dateOnly = false)
        {
            if (value == null || value == DateTime.MinValue)
            {
                return "";
            }

            if (value.HasValue)
            {
                if (string.IsNullOrEmpty(format))
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(value.Value, GetTimezone()).ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    if (dateOnly)
                    {
                        // In this branch the date is already a short date string, and a format
                        // specifier has no effect on a string, so the result is the culture's
                        // short date whatever format holds.
                        return String.Format(CultureInfo.CurrentCulture, "{0:" + format + "}", TimeZoneInfo.ConvertTimeFromUtc(value.Value, GetTimezone()).ToShortDateString());
                    }
                    else
                    {
                        return String.Format(CultureInfo.CurrentCulture, "{0:" + format + "}", TimeZoneInfo.ConvertTimeFromUtc(value.Value, GetTimezone()));
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The Timezone cookie must hold a system time zone id for FindSystemTimeZoneById; with no
        /// cookie or an empty value, the server's local zone is used. HttpContext.Current must
        /// exist, so this only works during a request.
        /// </summary>
        public static TimeZoneInfo GetTimezone()
        {
            string id = "";
            if (HttpContext.Current.Request.Cookies["Timezone"] != null)
            {
                id = HttpContext.Current.Request.Cookies["Timezone"].Value;
            }

            if (String.IsNullOrEmpty(id))
            {
                id = TimeZoneInfo.Local.Id;
            }

            // An unknown id in the cookie falls back to the server's local zone too.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.Local;
            }
        }

        /// <summary>
        /// Matches HasRole claims from issuer Infiniti whose value is the enum name, e.g.
        /// Permissions.USR_MANAGE matches the value "USR_MANAGE".
        /// </summary>
        public static bool HasAccess(Permissions area)
        {
            var principal = ClaimsPrincipal.Current;
            return principal.HasClaim(c => c.Issuer == "Infiniti" && c.Type == "HasRole" && c.Value == area.ToString());
        }

        /// <summary>
        /// Works for any user GUID, not only the current principal, using the role flags loaded by
        /// GetAccessPermissions and cached under the GUID followed by "access".
        /// </summary>
        public static bool HasAccess(Guid userGuid, Permissions area)
        {
            string permissions = (string)HttpContext.Current.Cache[userGuid.ToString() + "access"];
            // A user with no permissions joins to an empty string, which counts as a miss here, so
            // their roles are loaded again on every call.
            if (string.IsNullOrEmpty(permissions))
            {
                List<string> userPermissions = GetAccessPermissions(userGuid);
                permissions = String.Join("|", userPermissions);

                // The entry uses a fixed 20-minute expiry with no sliding renewal, and Cache.Add
                // keeps an existing entry if another request stored one first.
                HttpContext.Current.Cache.Add(userGuid.ToString() + "access", permissions, null, DateTime.UtcNow.AddMinutes(20), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
            }

            // The check looks for the enum name inside the joined text, e.g.
            // "PRJ_DESIGN|USR_MANAGE" contains "USR_MANAGE".
            return permissions.Contains(area.ToString());
        }

        /// <summary>
        /// Reloads the user, sets the answer file they are working on and signs them in again
        /// through SessionProperties.SignIn. Remember-me is kept on unless the current principal
        /// has a NoLogout claim. The cached permission string is removed afterwards so the next
        /// HasAccess(Guid, ...) call reloads the roles.
        /// </summary>
        public static void ResetAccess(Guid userGuid, int? currentAnswerFileId)
        {
            Intelledox.Model.User user = UserController.GetUser(userGuid);
            user.CurrentAnswerFileId = currentAnswerFileId;

            bool rememberMe = !ClaimsPrincipal.Current.HasClaim(c => c.Type == "NoLogout");
            SessionProperties.SignIn(user, rememberMe, ApplicationSettings.LocationApiUrl);

            ClearCachedAccess(userGuid);
        }

        public static void ClearCachedAccess(Guid userGuid)
        {
            HttpContext.Current.Cache.Remove(userGuid.ToString() + "access");
        }

        /// <summary>
        /// Collects permission names from the flags of all the user's roles, adding each name once
        /// however many roles grant it; the result is what HasAccess(Guid, ...) caches.
        /// </summary>
        public static List<string> GetAccessPermissions(Guid userGuid)
        {
            var user = new Intelledox.DataObjects.User("", "");
            var roles = new List<string>();
            int userId = UserController.GuidToId(userGuid);

            user.Load(userId, Intelledox.DataObjects.DataMemberBase.IDTypeEnum.Unique);

            foreach (var role in user.Roles())
            {
                if (role.CanDesignProjects)
                {
                    if (!roles.Contains(Permissions.PRJ_DESIGN.ToString()))
                    {
                        roles.Add(Permissions.PRJ_DESIGN.ToString());
                    }
                }
                if (role.CanManageDataSources)
                {
                    if (!roles.Contains(Permissions.DAT_GROUPS.ToString()))
                    {
                        roles.Add(Permissions.DAT_GROUPS.ToString());
                    }
                }
                if (role.CanManageGroups)
                {
                    if (!roles.Contains(Permissions.GRP_MANAGE.ToString()))
                    {
                        roles.Add(Permissions.GRP_MANAGE.ToString());
                    }
                }
                // Content management also requires the business unit's licence for the
                // DynamicContent module, and workflow task management further down requires the
                // Workflow module.
                if (role.CanManageContent && LicenseController.HasModule(user.BusinessUnitGuid, IntelledoxModule.DynamicContent))
                {
                    if (!roles.Contains(Permissions.CNT_MANAGE.ToString()))
                    {
                        roles.Add(Permissions.CNT_MANAGE.ToString());
                    }
                }
                if (role.CanManageSecurity)
                {
                    if (!roles.Contains(Permissions.SEC_MANAGE.ToString()))
                    {
                        roles.Add(Permissions.SEC_MANAGE.ToString());
                    }
                }
                if (role.CanManageUsers)
                {
                    if (!roles.Contains(Permissions.USR_MANAGE.ToString()))
                    {
                        roles.Add(Permissions.USR_MANAGE.ToString());
                    }
                }
                if (role.CanPublishProjects)
                {
                    if (!roles.Contains(Permissions.PRJ_PUBLISH.ToString()))
                    {
                        roles.Add(Permissions.PRJ_PUBLISH.ToString());
                    }
                }
                if (role.CanChangeSettings)
                {
                    if (!roles.Contains(Permissions.SETT_UPDATE.ToString()))
                    {
                        roles.Add(Permissions.SETT_UPDATE.ToString());
                    }
                }
                if (role.CanMaintainLicensing)
                {
                    if (!roles.Contains(Permissions.LIC_MANAGE.ToString()))
                    {
                        roles.Add(Permissions.LIC_MANAGE.ToString());
                    }
                }
                if (role.CanManageConsole)
                {
                    if (!roles.Contains(Permissions.CON_MANAGE.ToString()))
                    {
                        roles.Add(Permissions.CON_MANAGE.ToString());
                    }
                }
                if (role.CanApproveContent)
                {
                    if (!roles.Contains(Permissions.WRF_APPROVE.ToString()))
                    {
                        roles.Add(Permissions.WRF_APPROVE.ToString());
                    }
                }
                if (role.CanManageWorkflowTasks && LicenseController.HasModule(user.BusinessUnitGuid, IntelledoxModule.Workflow))
                {
                    if (!roles.Contains(Permissions.WRF_MANAGE.ToString()))
                    {
                        roles.Add(Permissions.WRF_MANAGE.ToString());
                    }
                }
            }

            return roles;
        }

        /// <summary>
        /// Follows BusinessUnit, so a caller who is not signed in gets the key of the unit held in
        /// the static field.
        /// </summary>
        public static byte[] TenantKey
        {
            get
            {
                return BusinessUnitController.GetTenantKey(BusinessUnit);
            }

        }

        /// <summary>
        /// Treats value as a time in the user's zone and converts it to UTC, while
        /// DateTime.MinValue passes through unchanged. ConvertTimeToUtc throws ArgumentException
        /// for a time that falls in a daylight-saving gap, or when the Kind of value disagrees with
        /// the zone.
        /// </summary>
        public static DateTime ToUniversalTime(DateTime value)
        {
            if (value == DateTime.MinValue)
            {
                return value;
            }
            else
            {
                return TimeZoneInfo.ConvertTimeToUtc(value, GetTimezone());
            }
        }

        /// <summary>
        /// Midnight at the start of the user's current day with Kind Unspecified, e.g. 23:30 UTC in
        /// a UTC+10 zone is 09:30 the next day, which gives 00:00 of that next day.
        /// </summary>
        public static DateTime GetToday()
        {
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GetTimezone());
            return new DateTime(now.Year, now.Month, now.Day, 0,0,0,DateTimeKind.Unspecified);
        }

        /// <summary>
        /// The user's current wall-clock time; unlike GetToday, it keeps the time of day and the
        /// Kind that ConvertTimeFromUtc assigns.
        /// </summary>
        public static DateTime GetNow()
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GetTimezone());
        }
    }
}
