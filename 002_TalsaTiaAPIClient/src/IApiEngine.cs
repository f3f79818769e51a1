/*
 * Contract for the API client: callers set BaseUrl and Token, then call the login, fetch and
 * state-update operations, passing an IUIBridge to the calls that take a view.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalsaTia.APIClient
{
    public interface IApiEngine
    {
        string BaseUrl { get; set; }
        string Token { get; set; }

        //Public API 
        Task<LoginResponseObject> Auth(string email, string password, IUIBridge view);

        //Private API
        ReviewResponseObject GetReviews(IUIBridge view);
        IssueResponseObject GetIssues(IUIBridge view);
        QuizResponseObject GetQuiz(int quizId, IUIBridge view);
        List<Notification> GetNotifications(IUIBridge view, DateTime? fromDate = null, DateTime? toDate = null);
        /// <summary>
        /// Only this method takes showPopupError, and it defaults to true; both update methods
        /// report their outcome as a bool.
        /// </summary>
        Task<bool> UpdateReviewState(int reviewId, bool isFavorite, bool isTextDownloaded, bool isAudioDownloaded, bool isRead, bool showPopupError = true);
        Task<bool> UpdateIssueState(int issueId, bool isTextDownload, bool isAudioDownloaded, bool isQuizPassed);
    }
}
