/*
 * Backs a library tab of issues and reviews, exposing bindable state that raises a change
 * notification only when a value actually changes. Init is the entry point: it fills the "for you"
 * reviews, then branches on whether the user is free to schedule a local notification and either a
 * free-review countdown or a next-issue countdown. It then refreshes the membership flags, the
 * latest podcast and the per-year issue lists. Data comes from static storage classes; the view
 * model keeps only the resulting collections and display strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class LibraryIssuesTabViewModel : ViewModelBase
    {
        private ReviewModel freeReview;
        private bool isLoadMoreVisible;
        private bool isLoaded;
        private bool isReferralBannerVisible;
        private int daysToGo;
        private string nextIssueTitle;
        private string nextIssueMonth;

        /// <summary>
        /// UpdateForYouReviews replaces this collection wholesale, so the setter fires one
        /// notification for the new collection rather than one per item.
        /// </summary>
        public ObservableCollection<ReviewModel> ReviewsForYou
        {
            get => reviewsForYou;
            set
            {
                if (Equals(reviewsForYou, value))
                {
                    return;
                }

                reviewsForYou = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<YearIssuesModel> YearIssues
        {
            get => yearIssues;
            set
            {
                if (Equals(yearIssues, value))
                {
                    return;
                }

                yearIssues = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Filled only on the free-user path of Init.
        /// </summary>
        public ReviewModel FreeReview
        {
            get => freeReview;
            set
            {
                if (Equals(freeReview, value))
                {
                    return;
                }

                freeReview = value;
                OnPropertyChanged();
            }
        }

        public PodcastModel LatestPodcast
        {
            get => latestPodcast;
            set
            {
                if (Equals(latestPodcast, value))
                {
                    return;
                }

                latestPodcast = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Every LoadIssuesByYear call writes this, so it reflects only the most recently loaded
        /// year.
        /// </summary>
        public bool IsLoadMoreVisible
        {
            get => isLoadMoreVisible;
            set
            {
                if (isLoadMoreVisible == value)
                {
                    return;
                }

                isLoadMoreVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Has no backing field or notification of its own; SetFreeOrPaidMembershipUI raises the
        /// change events for this pair of properties.
        /// </summary>
        public bool IsFreeUser => StorageUsers.IsFreeUser;

        public bool IsNotFreeUser => !StorageUsers.IsFreeUser;

        public bool IsLoaded
        {
            get => isLoaded;
            set
            {
                if (isLoaded == value)
                {
                    return;
                }

                isLoaded = value;
                OnPropertyChanged();
            }
        }

        public bool IsReferralBannerVisible
        {
            get => isReferralBannerVisible;
            set
            {
                if (isReferralBannerVisible == value)
                {
                    return;
                }

                isReferralBannerVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also announces DayToGoSubtitle because that text is derived from this value; without it
        /// the subtitle would stay stale in the UI.
        /// </summary>
        public int DaysToGo
        {
            get => daysToGo;
            set
            {
                if (daysToGo == value)
                {
                    return;
                }

                daysToGo = value;
                OnPropertyChanged("DayToGoSubtitle");
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Singular for zero or one, e.g. 1 gives "DAY TO GO!" and 5 gives "DAYS TO GO!".
        /// </summary>
        public string DayToGoSubtitle => DaysToGo <= 1 ? "DAY TO GO!" : "DAYS TO GO!";

        public string NextIssueTitle
        {
            get => nextIssueTitle;
            set
            {
                if (string.Equals(nextIssueTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                nextIssueTitle = value;
                OnPropertyChanged();
            }
        }

        public string NextIssueMonth
        {
            get => nextIssueMonth;
            set
            {
                if (string.Equals(nextIssueMonth, value, StringComparison.Ordinal))
                {
                    return;
                }

                nextIssueMonth = value;
                OnPropertyChanged();
            }
        }

        public string DaysTillNextReview
        {
            get => daysTillNextReview;
            set
            {
                if (string.Equals(daysTillNextReview, value, StringComparison.Ordinal))
                {
                    return;
                }

                daysTillNextReview = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The collections start empty and non-null so bindings and YearIssues.Clear work before
        /// Init runs.
        /// </summary>
        private ObservableCollection<ReviewModel> reviewsForYou = new ObservableCollection<ReviewModel>();
        private ObservableCollection<YearIssuesModel> yearIssues = new ObservableCollection<YearIssuesModel>();
        private PodcastModel latestPodcast = new PodcastModel();
        /// <summary>
        /// Shown until SetupDaysTillNextFreeReview overwrites it for free users.
        /// </summary>
        private string daysTillNextReview = "5 days till next free review!";

        public LibraryIssuesTabViewModel()
        {
            // Gives the podcast card an image and empty text before SetLatestPodcast reads
            // storage.
            LatestPodcast = new PodcastModel
            {
                Title = "",
                Description = "",
                Image = "podcast_logo"
            };
        }

        #region -----IInit implementation-----

        [HandleExceptions]
        public void Init()
        {
            // Must run before SetFreeOrPaidMembershipUI, which applies locked state to the
            // ReviewsForYou collection created here.
            UpdateForYouReviews();

            // Stays 0 for free users; only the paid branch computes it via SetupCountdown.
            int nextIssueNumber = 0;

            if (App.IsFreeUser)
            {
                LocalPushNotificationsService.Instance.OnNextFreeReview_SetupLocalNotification();
            }
            else
            {
                SetupCountdown(out nextIssueNumber);
                LocalPushNotificationsService.Instance.OnNewIssue_SetupLocalNotification(nextIssueNumber);
            }

            if (App.IsFreeUser)
            {
                SetupDaysTillNextFreeReview();

                // Setup reviews
                FreeReview = StorageLibrary.GetFreeReview();
                // On this path free users always get the banner, while paid users get it only when
                // the referral programme flag is set.
                IsReferralBannerVisible = true;
            }
            else
            {
                IsReferralBannerVisible = StorageUsers.IsReferralProgamActive;
            }

            SetFreeOrPaidMembershipUI();
            SetLatestPodcast();

            // Cleared first because LoadIssuesByYear appends; calling Init again would otherwise
            // duplicate years.
            YearIssues.Clear();


            // iOS starts with the current year only and relies on later LoadIssuesByYear calls for
            // older years; other platforms load every year at once.
            if (App.IsiOS)
            {
                LoadIssuesByYear(DateTime.Now.Year);
            }
            else
            {
                LoadAllIssues();
            }
        }

        [HandleExceptionsAlert(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void LoadAllIssues()
        {
            // Walks from the current year down to 2017 inclusive, so the final call is for 2017
            // and leaves IsLoadMoreVisible false.
            for (int year = DateTime.Now.Year; year >= 2017; year--)
            {
                LoadIssuesByYear(year);
            }
        }
        
        [HandleExceptionsAlert(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void LoadIssuesByYear(int year)
        {
            // The year is passed to storage as a string, e.g. 2024 becomes "2024".
            List<IssueModel> issues = StorageLibrary.GetIssuesByYear(year.ToString());

            YearIssues.Add(new YearIssuesModel
            {
                Year = year.ToString(),
                Issues = issues
            });

            // Cannot be displayed for a minimum year
            IsLoadMoreVisible = year > 2017;
        }

        [HandleExceptionsAlert(true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetLatestPodcast()
        {
            // Assigns on the main thread because LatestPodcast raises a change notification bound
            // to the UI; any exception inside the lambda is swallowed.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // The cached value is tried first, and storage is queried only when that is
                    // null.
                    LatestPodcast = StoragePodcasts.LatestPodcast;

                    if (LatestPodcast == null)
                    {
                        LatestPodcast = StoragePodcasts.GetLatestPodcast() ?? LatestPodcast;
                    }
                }
                catch
                {
                    // ignored
                }
            });
        }

        [HandleExceptions]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetupDaysTillNextFreeReview()
        {
            int daysTillNextFreeReview = StorageLibrary.GetDaysTillNextFreeReview();

            // Values of zero or below, and exactly 7, are shown as 6, so 7 displays "6 days till
            // next free review!", while 1 displays "1 day till next free review!".
            if (daysTillNextFreeReview <= 0 || daysTillNextFreeReview == 7)
            {
                daysTillNextFreeReview = 6;
            }

            string day = daysTillNextFreeReview == 1 ? "day" : "days";

            DaysTillNextReview = $"{daysTillNextFreeReview} {day} till next free review!";
        }

        #endregion

        #region CombinedCountdown

        private void SetupCountdown(out int nextIssueNumber)
        {
            DateTime now = DateTime.Now;
            DateTime firstOfNextMonth = new DateTime(now.Year, now.Month, 1).AddMonths(1);
            // Counts whole days until midnight on the first of next month, plus one for today.
            // E.g. at 10:00 on 31 March the gap is about 0.58 days, which truncates to 0, so
            // DaysToGo is 1.
            DaysToGo = (int)(firstOfNextMonth - now).TotalDays + 1;

            DateTime startDate = new DateTime(2017, 12, 1);
            // Counts months since December 2017, offset so that December 2017 is issue 2. E.g.
            // March 2024 gives (2024-2017)*12 + 3 + 2 - 12 = 77.
            int issueNumberThisMonth = (now.Year - startDate.Year) * 12 + now.Month + 2 - startDate.Month;
            nextIssueNumber = issueNumberThisMonth;

            NextIssueTitle = $"Issue {nextIssueNumber}";

            // Invariant culture keeps the month name in English whatever the device locale, e.g.
            // "1ST APRIL" after upper-casing.
            NextIssueMonth = $"1st {firstOfNextMonth.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture)}".ToUpperInvariant();
        }

        #endregion

        /// <summary>
        /// The random flag is passed straight to storage, and the collection is rebuilt so the
        /// setter notifies once.
        /// </summary>
        public void UpdateForYouReviews(bool random = false)
        {
            ReviewsForYou = new ObservableCollection<ReviewModel>(StorageLibrary.GetForYouReviews(random));
        }

        public void SetFreeOrPaidMembershipUI()
        {
            OnPropertyChanged(nameof(IsFreeUser));
            OnPropertyChanged(nameof(IsNotFreeUser));

            // Works on whatever ReviewsForYou holds at the time, so it must follow
            // UpdateForYouReviews to lock the current reviews.
            StorageLibrary.SetLockedStateForReviews(ReviewsForYou);
        }
    }
}
