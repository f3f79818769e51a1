/*
 * Response wrapper for issue lists: data holds a status, the issues and a user_issue, and
 * pagination gives the totals and the current page; each nested object starts non-null.
 */
using System.Collections.Generic;

namespace TalsaTia.APIClient
{
    public class IssueResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; }
        public Data data { get; set; } = new Data();

        public class Data
        {
            public string status { get; set; }
            public List<IssueResponse> issues { get; set; } = new List<IssueResponse>();
            public UserIssue user_issue { get; set; } = new UserIssue();
        }

        /// <summary>
        /// This Pagination is its own nested type, so it can't be assigned to or from the
        /// identically shaped Pagination types of the other wrappers.
        /// </summary>
        public class Pagination
        {
            public int total_records { get; set; }
            public int total_pages { get; set; }
            public int current_page { get; set; }
        }

        public Pagination pagination { get; set; } = new Pagination();
    }
}
