/*
 * Issue model that copies an Issue's properties by reflection and can then lay one user's
 * per-issue flags over the copy.
 */
namespace TalsaTia.APIClient
{
    /// <summary>
    /// Issue item model, used internally and in response wrapper
    /// </summary>
    public class IssueResponse : Issue
    {
        public IssueResponse() { }
        public IssueResponse(Issue issue)
        {
            ObjectHelpers.Map<IssueResponse, Issue>(this, issue);
        }
        /// <summary>
        /// Chains to the copy constructor first, so these four flags overwrite anything it copied;
        /// a null userIssue sets all four to null.
        /// </summary>
        public IssueResponse(Issue issue, UserIssue userIssue):this(issue)
        {
            is_favorite = userIssue?.is_favorite;
            is_text_downloaded = userIssue?.is_text_downloaded;
            is_audio_downloaded = userIssue?.is_audio_downloaded;
            is_quiz_passed = userIssue?.is_quiz_passed;
        }
        //detail only 
        public bool? is_favorite { get; set; }
        public bool? is_text_downloaded { get; set; }
        public bool? is_audio_downloaded { get; set; }
        public bool? is_quiz_passed { get; set; }
    }
}
