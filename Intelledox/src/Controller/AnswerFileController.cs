using System;
using System.Collections.Generic;
using System.Linq;
using Intelledox.Model;

namespace Intelledox.Controller
{
    /// <summary>
    /// Reads users' answer files.
    /// </summary>
    public static class AnswerFileController
    {
        public static AnswerFile GetAnswerFileNoXml(int answerFileId)
        {
            return Query("answer_file_id = @p0", answerFileId).FirstOrDefault();
        }

        /// <summary>
        /// The tenant key decrypts the answers, which this model does not carry.
        /// </summary>
        public static AnswerFile GetAnswerFile(Guid answerFileGuid, byte[] tenantKey)
        {
            return Query("answer_file_guid = @p0", answerFileGuid).FirstOrDefault();
        }

        public static AnswerFileCollection GetInProgressAnswerFiles(Guid userGuid)
        {
            var answerFiles = new AnswerFileCollection();
            answerFiles.AddRange(Query("user_guid = @p0 and in_progress", userGuid));
            return answerFiles;
        }

        private static List<AnswerFile> Query(string where, params object[] args)
        {
            return Db.Query("select answer_file_id, user_guid, project_group_guid from answer_file where " + where + " order by answer_file_id",
                record => new AnswerFile
                {
                    AnswerFileId = (int)record[0],
                    UserGuid = (Guid)record[1],
                    ProjectGroupGuid = (Guid)record[2]
                }, args);
        }
    }

    /// <summary>
    /// Reads workflow tasks.
    /// </summary>
    public static class WorkflowController
    {
        /// <summary>
        /// The user the task is assigned to, Guid.Empty for an unknown task.
        /// </summary>
        public static Guid WorkflowUserByTaskListStateGuid(Guid taskListStateGuid)
        {
            return Db.Scalar("select assigned_user_guid from workflow_task where task_list_state_guid = @p0", taskListStateGuid) as Guid? ?? Guid.Empty;
        }
    }
}
