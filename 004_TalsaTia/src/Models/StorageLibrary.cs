/*
 * Keeps the app's library of issues and reviews in static lists, fills them either from a per-user
 * JSON cache in the local database or from the remote API, and writes them back to that cache.
 * LoadContentToStorage converts reviews before issues because each issue collects its reviews from
 * the Reviews list by IssueId, and TryLoadLibraryFromDB rebuilds those links after deserializing.
 * Around the lists sit search, downloads, favorites, a tag-based For You list with prev/next
 * links, and navigation between the reviews of an issue. For free users it sets which content is
 * locked and picks one free review per period, whose study title is kept on the current user
 * record and in a static field. Both loading paths first copy the user's token into the API client
 * through EnsureApiEngineHasToken and fail without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TalsaTia.APIClient;
using TalsaTia.Services;
using SolvaVan.DAL;
using Xamarin.Forms;
using static SolvaVan.DAL.MainRepository;

namespace TalsaTia.Models
{
    /// <summary>
    /// All state is static and shared by the whole app; Issues and Reviews are replaced by
    /// assignment on each load, so a caller still holding an earlier list reference keeps seeing
    /// the earlier content.
    /// </summary>
    public static class StorageLibrary
    {
        #region Properties

        /// <summary>
        /// Issues built by ConvertResponseToIssueModels or TryLoadLibraryFromDB hold in their own
        /// Reviews list the same ReviewModel objects that are in Reviews, so a change made through
        /// one list shows through the other.
        /// </summary>
        public static List<IssueModel> Issues { get; set; } = new List<IssueModel>();

        public static List<ReviewModel> Reviews { get; set; } = new List<ReviewModel>();

        /// <summary>
        /// Raw API reviews that ConvertResponseToReviewModels dropped for missing fields; the list
        /// is replaced on every conversion and read by DumpIgnoredReviews.
        /// </summary>
        private static List<APIClient.Review> _ignoredReviews = new List<APIClient.Review>();

        /// <summary>
        /// Cache of the chosen free review's study title, set and cleared by CheckDBForFreeReview;
        /// GetFreeReviewStudyTitle reads the user record instead of this field.
        /// </summary>
        private static string _freeReviewStudyTitle;

        /// <summary>
        /// Study-title prefixes matched with StartsWith in PickupDefaultFreeReview; the index is
        /// chosen from the user's remaining free-review count.
        /// </summary>
        private static readonly string[] _defaultFreeReviewsStudyTitlesStart = new[]
        {
            "Effects of adding scapular stabilization exercises to a periscapular",
            "Test-retest reliability and discriminative ability of forward",
            "Evaluation is treatment for low back pain"
        };

        #endregion

        #region Public Methods

        /// <summary>
        /// Every review is set to the same lock state, except the free review, which stays open
        /// as in SetLockedStateForLibraryItems.
        /// </summary>
        public static void OnMembershipPlanUpdated()
        {
            // Paying users get false here, so every review is unlocked whatever its title.
            bool isLocked = StorageUsers.IsFreeUser;
            var freeReviewStudyTitle = GetFreeReviewStudyTitle();

            // Both the per-issue lists and the flat list are walked; when they share objects the
            // second loop only writes the same value again.
            foreach (var issue in Issues)
            {
                foreach (var review in issue.Reviews)
                {
                    // Example: for a free user, a review whose StudyTitle equals the stored title
                    // gives true && false, so it is set to unlocked, whereas
                    // SetLockedStateForLibraryItems leaves such a review untouched.
                    review.IsLockedContent = isLocked && review.StudyTitle != freeReviewStudyTitle;
                }
            }

            foreach (var review in Reviews)
            {
                review.IsLockedContent = isLocked && review.StudyTitle != freeReviewStudyTitle;
            }
        }

        /// <summary>
        /// Returns page number page (1-based) of up to 20 matching reviews and writes the page
        /// count to totalPages; searchText must not be null because ToLower is called on it.
        /// </summary>
        public static List<ReviewModel> SearchByTerm(string searchText, int page, ref int totalPages)
        {
            // Tags are compared against a hyphenated form of the text, e.g. "Low Back/Pain"
            // becomes "low-back-pain", while the other fields use the text as typed.
            string searchTextLowerNoSpaces = searchText.ToLower().Replace(" ", "-").Replace("/", "-");
            // Only the first issue flagged coming soon is excluded; when none is flagged the id is
            // null and no review is excluded for this reason.
            int? commingSoonIssueId = Issues.FirstOrDefault(i => i.IsCommingSoon)?.Id;

            bool predicate(ReviewModel r)
            {
                if (commingSoonIssueId != null && r.IssueId == commingSoonIssueId)
                {
                    return false;
                }

                // Each field test is a culture-aware, case-insensitive substring match, and the
                // first field that matches ends the check.
                if (r.Title.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    return true;
                }

                if (r.StudyTitle.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    return true;
                }

                if (r.Author.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    return true;
                }

                if (r.Tags.IndexOf(searchTextLowerNoSpaces, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    return true;
                }

                return false;
            }

            // filtered is a deferred query, so Count and the Skip/Take below each run the
            // predicate over all reviews again.
            var filtered = Reviews.Where(r => predicate(r));
            int count = filtered.Count();
            // Page count rounds up to whole pages of 20: 40 matches give 2 pages, 41 give 3. Zero
            // matches still report 1 page.
            totalPages = count <= 20 ? 1 : (count + 19) / 20;

            // Example: page 3 skips 40 and takes items 41 to 60; a page past the end gives an
            // empty list, and page 0 or less gives a negative Skip, which LINQ treats as zero.
            return filtered.Skip((page - 1) * 20).Take(20).ToList();
        }

        /// <summary>
        /// Lists downloaded issues first, then downloaded reviews whose issue is not already in the
        /// list, so a review is not shown twice when its whole issue is downloaded.
        /// </summary>
        internal static IEnumerable<LibraryItem> GetDownloads(bool isText)
        {
            var finalList = isText
                ? Issues.Where(i => i.IsTextDownloaded).Select(i => (LibraryItem) i).ToList()
                : Issues.Where(i => i.IsAudioDownloaded).Select(i => (LibraryItem) i).ToList();

            var addedIds = new HashSet<int>(finalList.Select(i => i.Id));

            var listReviews = isText
                ? Reviews.Where(r => r.IsTextDownloaded).ToList()
                : Reviews.Where(r => r.IsAudioDownloaded).ToList();

            // After RemoveAt the next element moves down into slot i, so i is decremented to test
            // that element too instead of skipping it.
            for (int i = 0; i < listReviews.Count; i++)
            {
                if (addedIds.Contains(listReviews[i].IssueId))
                {
                    listReviews.RemoveAt(i);
                    i--;
                }
            }

            finalList.AddRange(listReviews);
            return finalList;
        }

        /// <summary>
        /// Builds up to 12 unread reviews whose tags match the user's categories, reorders them
        /// with Shuffle and chains them through PrevForYouReview/NextForYouReview for
        /// GetNextOrPrevReview.
        /// </summary>
        internal static List<ReviewModel> GetForYouReviews(bool randomOrder = true)
        {
            var filteredReviews = new List<ReviewModel>();
            if (!Reviews.Any())
                return filteredReviews;

            // With no current user there are no categories to match, so the result is empty.
            if (StorageUsers.Me == null)
                return new List<ReviewModel>();
            // Categories get the same lower-case, hyphenated form used in SearchByTerm, because
            // Intersect compares them with GetTagsList entries by exact string equality.
            var userTags = StorageUsers.Me.GetCategories()
                .Select(c => c.ToLower().Replace(" ", "-").Replace("/", "-")).ToList();
            int startIndex = 0;
            if (randomOrder)
            {
                Random r = new Random();
                // Next(n) returns 0 to n-1, so with 200 reviews the scan starts at index 0 to 149
                // and always has at least 51 reviews ahead of it.
                startIndex = r.Next(Reviews.Count - 50);
            }

            // Reviews of the last issue flagged coming soon are left out; with no such issue the
            // id is null and nothing is left out for this reason.
            int? commingSoonIssueId = Issues.LastOrDefault(x => x.IsCommingSoon)?.Id;

            for (int i = startIndex; i < Reviews.Count; i++)
            {
                var review = Reviews[i];
                if (review.IsRead || review.IssueId == commingSoonIssueId)
                    continue;

                if (review.GetTagsList().Intersect(userTags).Any())
                {
                    filteredReviews.Add(review);
                    // Scanning stops once 12 matches are collected.
                    if (filteredReviews.Count >= 12)
                        break;
                }
            }

            // When the random start left fewer than 12 matches, the list is rebuilt from every
            // review with a matching tag, with no read or coming-soon filter and no limit of 12.
            if (randomOrder && filteredReviews.Count < 12)
            {
                filteredReviews = Reviews
                    .Where(r => r.GetTagsList().Intersect(userTags).Any()).ToList();
            }

            filteredReviews.Shuffle();

            // The first item gets only a Next link and the last only a Prev link; the links follow
            // the order left by Shuffle.
            for (int i = 0; i < filteredReviews.Count; i++)
            {
                if (i > 0)
                    filteredReviews[i].PrevForYouReview = filteredReviews[i - 1];
                if (i < filteredReviews.Count - 1)
                    filteredReviews[i].NextForYouReview = filteredReviews[i + 1];
            }

            // Only free users are locked here, through SetLockedStateForReviews; paying users'
            // lock states are not touched.
            if (StorageUsers.IsFreeUser)
                SetLockedStateForReviews(filteredReviews);

            return filteredReviews;
        }

        public static bool IsLibraryContentLoaded()
        {
            try
            {
                // Loaded means more than 50 reviews and more than 10 issues; a null list makes the
                // lifted comparison false.
                return Reviews?.Count > 50 && Issues?.Count > 10;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A review whose StudyTitle equals the stored free-review title is never changed here;
        /// GetFreeReview opens it. With ignoreIssues, issues are always unlocked.
        /// </summary>
        public static void SetLockedStateForLibraryItems(IEnumerable<LibraryItem> items, bool ignoreIssues)
        {
            // The title is read from the user record, so with no current user it is null and every
            // review with a non-null StudyTitle gets the user's lock state.
            var freeReviewStudyTitle = GetFreeReviewStudyTitle();

            var isFreeUser = StorageUsers.IsFreeUser;

            foreach (var item in items)
            {
                if (item is ReviewModel review)
                {
                    if (review.StudyTitle != freeReviewStudyTitle)
                    {
                        review.IsLockedContent = isFreeUser;
                    }
                }
                else if (item is IssueModel issue)
                {
                    // Issues are unlocked when asked to ignore them; otherwise they follow the
                    // free-user flag like reviews.
                    if (ignoreIssues)
                    {
                        issue.IsLockedContent = false;
                        continue;
                    }

                    issue.IsLockedContent = isFreeUser;
                }
            }
        }

        /// <summary>
        /// Calls SetLockedStateForLibraryItems with ignoreIssues set, so any issue in items is
        /// unlocked and reviews are locked only for free users.
        /// </summary>
        [HandleExceptions]
        public static void SetLockedStateForReviews(IEnumerable<LibraryItem> items)
        {
            SetLockedStateForLibraryItems(items, true);
        }

        /// <summary>
        /// Only reviews are collected; an issue's IsFavorite flag does not put it in this list.
        /// </summary>
        internal static List<LibraryItem> GetFavorites()
        {
            var finalList = new List<LibraryItem>();

            var reviews = Reviews.Where(r => r.IsFavorite);


            finalList.AddRange(reviews);
            return finalList;
        }

        public static List<IssueModel> GetIssuesByYear(string year)
        {
            // Year is compared as an exact string; the result is null when Issues is null.
            return Issues?.Where(i => i.Year == year)?.ToList();
        }

        public static IssueModel GetIssue(this ReviewModel review)
        {
            // Extension lookup of the review's issue by IssueId; null when no loaded issue has
            // that id.
            return Issues?.FirstOrDefault(i => i.Id == review.IssueId);
        }

        public static IssueModel GetLatestIssue()
        {
            // Picks the issue with the greatest PublishedDate; null when there are no issues.
            return Issues.OrderByDescending(i => i.PublishedDate).FirstOrDefault();
        }

        /// <summary>
        /// Free users get null, so no navigation is offered; the For You list follows the stored
        /// links, otherwise the neighbour is taken by position in the issue's Reviews list, which
        /// is ordered by Number when built here.
        /// </summary>
        private static ReviewModel GetNextOrPrevReview(this ReviewModel review, bool isForYouList, bool isNext)
        {
            if (StorageUsers.IsFreeUser)
                return null;

            if (isForYouList)
            {
                if (!isNext)
                    return review.PrevForYouReview;
                return review.NextForYouReview;
            }

            var issue = review.GetIssue();
            if (issue == null)
                return null;
            // The review is looked up by Id, so a different object with the same Id still finds
            // its position, and IndexOf then uses the object that was found.
            var foundReview = issue.Reviews.FirstOrDefault(r => r.Id == review.Id);
            if (foundReview == null)
                return null;
            int indexOf = issue.Reviews.IndexOf(foundReview);
            if (indexOf < 0)
                return null;

            // Example: in an issue of 5 reviews, index 4 going next gives 5, equal to Count, so
            // null; index 0 going back gives -1, also null.
            var nextIndex = indexOf + (isNext ? 1 : -1);
            if (isNext && issue.Reviews.Count == nextIndex)
                return null;
            if (!isNext && nextIndex < 0)
                return null;

            return issue.Reviews[nextIndex];
        }

        /// <summary>
        /// Recomputes whether every review of the review's issue is read and saves the JSON cache
        /// only when that flag changed; the review's issue must be loaded, since issue.Reviews is
        /// used directly.
        /// </summary>
        [HandleExceptions]
        internal static void OnMarkAsReadChanged(ReviewModel reviewModel)
        {
            var issue = reviewModel.GetIssue();
            bool isIssueRead = issue.Reviews.All(r => r.IsRead);
            // The update is posted to the main thread and not awaited, so this method returns
            // before IsRead is set and the cache is saved.
            Device.InvokeOnMainThreadAsync(() =>
            {
                bool hasChanges = issue.IsRead != isIssueRead;
                issue.IsRead = isIssueRead;
                if (hasChanges)
                    UpdateJsonLibraryInDB();
            });
        }

        /// <summary>
        /// Next neighbour in the For You chain or the issue, through GetNextOrPrevReview.
        /// </summary>
        public static ReviewModel GetNextReview(this ReviewModel review, bool isForYouList)
        {
            return GetNextOrPrevReview(review, isForYouList, true);
        }

        /// <summary>
        /// Previous neighbour in the For You chain or the issue, through GetNextOrPrevReview.
        /// </summary>
        public static ReviewModel GetPrevReview(this ReviewModel review, bool isForYouList)
        {
            return GetNextOrPrevReview(review, isForYouList, false);
        }

        /// <summary>
        /// Copies the current user's token into the shared API client; with no user or an empty
        /// token it throws UnauthorizedAccessException, which stops both loading paths.
        /// </summary>
        [TraceCall]
        public static void EnsureApiEngineHasToken()
        {
            Api.Instance.Token = StorageUsers.Me?.token;

            if (String.IsNullOrEmpty(Api.Instance.Token))
                throw new UnauthorizedAccessException("Empty token");
        }

        /// <summary>
        /// Replaces both lists with dummy content; issue-to-review links are not rebuilt here.
        /// </summary>
        public static void LoadDummyContent()
        {
            Issues = DummyStorageLibrary.Issues;
            Reviews = DummyStorageLibrary.GetDummyReviewsCopy();
        }

        /// <summary>
        /// Converts API reviews to models, newest published first; reviews missing required fields
        /// are skipped, kept in _ignoredReviews and logged together in one entry.
        /// </summary>
        public static List<ReviewModel> ConvertResponseToReviewModels(List<ReviewResponse> apiReviews)
        {
            var reviews = new List<ReviewModel>();
            if (apiReviews == null || apiReviews.Count == 0)
                return reviews;

            string ignoredContent = "";

            // Image URLs are filled with "empty" and author with " " before the check, changing
            // the API object, so only a missing title, study_title, md_url or an
            // issue_connected_id of 0 rejects a review.
            bool HasRequiredFields(Review review)
            {
                if (string.IsNullOrEmpty(review.small_image_url))
                {
                    review.small_image_url = "empty";
                }

                if (string.IsNullOrEmpty(review.header_image_url))
                {
                    review.header_image_url = "empty";
                }

                if (string.IsNullOrEmpty(review.audio_image_url))
                {
                    review.audio_image_url = "empty";
                }

                if (string.IsNullOrEmpty(review.author))
                {
                    review.author = " ";
                }

                if (!string.IsNullOrEmpty(review.title)
                    && !string.IsNullOrEmpty(review.study_title)
                    && !string.IsNullOrEmpty(review.md_url)
                    && !string.IsNullOrEmpty(review.small_image_url)
                    && !string.IsNullOrEmpty(review.header_image_url)
                    && !string.IsNullOrEmpty(review.audio_image_url)
                    && review.issue_connected_id != 0)
                {
                    return true;
                }

                // The log line falls back from title to md_url to small_image_url, which by now is
                // at least "empty".
                var titleToLog = review.title;
                if (string.IsNullOrWhiteSpace(titleToLog))
                    titleToLog = review.md_url;
                if (string.IsNullOrWhiteSpace(titleToLog))
                    titleToLog = review.small_image_url;
                // Each rejected review adds a line such as "123: Issue ID - 0: Some title".
                ignoredContent += $"{review.id}: Issue ID - {review.issue_connected_id}: {titleToLog} {Environment.NewLine}";
                return false;
            }

            _ignoredReviews = new List<Review>();
            foreach (var r in apiReviews.OrderByDescending(r => r.published_date))
            {
                if (!HasRequiredFields(r))
                {
                    _ignoredReviews.Add(r);
                    continue;
                }

                // Nullable flags are compared with == true, so a null from the API becomes false;
                // SubTitle takes the author.
                var review = new ReviewModel
                {
                    Id = r.id,
                    Title = r.title,
                    SubTitle = r.author,
                    IsFavorite = r.is_favorite == true,
                    IsTextDownloaded = r.is_text_downloaded == true,
                    IsAudioDownloaded = r.is_audio_downloaded == true,
                    IsRead = r.read == true,
                    StudyTitle = r.study_title,
                    Categories = r.categories,
                    Tags = r.tags,
                    IssueId = r.issue_connected_id,
                    PublishedDate = r.published_date,
                    TextUrl = r.md_url,
                    AudioUrl = r.audio_url,
                    ImageUrl = r.small_image_url,
                    CoverAudioImageUrl = r.audio_image_url,
                    CoverReadImageUrl = r.header_image_url,
                    Number = r.review_number
                };

                reviews.Add(review);
            }

            if (ignoredContent != "")
            {
                Logger.Log("IGNORED REVIEWS. REQUIRED FIELDS ARE EMPTY: " + ignoredContent, null, "INFO");
            }

            return reviews;
        }

        /// <summary>
        /// Converts API issues to models and attaches their reviews from Reviews, so Reviews must
        /// already hold the converted reviews when this runs.
        /// </summary>
        public static List<IssueModel> ConvertResponseToIssueModels(List<IssueResponse> apiIssues)
        {
            // Gives the English month name of the issue date, e.g. a date in March gives "March";
            // the date is parsed with the current culture and an unparsable one gives "Month".
            string GetIssueMonth(string issue_date)
            {
                if (DateTime.TryParse(issue_date, out var result))
                {
                    return System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(result.Month);
                }

                return "Month";
            }

            var issues = new List<IssueModel>();

            if (apiIssues == null || apiIssues.Count == 0)
                return issues;

            string ignoredContent = "";

            // Same pattern as reviews: missing images become "empty", then title, issue_date,
            // issue_number and published_date must all be present.
            bool HasRequiredFieldsIssue(Issue issue)
            {
                if (string.IsNullOrEmpty(issue.small_image_url))
                {
                    issue.small_image_url = "empty";
                }

                if (string.IsNullOrEmpty(issue.header_image_url))
                {
                    issue.header_image_url = "empty";
                }

                if (!string.IsNullOrEmpty(issue.title)
                    && !string.IsNullOrEmpty(issue.issue_date)
                    && !string.IsNullOrEmpty(issue.issue_number)
                    && !string.IsNullOrEmpty(issue.small_image_url)
                    && !string.IsNullOrEmpty(issue.header_image_url)
                    && !string.IsNullOrEmpty(issue.published_date))
                {
                    return true;
                }

                // Rejected ids build up as "12, 15, " and are logged once after the loop.
                ignoredContent += issue.id.ToString() + ", ";
                return false;
            }

            foreach (var i in apiIssues)
            {
                if (!HasRequiredFieldsIssue(i))
                    continue;
                var issue = new IssueModel
                {
                    Id = i.id,
                    Title =  i.title,
                    SubTitle = GetIssueMonth(i.issue_date),
                    ImageUrl = i.small_image_url,
                    HeaderImageUrl = i.header_image_url,
                    IssueDate = i.issue_date,
                    IsCommingSoon = i.coming_soon == true,
                    IssueNumber = i.issue_number.GetSafeInt(-1),
                    PublishedDate = Utils.GetSafeDate(i.published_date),
                    IsFavorite = i.is_favorite == true,
                    IsTextDownloaded = i.is_text_downloaded == true,
                    IsAudioDownloaded = i.is_audio_downloaded == true,
                    IsQuizzPassed = i.is_quiz_passed == true
                };

                // Reviews are ordered by Number, which GetNextOrPrevReview relies on for position.
                issue.Reviews.AddRange(Reviews.Where(r => r.IssueId == issue.Id).OrderBy(r => r.Number));
                // An issue with no reviews is still added; IsRead is only computed when reviews
                // exist, because All on an empty list would return true.
                if (issue.Reviews.Count == 0)
                {
                    Logger.Log($"Issue #{issue.IssueNumber} does not contained reviews", null, "INFO");
                }
                else
                {
                    issue.IsRead = issue.Reviews.All(r => r.IsRead);
                }

                issues.Add(issue);
            }

            if (ignoredContent != "")
            {
                Logger.Log("IGNORED ISSUES. REQUIRED FIELDS ARE EMPTY: " + ignoredContent, null, "INFO");
            }

            return issues;
        }

        /// <summary>
        /// Logs one detailed entry per ignored review, naming its empty fields; the issue number
        /// shows as "&lt;unknown&gt;" when no loaded issue matches.
        /// </summary>
        [HandleExceptions]
        private static void DumpIgnoredReviews()
        {
            foreach (var review in _ignoredReviews)
            {
                var issue = Issues.FirstOrDefault(i => i.Id == review.issue_connected_id);
                string issueNum = issue?.IssueNumber.ToString() ?? "<unknown>";
                string title = review.title;
                if (string.IsNullOrEmpty(title))
                    title = review.study_title;
                if (string.IsNullOrEmpty(title))
                    title = review.md_url;
                string emptyFields = "";
                if (string.IsNullOrEmpty(review.title))
                    emptyFields += "title, ";
                if (string.IsNullOrEmpty(review.study_title))
                    emptyFields += "study_title, ";
                if (string.IsNullOrEmpty(review.md_url))
                    emptyFields += "md_url, ";
                if (string.IsNullOrEmpty(review.small_image_url))
                    emptyFields += "small_image_url, ";
                if (string.IsNullOrEmpty(review.header_image_url))
                    emptyFields += "header_image_url, ";
                if (string.IsNullOrEmpty(review.audio_image_url))
                    emptyFields += "audio_image_url, ";
                if (review.review_number == 0)
                    emptyFields += "review_number=0, ";
                if (review.issue_connected_id == 0)
                    emptyFields += "issue_connected_id=0, ";

                Logger.Log($"Review IGNORED: Issue #{issueNum}: Review from {review.published_date}:{Environment.NewLine}\t{title}" +
                           Environment.NewLine + $"\tEMPTY FIELDS: {emptyFields}", null, "INFO");
            }
        }

        /// <summary>
        /// True when a month has passed since the newest released issue's date; e.g. "March 2021"
        /// parses to 1 March 2021, so an update is due once now is past 1 April 2021.
        /// </summary>
        private static bool IsNeedUpdateByDate()
        {
            try
            {
                var lastIssue = Issues.OrderBy(i => i.IssueNumber).LastOrDefault(i => !i.IsCommingSoon);
                // With no released issue the fallback date is long past, so an update is always
                // reported; a parse error is also treated as an update.
                var lastIssueDate = lastIssue?.IssueDate ?? "April 2000";
                var date = DateTime.ParseExact(lastIssueDate, "MMMM yyyy",
                    System.Globalization.CultureInfo.InvariantCulture);
                return date.AddMonths(1) < DateTime.Now;
            }
            catch (Exception e)
            {
                Logger.Error("IsNeedUpdateByDate error", e);
                return true;
            }
        }

        /// <summary>
        /// True when the server's last issue number on the user record is higher than the local
        /// copy; it then stores the new number and saves the user, so later calls return false for
        /// the same number.
        /// </summary>
        private static bool IsNeedUpdateByBackend()
        {
            try
            {
                var currentUser = StorageUsers.Me;
                if (currentUser == null || string.IsNullOrEmpty(currentUser?.last_issue_number))
                    return false;

                if (!int.TryParse(currentUser.last_issue_number, out int serverNumber))
                    return false;

                // An empty local number counts as new; a non-empty local value that is not a
                // number leaves this false, and a numeric one is compared, e.g. server 42 against
                // local 41 gives true.
                bool isNewNumber = string.IsNullOrEmpty(currentUser.last_issue_number_local);
                if (int.TryParse(currentUser.last_issue_number_local, out int localNumber))
                {
                    isNewNumber = serverNumber > localNumber;
                }

                if (isNewNumber)
                {
                    currentUser.last_issue_number_local = serverNumber.ToString();
                    _DB.Update(currentUser);
                }

                return isNewNumber;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a cached library for the user exists, holds enough content and
        /// needs no update; every false return, including a thrown error such as a missing token,
        /// leaves the caller to do a full download.
        /// </summary>
        [TraceCall]
        public static bool TryLoadLibraryFromDB()
        {
            try
            {
                EnsureApiEngineHasToken();

                string userEmail = StorageUsers.Me?.email;
                // Cache rows are keyed by the current user's email.
                var itemJson = LibraryAsJson.FirstOrDefault(u => u.user_email == userEmail);
                if (itemJson == null)
                {
                    Logger.Log("StorageLibrary.TryLoadLibraryFromDB: No library content was cached as json within database. Full downloading will be started.", null, "INFO");
                    return false;
                }

                //de-serialize from json
                Logger.Debug("StorageLibrary.TryLoadLibraryFromDB: has cache. De-serialize Issues and Reviews from it", null, "TRACE");
                Issues = JsonConvert.DeserializeObject<List<IssueModel>>(itemJson.issues_json);
                Reviews = JsonConvert.DeserializeObject<List<ReviewModel>>(itemJson.reviews_json);

                //additional loading
                foreach (var issue in Issues)
                {
                    // Rebuilds each issue's list of reviews from the deserialized flat list,
                    // ordered by Number.
                    issue.Reviews.AddRange(Reviews.Where(r => r.IssueId == issue.Id)
                        .OrderBy(r => r.Number));
                }
                Logger.Debug($"StorageLibrary.TryLoadLibraryFromDB: Issues - {Issues.Count}, Review - {Reviews.Count}", null, "TRACE");

                if (!IsLibraryContentLoaded())
                {
                    Logger.Log("StorageLibrary: CONTENT not loaded properly. Reload it from server again", null, "INFO");
                    return false;
                }

                //check for new content
                if (IsNeedUpdateByBackend())
                {
                    Logger.Log("Library is out of date. Library update will be started. (BACKEND Request)", null, "INFO");
                    return false;
                }
                else if (IsNeedUpdateByDate())
                {
                    Logger.Log("Library is out of date. Library update will be started. (DATE reason)", null, "INFO");
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Downloads issues and reviews, converts them and saves them to the JSON cache; when
        /// either response has no data it returns without changing anything, and any later error is
        /// rethrown as UnauthorizedAccessException wrapping the cause.
        /// </summary>
        [TraceCall]
        public static void LoadContentToStorage(IUIBridge view)
        {
            // Called outside the try, so a missing token throws its own
            // UnauthorizedAccessException without the wrapping below.
            EnsureApiEngineHasToken();

            //read from remote api
            try
            {
                var iss = Api.Instance.GetIssues(view);
                Logger.Log($"StorageLibrary.LoadContentToStorage: Api.Instance.GetIssues: {iss?.data?.issues?.Count ?? 0}", null, "INFO");
                var rev = Api.Instance.GetReviews(view);
                Logger.Log($"StorageLibrary.LoadContentToStorage: Api.Instance.GetReviews: {rev?.data?.reviews?.Count ?? 0}", null, "INFO");

                if (iss?.data == null || rev?.data == null)
                {
                    Logger.Error("Unable to load library from backend. No data.");
                    return;
                }

                //convert
                Reviews = ConvertResponseToReviewModels(rev?.data?.reviews);
                Issues = ConvertResponseToIssueModels(iss?.data?.issues);
                Logger.Log($"StorageLibrary.LoadContentToStorage: Issues - {Issues.Count}, Review - {Reviews.Count}", null, "INFO");
                if (!IsLibraryContentLoaded())
                {
                    throw new Exception("NO CONTENT OBTAINED FROM BACKEND");
                }

                //store locally
                SaveLibraryAsJson();
            }
            catch (Exception e)
            {
                Logger.Error("UNABLE TO LOAD LIBRARY", e);
                throw new UnauthorizedAccessException("NO LIBRARY CONTENT OBTAINED FROM BACKEND", e);
            }
        }

        /// <summary>
        /// Deletes the current user's cached library row; it must run while StorageUsers.Me is
        /// still set, since the row is found by email.
        /// </summary>
        [HandleExceptions]
        internal static void Logout()
        {
            string userEmail = StorageUsers.Me?.email;
            var itemJson = LibraryAsJson.FirstOrDefault(u => u.user_email == userEmail);
            if (itemJson != null)
                _DB.Delete(itemJson);
        }

        /// <summary>
        /// Updates the user's cache row with both lists serialized, or inserts a new row stamped
        /// with the current time; updated_time is set only on insert.
        /// </summary>
        [TraceCall]
        private static void SaveLibraryAsJson()
        {
            string userEmail = StorageUsers.Me?.email;
            var itemJson = LibraryAsJson.FirstOrDefault(u => u.user_email == userEmail);
            if (itemJson != null)
            {
                itemJson.issues_json = JsonConvert.SerializeObject(StorageLibrary.Issues);
                itemJson.reviews_json = JsonConvert.SerializeObject(StorageLibrary.Reviews);
                _DB.Update(itemJson);
            }
            else
            {
                itemJson = new LocalLibraryJson()
                {
                    issues_json = JsonConvert.SerializeObject(StorageLibrary.Issues),
                    reviews_json = JsonConvert.SerializeObject(StorageLibrary.Reviews),
                    updated_time = DateTime.Now,
                    user_email = userEmail
                };
                _DB.Insert(itemJson);
            }
        }

        /// <summary>
        /// Does nothing until StorageUsers reports the library as loaded; errors are logged and not
        /// thrown.
        /// </summary>
        public static void UpdateJsonLibraryInDB()
        {
            try
            {
                if (!StorageUsers.IsLibraryLoaded)
                    return;

                Logger.Log("Updating JSON library in DB", null, "INFO");

                SaveLibraryAsJson();
            }
            catch (Exception e)
            {
                Logger.Error("Unable to update json library - ", e);
            }
        }

        /// <summary>
        /// Sets IsBusy on every review and issue; UnlockImages clears it again.
        /// </summary>
        public static void LockImages(bool isLock = true)
        {
            foreach (var review in Reviews)
            {
                review.IsBusy = isLock;
            }
            foreach (var issue in Issues)
            {
                issue.IsBusy = isLock;
            }
        }

        public static void UnlockImages()
        {
            LockImages(false);
        }

        /// <summary>
        /// Counts reviews read by a free user on the user record and saves it;
        /// TryShowTrialPopupForFreeUser reads this count.
        /// </summary>
        [HandleExceptions]
        public static void TrackReviewRead()
        {
            if (!App.IsFreeUser)
                return;
            var user = StorageUsers.Me;
            if (user == null)
                return;
            user.reviews_read++;
            _DB.Update(user);
        }

        /// <summary>
        /// Once a free user has read 2 or more reviews, the counter is reset to 0 and saved before
        /// the trial popup is shown.
        /// </summary>
        [HandleExceptions]
        public static void TryShowTrialPopupForFreeUser()
        {
            if (!App.IsFreeUser)
                return;
            var user = StorageUsers.Me;
            if (user == null)
                return;
            if (user.reviews_read >= 2)
            {
                user.reviews_read = 0;
                _DB.Update(user);
                Views.PayTrialPopup.Show(false);
            }
        }

        /// <summary>
        /// Tries the default free reviews first, then a review published on or after the cutoff
        /// date in the code, taking the first after Shuffle; errors give null.
        /// </summary>
        public static ReviewModel PickupRandomOrDefaultFreeReview()
        {
            try
            {
                var defaultReview = PickupDefaultFreeReview();
                if (defaultReview != null)
                {
                    return defaultReview;
                }

                var latest = new DateTime(2019, 8, 1);
                var filtered = Reviews.Where(r => r.PublishedDate >= latest).ToList();
                filtered.Shuffle();

                return filtered.FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.Error("Unable to PickupRandomReview", e);
                return null;
            }
        }

        /// <summary>
        /// Picks a default free review by the user's remaining count: 3 or more uses the first
        /// prefix, 2 the second, 1 the third, and 0 or less returns null.
        /// </summary>
        private static ReviewModel PickupDefaultFreeReview()
        {
            try
            {
                //get number of shows according to DB 
                int nShows = StorageUsers.Me.remaining_free_reviews;
                if (nShows <= 0)
                    return null;

                string studyTitleStart = _defaultFreeReviewsStudyTitlesStart[0];
                if (nShows == 2)
                    studyTitleStart = _defaultFreeReviewsStudyTitlesStart[1];
                if (nShows == 1)
                    studyTitleStart = _defaultFreeReviewsStudyTitlesStart[2];

                var review = Reviews.FirstOrDefault(r => r.StudyTitle.StartsWith(studyTitleStart));
                // The counter is lowered before the match is checked, so a prefix with no matching
                // review still uses up one show.
                StorageUsers.SetRemainingDefaultFreeReviewsToShow(nShows - 1);

                if (review == null)
                    throw new Exception("Free review with a study title not found - " + studyTitleStart);

                Logger.Log($"DEFAULT Free Review #{nShows} found - " + review.Title, null, "INFO");
                return review;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to PickupDefaultFreeReview", e);
                return null;
            }
        }

        /// <summary>
        /// Returns the current free review's study title, cached in _freeReviewStudyTitle;
        /// forceUpdate clears the cache so the user record is read again and a new pick may be
        /// made.
        /// </summary>
        private static string CheckDBForFreeReview(bool forceUpdate = false)
        {
            if (forceUpdate)
            {
                _freeReviewStudyTitle = null;
            }

            if (!string.IsNullOrEmpty(_freeReviewStudyTitle))
                return _freeReviewStudyTitle;

            if (StorageUsers.Me == null)
                throw new Exception("User not authorized to get free review. StorageUsers.Me == null");

            _freeReviewStudyTitle = StorageUsers.Me.free_review_study_title;
            var lastUpdated = StorageUsers.Me.free_review_last_updated;
            // A stored title is kept while now is less than 6 days after its update, e.g. updated
            // on a Monday at noon it stays until Sunday at noon.
            var weekNextUpdate = lastUpdated?.AddDays(6);

            if (!string.IsNullOrEmpty(_freeReviewStudyTitle)
                && lastUpdated != null
                && DateTime.Now < weekNextUpdate)
            {
                return _freeReviewStudyTitle;
            }

            ReviewModel review = null;
            // A queued next title is used when a review with that study title exists; the queued
            // value is cleared on the user record and saved by the update below.
            if (!string.IsNullOrEmpty(StorageUsers.Me.next_free_review_study_title))
            {
                review = Reviews.FirstOrDefault(r => r.StudyTitle == StorageUsers.Me.next_free_review_study_title);
                if (review != null)
                {
                    //if shown loaded, clean it
                    StorageUsers.Me.next_free_review_study_title = null;
                }
            }

            if (review == null)
                review = PickupRandomOrDefaultFreeReview();

            if (review == null)
                return null;

            // The new pick is written to both the cache and the user record with the current time,
            // so its 6-day period starts now.
            StorageUsers.Me.free_review_study_title = _freeReviewStudyTitle = review.StudyTitle;
            StorageUsers.Me.free_review_last_updated = DateTime.Now;
            _DB.Update(StorageUsers.Me);
            return _freeReviewStudyTitle;
        }

        /// <summary>
        /// Whole days until 7 days after the last free-review update, truncated toward zero, e.g.
        /// 2.5 days ago gives 4; no record or an error gives 6.
        /// </summary>
        internal static int GetDaysTillNextFreeReview()
        {
            try
            {
                var lastUpdated = StorageUsers.Me?.free_review_last_updated;
                if (lastUpdated == null)
                    return 6;
                return (int)(lastUpdated.Value.AddDays(7) - DateTime.Now).TotalDays;
            }
            catch (Exception)
            {
                return 6;
            }
        }

        /// <summary>
        /// Reads the stored title from the user record without picking a new one; null when there
        /// is no current user.
        /// </summary>
        internal static string GetFreeReviewStudyTitle()
        {
            try
            {
                return StorageUsers.Me?.free_review_study_title;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the free review and unlocks it; when the stored title matches no loaded review a
        /// new pick is forced, and on any failure a random or default review, or a new empty
        /// ReviewModel, is returned instead of null.
        /// </summary>
        internal static ReviewModel GetFreeReview()
        {
            try
            {
                var studyTitle = CheckDBForFreeReview();
                var review = Reviews.FirstOrDefault(r => r.StudyTitle == studyTitle);

                if (review == null)
                {
                    studyTitle = CheckDBForFreeReview(true);
                    review = Reviews.FirstOrDefault(r => r.StudyTitle == studyTitle);
                }

                // The pick may already be locked (the For You list is locked before it), so it is opened.
                if (review != null)
                    review.IsLockedContent = false;

                return review ?? throw new Exception("Free Review not found");
            }
            catch (Exception e)
            {
                Logger.Log("Unable to obtain free review", e, "INFO");

                // This fallback review is neither unlocked nor stored as the user's free review.
                return PickupRandomOrDefaultFreeReview() ?? new ReviewModel();
            }
        }

        #endregion
    }
}
