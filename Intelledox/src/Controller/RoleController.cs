/*
 * Reads a tenant's roles from the role table, ordered by description, into a RoleCollection. Query
 * is shared within the assembly and takes the caller's where clause.
 */
using System;
using System.Collections.Generic;
using Intelledox.Model;

namespace Intelledox.Controller
{
    /// <summary>
    /// Reads tenants' roles.
    /// </summary>
    public static class RoleController
    {
        public static RoleCollection GetRoles(Guid businessUnitGuid)
        {
            var roles = new RoleCollection();
            roles.AddRange(Query("business_unit_guid = @p0", businessUnitGuid));
            return roles;
        }

        internal static List<DataObjects.Role> Query(string where, params object[] args)
        {
            return Db.Query("select role_guid, description, permissions from role where " + where + " order by description",
                record => new DataObjects.Role
                {
                    // Columns are read by position; the permissions column must come back as a
                    // string array for the Rights cast.
                    RoleGuid = (Guid)record[0],
                    Description = (string)record[1],
                    Rights = (string[])record[2]
                }, args);
        }
    }
}
