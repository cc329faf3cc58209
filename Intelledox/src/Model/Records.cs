using System;
using System.Collections.Generic;

namespace Intelledox.Model
{
    /// <summary>
    /// A user's saved form answers.
    /// </summary>
    public class AnswerFile
    {
        public int AnswerFileId { get; set; }

        public Guid UserGuid { get; set; }

        public Guid ProjectGroupGuid { get; set; }
    }

    public class AnswerFileCollection : List<AnswerFile>
    {    }

    /// <summary>
    /// A workflow task assigned to a user.
    /// </summary>
    public class TaskListResult
    {
        public Guid ProjectGroupGuid { get; set; }

        public Guid TaskListStateId { get; set; }
    }

    public class UserCollection : List<User>
    {    }

    /// <summary>
    /// A tenant's role.
    /// </summary>
    public class Role
    {
        public Guid RoleGuid { get; set; }

        public string Description { get; set; }
    }

    public class RoleCollection : List<Role>
    {    }

    public enum PasswordValidationError
    {
        None,
        HistoryCompliance,
        MinLength,
        StrongPassword,
        CommonPassword
    }

    /// <summary>
    /// The rights a role can grant.
    /// </summary>
    public enum Permissions
    {
        PRJ_DESIGN,
        DAT_GROUPS,
        GRP_MANAGE,
        CNT_MANAGE,
        SEC_MANAGE,
        USR_MANAGE,
        PRJ_PUBLISH,
        SETT_UPDATE,
        LIC_MANAGE,
        CON_MANAGE,
        WRF_APPROVE,
        WRF_MANAGE
    }

    public enum EventLevel
    {
        Error,
        Security
    }
}
