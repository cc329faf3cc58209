using System;
using Intelledox.Model;

namespace Intelledox.DataObjects
{
    /// <summary>
    /// A role with the rights it grants.
    /// </summary>
    public class Role : Model.Role
    {
        /// <summary>
        /// Names of the Permissions values the role grants.
        /// </summary>
        internal string[] Rights { get; set; }

        public bool CanDesignProjects => Grants(Permissions.PRJ_DESIGN);

        public bool CanManageDataSources => Grants(Permissions.DAT_GROUPS);

        public bool CanManageGroups => Grants(Permissions.GRP_MANAGE);

        public bool CanManageContent => Grants(Permissions.CNT_MANAGE);

        public bool CanManageSecurity => Grants(Permissions.SEC_MANAGE);

        public bool CanManageUsers => Grants(Permissions.USR_MANAGE);

        public bool CanPublishProjects => Grants(Permissions.PRJ_PUBLISH);

        public bool CanChangeSettings => Grants(Permissions.SETT_UPDATE);

        public bool CanMaintainLicensing => Grants(Permissions.LIC_MANAGE);

        public bool CanManageConsole => Grants(Permissions.CON_MANAGE);

        public bool CanApproveContent => Grants(Permissions.WRF_APPROVE);

        public bool CanManageWorkflowTasks => Grants(Permissions.WRF_MANAGE);

        private bool Grants(Permissions permission)
        {
            return Array.IndexOf(Rights, permission.ToString()) >= 0;
        }
    }

    /// <summary>
    /// A user's membership of a role.
    /// </summary>
    public class UserRole
    {
        public Guid RoleGuid { get; set; }

        public Guid UserGuid { get; set; }

        /// <summary>
        /// Gives the user the role.
        /// </summary>
        public void Update()
        {
            Db.Execute("insert into user_role (user_guid, role_guid) values (@p0, @p1) on conflict do nothing", UserGuid, RoleGuid);
        }

        /// <summary>
        /// Takes the role from the user.
        /// </summary>
        public void Delete()
        {
            Db.Execute("delete from user_role where user_guid = @p0 and role_guid = @p1", UserGuid, RoleGuid);
        }
    }

    /// <summary>
    /// A group the user belongs to.
    /// </summary>
    public class UserGroup
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }
    }
}
