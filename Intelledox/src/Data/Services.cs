using System;
using System.Collections.Generic;
using Intelledox.Controller;
using Intelledox.Model;

namespace Intelledox.Data.Service
{
    /// <summary>
    /// Reads users' workflow tasks.
    /// </summary>
    public class TaskListService
    {
        /// <summary>
        /// The open tasks assigned to the user.
        /// </summary>
        public List<TaskListResult> GetWorkflowList(Guid userGuid)
        {
            return Db.Query("select project_group_guid, task_list_state_guid from workflow_task where assigned_user_guid = @p0 and not is_complete",
                record => new TaskListResult { ProjectGroupGuid = (Guid)record[0], TaskListStateId = (Guid)record[1] }, userGuid);
        }
    }

    /// <summary>
    /// Reads how an outside sign-in's claims fill a tenant's user profiles.
    /// </summary>
    public class UserProfileMapService
    {
        public List<UserProfileMapping> GetConfiguredMapping(Guid businessUnitGuid)
        {
            return Db.Query("select field_from, field_to, custom_field_id from user_profile_mapping where business_unit_guid = @p0",
                record => new UserProfileMapping { FieldFrom = (string)record[0], FieldTo = (string)record[1], CustomFieldId = record[2] as int? },
                businessUnitGuid);
        }
    }

    /// <summary>
    /// The tenants of the system.
    /// </summary>
    public class IntelledoxCatalog
    {
        public IEnumerable<BusinessUnit> BusinessUnits => BusinessUnitController.Query("true");
    }
}
