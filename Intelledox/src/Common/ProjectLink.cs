using System;
using System.Collections.Generic;

namespace Intelledox.Common
{
    /// <summary>
    /// The launch URL of a form: produceUrl + "wizard/" + the form's guid, with the ids that are set.
    /// </summary>
    public class ProjectLink
    {
        private readonly string m_Url;

        public ProjectLink(string produceUrl, int buid, Guid projectGroupGuid, string CollectedNumberGuid, Guid? WorkflowID,
            string ReferenceNumber, int? AnswerFileId = null)
        {
            var query = new List<string> { "buid=" + buid };
            if (!string.IsNullOrEmpty(CollectedNumberGuid))
            {
                query.Add("CollectedNumberGuid=" + Uri.EscapeDataString(CollectedNumberGuid));
            }
            if (WorkflowID.HasValue)
            {
                query.Add("WorkflowId=" + WorkflowID);
            }
            if (!string.IsNullOrEmpty(ReferenceNumber))
            {
                query.Add("ReferenceNumber=" + Uri.EscapeDataString(ReferenceNumber));
            }
            if (AnswerFileId.HasValue)
            {
                query.Add("AnswerFileId=" + AnswerFileId);
            }
            m_Url = produceUrl + "wizard/" + projectGroupGuid + "?" + string.Join("&", query);
        }

        /// <summary>
        /// The URL, with extra query text (without its "&amp;") when given.
        /// </summary>
        public string ToString(string extraQuery)
        {
            return string.IsNullOrEmpty(extraQuery) ? m_Url : m_Url + "&" + extraQuery;
        }
    }
}
