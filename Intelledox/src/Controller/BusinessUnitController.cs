/*
 * Reads tenants from business_unit, a user's tenant from app_user and a tenant's skin from skin.
 * Query is the shared reader that callers in the assembly use with their own where clause and @p
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intelledox.Model;

namespace Intelledox.Controller
{
    /// <summary>
    /// Reads tenants.
    /// </summary>
    public static class BusinessUnitController
    {
        public static BusinessUnit GetBusinessUnit(Guid businessUnitGuid)
        {
            return Query("business_unit_guid = @p0", businessUnitGuid).FirstOrDefault();
        }

        /// <summary>
        /// The tenant of a user, Guid.Empty for an unknown user.
        /// </summary>
        public static Guid GetBusinessUnitForUser(Guid userGuid)
        {
            // "as Guid?" gives null for a null result, and ?? turns that into Guid.Empty instead
            // of failing an unboxing cast.
            return Db.Scalar("select business_unit_guid from app_user where user_guid = @p0", userGuid) as Guid? ?? Guid.Empty;
        }

        public static byte[] GetTenantKey(Guid businessUnitGuid)
        {
            // A null result casts to a null array rather than throwing.
            return (byte[])Db.Scalar("select tenant_key from business_unit where business_unit_guid = @p0", businessUnitGuid);
        }

        internal static List<BusinessUnit> Query(string where, params object[] args)
        {
            // Rows are ordered by identify_business_unit, the int that BusinessUnitLogic matches
            // against the request's buid value.
            return Db.Query("select * from business_unit where " + where + " order by identify_business_unit", record => new BusinessUnit
            {
                // The direct casts expect each of these columns to hold a value in every row.
                BusinessUnitGuid = (Guid)record["business_unit_guid"],
                IdentifyBusinessUnit = (int)record["identify_business_unit"],
                Eula = (string)record["eula"],
                EnforceEula = (bool)record["enforce_eula"],
                SamlEnabled = (bool)record["saml_enabled"]
            }, args);
        }
    }

    /// <summary>
    /// Reads tenants' skins.
    /// </summary>
    public static class SkinController
    {
        /// <summary>
        /// The tenant's skin, or null; the two flags are not needed here.
        /// </summary>
        public static Skin GetTenantSkin(Guid businessUnitGuid, bool useCache, bool flag)
        {
            // Returns the first matching row or null; useCache and flag do not affect the query.
            return Db.Query("select site_title from skin where business_unit_guid = @p0",
                record => new Skin { SiteTitle = record[0] as string }, businessUnitGuid).FirstOrDefault();
        }
    }
}
