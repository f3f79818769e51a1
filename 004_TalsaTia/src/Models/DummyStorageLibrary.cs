/*
 * Holds a sample catalogue of issues and reviews in static in-memory lists, built once by the
 * static constructor. It answers searches, download and favourite listings, year filters and
 * next/previous review navigation from those lists. The constructor fills the issues and numbers
 * them, then fills the master review list. It then gives every issue its own shuffled set of new
 * ReviewModel objects built from that master list, and finally applies the current membership lock
 * flag. Later queries read either the per-issue review lists or the master list, so a lock change
 * must go through OnMembershipPlanUpdated to reach both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalsaTia.Models
{
    public static class DummyStorageLibrary
    {
        /// <summary>
        /// The static constructor replaces this list. After type initialization it holds the 27
        /// sample issues, newest first, until a caller assigns another list through the public
        /// setter.
        /// </summary>
        public static List<IssueModel> Issues { get; set; } = new List<IssueModel>();
        /// <summary>
        /// The master review list. Unlike Issues, it keeps its initializer's list and the static
        /// constructor appends to it. Each issue's Reviews holds distinct ReviewModel objects
        /// constructed from these entries, not the entries themselves.
        /// </summary>
        public static List<ReviewModel> DummyReviews { get; set; } = new List<ReviewModel>();

        /// <summary>
        /// Runs once, before the class is first used. The steps depend on their order. Issue Ids
        /// must be set before the per-issue review lists are built, because GetDummyReviewsCopy
        /// receives each issue's Id. The lock pass comes last so it reaches every review already
        /// built.
        /// </summary>
        static DummyStorageLibrary()
        {
            // Entries are listed newest first, and the Id loop below relies on that order.
            Issues = new List<IssueModel>
            {
                new IssueModel
                {
                    Title = "Issue 27",
                    Month = "February",
                    ImageUrl = "issue27.png",
                    HeaderImageUrl = "issue27large",
                    Year = "2020",
                    IsFavorite = true,
                    IsTextDownloaded = true,
                },
                new IssueModel
                {
                    Title = "Issue 26",
                    Month = "January",
                    ImageUrl = "issue26.png",
                    HeaderImageUrl = "issue26large",
                    Year = "2020",
                    IsFavorite = true,
                    IsAudioDownloaded = true,
                },
                new IssueModel
                {
                    Title = "Issue 25",
                    Month = "December",
                    ImageUrl = "issue25.png",
                    HeaderImageUrl = "issue27large",
                    Year = "2019",
                    IsAudioDownloaded = true,
                    IsTextDownloaded = true,
                    IsQuizzPassed = true,
                },
                new IssueModel
                {
                    Title = "Issue 24",
                    Month = "November",
                    ImageUrl = "issue24.png",
                    HeaderImageUrl = "issue26large",
                    Year = "2019",
                    IsAudioDownloaded = true,
                },
                new IssueModel
                {
                    Title = "Issue 23",
                    Month = "October",
                    ImageUrl = "issue26.png",
                    HeaderImageUrl = "issue27large",
                    Year = "2019",
                    IsAudioDownloaded = true,
                    IsQuizzPassed = true,
                },
                new IssueModel
                {
                    Title = "Issue 22",
                    Month = "September",
                    ImageUrl = "issue27.png",
                    HeaderImageUrl = "issue26large",
                    Year = "2019",
                    IsAudioDownloaded = true,
                    IsQuizzPassed = true,
                },
                new IssueModel
                {
                    Title = "Issue 21",
                    Month = "August",
                    ImageUrl = "issue25.png",
                    HeaderImageUrl = "issue27large",
                    Year = "2019",
                    IsAudioDownloaded = true,
                },
                new IssueModel
                {
                    Title = "Issue 20",
                    Month = "July",
                    ImageUrl = "issue24.png",
                    HeaderImageUrl = "issue26large",
                    Year = "2019",
                    IsAudioDownloaded = true,
                },
                new IssueModel
                {
                    Title = "Issue 19",
                    Month = "June",
                    ImageUrl = "issue26.png",
                    HeaderImageUrl = "issue27large",
                    Year = "2019",
                },
                new IssueModel
                {
                    Title = "Issue 18",
                    Month = "May",
                    ImageUrl = "issue27.png",
                    HeaderImageUrl = "issue26large",
                    Year = "2019",
                },
                new IssueModel
                {
                    Title = "Issue 17",
                    Month = "April",
                    ImageUrl = "issue24.png",
                    HeaderImageUrl = "issue27large",
                    Year = "2019",
                },
                new IssueModel
                {
                    Title = "Issue 16",
                    Month = "March",
                    ImageUrl = "issue25.png",
                    HeaderImageUrl = "issue26large",
                    Year = "2019",
                },
                new IssueModel
                {
                    Title = "Issue 15",
                    Month = "February",
                    ImageUrl = "issue26.png",
                    HeaderImageUrl = "issue27large",
                    Year = "2019",
                },
                new IssueModel
                {
                    Title = "Issue 14",
                    Month = "January",
                    ImageUrl = "issue27.png",
                    HeaderImageUrl = "issue26large",
                    Year = "2019",
                },
                new IssueModel
                {
                    Title = "Issue 13",
                    Month = "December",
                    ImageUrl = "issue13.png",
                    Year = "2018",
                    IsQuizzPassed = true
                },
                new IssueModel
                {
                    Title = "Issue 12",
                    Month = "November",
                    ImageUrl = "issue12.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 11",
                    Month = "October",
                    ImageUrl = "issue26.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 10",
                    Month = "September",
                    ImageUrl = "issue27.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 9",
                    Month = "August",
                    ImageUrl = "issue25.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 8",
                    Month = "July",
                    ImageUrl = "issue24.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 7",
                    Month = "June",
                    ImageUrl = "issue26.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 6",
                    Month = "May",
                    ImageUrl = "issue27.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 5",
                    Month = "April",
                    ImageUrl = "issue24.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 4",
                    Month = "March",
                    ImageUrl = "issue25.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 3",
                    Month = "February",
                    ImageUrl = "issue12.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 2",
                    Month = "January",
                    ImageUrl = "issue13.png",
                    Year = "2018",
                },
                new IssueModel
                {
                    Title = "Issue 1",
                    Month = "December",
                    ImageUrl = "issue1.png",
                    Year = "2017",
                },
            };

            // Numbers the issues downward from 27 in list order. The first entry (Issue 27) gets
            // 27, the second gets 26, and the 27th entry (Issue 1) gets 1. An added entry without
            // a higher starting value would shift every Id and give the last entry 0.
            var id = 27;
            foreach (var issue in Issues)
                issue.Id = id--;

            // Each master entry has a single lowercase Categories tag, which SearchByCategory
            // compares exactly.
            DummyReviews.Add(new ReviewModel
            {
                Title = "Effect of Marathon Running on Knee Damage",
                StudyTitle = "Can marathon running improve knee damage of middle - aged adults ? A prospective cohort study",
                ImageUrl = "for_you1.png",
                Author = "Dr Jamie Fenwick",
                Categories = "knee"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Isometric vs Isotonic Exercise for Hip Pain",
                StudyTitle = "Isometric versus isotonic exercise for greater trochanteric pain syndrome: a randomised controlled pilot study",
                ImageUrl = "for_you2.png",
                Author = "Sam Whitlow",
                Categories = "shoulder"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Concussion Prevention, Assessment and Treatment",
                StudyTitle = "Adapting the Dynamic, Recursive Model of Sport Injury to Concussion: An Individualized Approach to Concussion Prevention, Detection, Assessment, and Treatment",
                ImageUrl = "for_you3.png",
                Author = "Chris Ardent",
                Categories = "neck"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Cognitive Functional Therapy for Chronic LBP",
                StudyTitle = "Cognitive Functional Therapy Compared with a Group - based Exercise and Education. Intervention for Chronic Low Back Pain: A Multicentre Randomised Controlled Trial",
                ImageUrl = "for_you1.png",
                Author = "Lee Harlow",
                Categories = "ankle"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Diagnosis and Management of SIJ Pain",
                StudyTitle = "Changing the Narrative in Diagnosis and Management of Pain in the Sacroiliac Joint Area",
                ImageUrl = "for_you4.png",
                Author = "Pat Quillon",
                Categories = "surgery"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Family History of Pain and Risk of Pain in Children",
                StudyTitle = "Family History of Pain and Risk of Musculoskeletal Pain in Children and Adolescents: A Systematic Review and Meta - analysis",
                ImageUrl = "for_you3.png",
                Author = "Dr Jo Merriden",
                Categories = "spine"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Exercise for Patellofemoral Pain",
                StudyTitle = "Patellofemoral pain: One year result of a randomized trial comparing hip exercise, knee exercise, or free activity",
                ImageUrl = "for_you2.png",
                Author = "Max Ellory",
                Categories = "knee"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Predicting Long-term Improvements in Pain + Function",
                StudyTitle = "Adapting the Dynamic, Recursive Model of Sport Injury to Concussion: An Individualized Approach to Concussion Prevention, Detection, Assessment, and Treatment",
                ImageUrl = "for_you3.png",
                Author = "Dr Jamie Fenwick",
                Categories = "shoulder"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "NSAIDs and Soft Tissue Healing",
                StudyTitle = "Cognitive Functional Therapy Compared with a Group - based Exercise and Education. Intervention for Chronic Low Back Pain: A Multicentre Randomised Controlled Trial",
                ImageUrl = "for_you1.png",
                Author = "Dale Brisco",
                Categories = "neck"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Early Mobilisation after Rotator Cuff Repair",
                StudyTitle = "Changing the Narrative in Diagnosis and Management of Pain in the Sacroiliac Joint Area",
                ImageUrl = "for_you4.png",
                Author = "Nick Tarrant",
                Categories = "ankle"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Manual Therapy for Headaches",
                StudyTitle = "Family History of Pain and Risk of Musculoskeletal Pain in Children and Adolescents: A Systematic Review and Meta - analysis",
                ImageUrl = "for_you3.png",
                Author = "Ria Delman",
                Categories = "surgery"
            });
            DummyReviews.Add(new ReviewModel
            {
                Title = "Exercise Selection after Total Knee Arthroplasty",
                StudyTitle = "Meniscus Injuries: A Review of Rehabilitation and Return to Play",
                ImageUrl = "for_you2.png",
                Author = "Dr Ray Ostend",
                Categories = "spine"
            });

            // Gives the master entries IssueIds by position: index 0 gets 11 and index 11 gets 22.
            // These values stay on the master list, because each per-issue review is constructed
            // with its own issue's Id instead.
            for (var i = 0; i < DummyReviews.Count; i++) // set 11 starting Id
                DummyReviews[i].IssueId = i + 11;

            // Each issue gets its own list of new ReviewModel objects, one per master entry, in an
            // independent random order. Two issues therefore usually list the same reviews in
            // different orders.
            foreach (var issue in Issues)
                issue.Reviews = GetDummyReviewsCopy(issue.Id);

            // GetDummyReviewsCopy already passed the same flag to each constructor. This pass also
            // writes the flag onto the master list.
            OnMembershipPlanUpdated();
        }

        /// <summary>
        /// Reads StorageUsers.IsFreeUser once and writes it as IsLockedContent onto every review of
        /// every issue and onto every master entry. Call it after the membership plan changes.
        /// Reviews built later by GetDummyReviewsCopy read the flag themselves.
        /// </summary>
        public static void OnMembershipPlanUpdated()
        {
            var isLocked = StorageUsers.IsFreeUser; // if so, reviews will be locked
            foreach (var issue in Issues)
            {
                foreach (var review in issue.Reviews)
                    review.IsLockedContent = isLocked;
            }

            foreach (var review in DummyReviews)
                review.IsLockedContent = isLocked;
        }

        /// <summary>
        /// Uses an exact, case-sensitive match on the category tag: "knee" matches two master
        /// entries and "Knee" matches none. It returns the master entries themselves, not per-issue
        /// reviews, and an empty list when nothing matches.
        /// </summary>
        internal static List<ReviewModel> SearchByCategory(string category)
        {
            return DummyReviews.Where(r => r.Categories == category).ToList();
        }
        /// <summary>
        /// Does a case-insensitive substring search, under the current culture, over Title and then
        /// StudyTitle of the master entries. For example, "pain" matches "Exercise for
        /// Patellofemoral Pain" through its title. An empty searchText matches every entry because
        /// IndexOf returns 0 for it, and a null one makes IndexOf throw.
        /// </summary>
        public static List<ReviewModel> Search(string searchText)
        {
            bool IsMatch(ReviewModel r)
            {
                if (r.Title.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return true;
                if (r.StudyTitle.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return true;
                return false;
            }

            return DummyReviews.Where(r => IsMatch(r)).ToList(); // use text search
        }

        /// <summary>
        /// Builds a fresh list holding one new ReviewModel per master entry, passing the target
        /// issue Id and the current lock flag to the constructor. It then shuffles the list by
        /// sorting on a new Guid per element. With no Id it uses the first issue in Issues, which
        /// is Id 27 in the sample data; an empty Issues list makes First throw.
        /// </summary>
        public static List<ReviewModel> GetDummyReviewsCopy(int? issueId = null)
        {
            var isLocked = StorageUsers.IsFreeUser;

            if (!issueId.HasValue)
                issueId = Issues.First().Id; // first always
            return DummyReviews.Select(r => new ReviewModel(r, issueId, isLocked)).OrderBy(r => Guid.NewGuid()).ToList();
        }

        /// <summary>
        /// Collects the downloaded items for one channel. It lists issues whose text or audio flag
        /// is set, then matching reviews from every issue's own list, then the first master entry,
        /// which is appended whatever its flags. The cast to LibraryItem types the list so reviews
        /// can be added after issues. An empty master list makes First throw.
        /// </summary>
        internal static IEnumerable<LibraryItem> GetDownloads(bool isText)
        {
            var items = isText 
                ? Issues.Where(i => i.IsTextDownloaded).Select(i => (LibraryItem)i).ToList()
                : Issues.Where(i => i.IsAudioDownloaded).Select(i => (LibraryItem)i).ToList();

            var revs = isText
                ? Issues.SelectMany(i => i.Reviews).Where(r => r.IsTextDownloaded)
                : Issues.SelectMany(i => i.Reviews).Where(r => r.IsAudioDownloaded);
            items.AddRange(revs);

            items.Add(DummyReviews.First());
            return items;
        }

        /// <summary>
        /// Works like GetDownloads but keys on IsFavorite. Favourite issues come first (Issues 27
        /// and 26 with the sample flags), then favourite reviews from every issue's list, then the
        /// first master entry, which is appended whether or not it is a favourite.
        /// </summary>
        internal static List<LibraryItem> GetFavorites()
        {
            var favs = Issues.Where(i => i.IsFavorite).Select(i => (LibraryItem)i).ToList();

            var revs = Issues.SelectMany(i => i.Reviews).Where(r => r.IsFavorite);
            favs.AddRange(revs);

            favs.Add(DummyReviews.First());
            return favs;
        }

        /// <summary>
        /// Compares the argument with IssueModel.Year, which is computed from PublishedDate and
        /// falls back to the current year. The comparison is an exact string match against that
        /// four-digit text.
        /// </summary>
        public static List<IssueModel> GetIssuesByYear(string year)
        {
            return Issues.Where(i => i.Year == year).ToList();
        }

        /// <summary>
        /// Finds a review's neighbour inside its owning issue's Reviews list, following that list's
        /// shuffled order. It returns null when the issue is not found, when no review in the list
        /// has the same Id, or when the step would leave the list.
        /// </summary>
        private static ReviewModel GetNextOrPrevReview(ReviewModel review, bool isNext)
        {
            // if review was part of issue but not anymore, library for example
            var issue = StorageLibrary.GetIssue(review);
            if (issue == null)
                return null;

            // get current review index
            var cur = issue.Reviews.FirstOrDefault(r => r.Id == review.Id);
            // Matching is by Id, so an equal-Id object held somewhere else still locates the entry
            // in this issue. When Ids are duplicated, the first match wins.
            if (cur == null)
                return null;
            // cur was taken from this same list, so its index is normally found. The negative
            // check keeps Reviews[i] from being read at a negative position.
            var index = issue.Reviews.IndexOf(cur);
            if (index < 0)
                return null;

            // get next review index
            int i = index + (isNext ? 1 : -1);
            // With 12 reviews, stepping next from index 11 gives i = 12, which equals Count, so
            // the method returns null. Stepping back from index 0 gives -1, which also returns
            // null.
            if (isNext && issue.Reviews.Count == i)
                return null;
            if (!isNext && i < 0)
                return null;

            return issue.Reviews[i];
        }

        /// <summary>
        /// Returns null at the last review of the issue; GetPrevReview returns null at the first.
        /// </summary>
        public static ReviewModel GetNextReview(ReviewModel review)
        {
            return GetNextOrPrevReview(review, true);
        }

        public static ReviewModel GetPrevReview(ReviewModel review)
        {
            return GetNextOrPrevReview(review, false);
        }
    }
}
