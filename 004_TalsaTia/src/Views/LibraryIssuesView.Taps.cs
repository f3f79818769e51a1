/*
 * Handles taps on the library issues view. Each handler fills a target page through its static
 * InitPage or InitView and then navigates with AppShell.Goto, so the page's data is set before it
 * is shown. One static view model is shared by every instance and filled by InitView. When an
 * issue is tapped, its scroll position is saved; ReturnCollectionScrollPosition restores it later,
 * and ResetClickPosiiton clears it before the "view all" pages open.
 */
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public partial class LibraryIssuesView : ContentView
    {
        /// <summary>
        /// Static, so the handlers below read ReviewsForYou, FreeReview, LatestPodcast and
        /// YearIssues from this one shared object.
        /// </summary>
        public static LibraryIssuesTabViewModel ViewModel { get; } = new LibraryIssuesTabViewModel();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void InitView()
        {
            Logger.Log($"DownloadAppContent: LibraryIssuesView.InitView() START", level: "INFO");
            ViewModel.IsBusy = true;
            // The subscription state is checked before Init builds the view model's content, while
            // IsBusy is true.
            TalsaTia.Models.StorageSubscriptions.EnsureSubscriptionChecked();
            ViewModel.Init();
            ViewModel.IsBusy = false;
            Logger.Log($"DownloadAppContent: LibraryIssuesView.InitView() DONE", level: "INFO");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ReturnCollectionScrollPosition()
        {
            if (_lastCollectionView is null)
                return;

            // Both 0 and the -1 set by ResetClickPosiiton skip scrolling, so scrolling only
            // happens for a saved index of 1 or more.
            if (_lastIndexInCollection > 0)
            {
                _lastCollectionView?.ScrollTo(_lastIndexInCollection, -1, ScrollToPosition.MakeVisible, false);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ResetClickPosiiton()
        {
            // With the collection reference cleared, ReturnCollectionScrollPosition returns early
            // until a new position is saved.
            _lastCollectionView = null;
            if (Instance != null)
                Instance._lastIndexInCollection = -1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ViewAllReviews(Label label, string additionalTitle = "")
        {
            // Free users get no action from the "for you" view-all label.
            if (label == _viewAllReviewsForYou && TalsaTia.Models.StorageUsers.IsFreeUser)
                return;

            // If the label's BindingContext is not an IEnumerable<object>, collection is null and
            // is still passed on.
            var collection = label.BindingContext as System.Collections.Generic.IEnumerable<object>;
            string title = label?.ClassId;
            // The title is additionalTitle prefixed to the label's ClassId, so the default ""
            // leaves the ClassId unchanged.
            title = additionalTitle + title;

            ResetClickPosiiton();
            LibraryViewAllPage.InitPage(title, collection); 
            AppShell.Goto<LibraryViewAllPage>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ViewAllForYouTapped(object sender, EventArgs e)
        {
            ResetClickPosiiton();
            LibraryViewForYouPage.InitPage(ViewModel.ReviewsForYou);
            AppShell.Goto<LibraryViewForYouPage>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ViewAllPodcastsTapped(object sender, EventArgs e)
        {
            LibraryPodcastsPage.InitView();
            AppShell.Goto<LibraryPodcastsPage>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IssueTapped(object sender, EventArgs e)
        {
            Models.IssueModel issueModel = (sender as BindableObject).BindingContext as Models.IssueModel;

            // Coming-soon issues are ignored, and no click position is saved for them.
            if (issueModel?.IsCommingSoon == true)
                return;

            SaveClickPosiiton(issueModel, sender);

            IssuePage.InitPage(issueModel);

            AppShell.Goto<IssuePage>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ReviewOfTheDayTapped(object sender, EventArgs e)
        {
            Models.ReviewModel review = (sender as BindableObject).BindingContext as Models.ReviewModel;

            bool initResult = ReadReviewPage.InitPage(review, true, true, true);
            // Navigation happens only when InitPage reports success.
            if (!initResult)
                return;

            AppShell.Goto<ReadReviewPage>("//main");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void FreeReviewTapped(object sender, EventArgs e)
        {
            // Unlike ReviewOfTheDayTapped, the InitPage result is not checked before navigating.
            ReadReviewPage.InitPage(ViewModel.FreeReview, false, true, false);
            AppShell.Goto<ReadReviewPage>("//main");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void LatestPodcastTapped(object sender, EventArgs e)
        {
            if (ViewModel.LatestPodcast == null)
                return;

            PodcastPage.InitPage(ViewModel.LatestPodcast, false);
            AppShell.Goto<PodcastPage>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void LoadMoreTapped(object sender, EventArgs e)
        {
            var lastYear = ViewModel.YearIssues.LastOrDefault();

            if (lastYear is null)
                return;

            // A Year that does not parse as an integer stops the load.
            if (!int.TryParse(lastYear.Year, out int currentYear))
                return;

            int nextYear = --currentYear;

            // Example: if the last loaded year is "2018", then 2017 is loaded next; if it is
            // "2017", nextYear is 2016 and nothing is loaded.
            if (nextYear < 2017)
                return;

            // The next year's issues are loaded inside the callback passed to ScrollToBottom, not
            // right away.
            LibraryRootPage.ScrollToBottom(() =>
            {
                ViewModel.LoadIssuesByYear(nextYear);
            });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ReferralBannerTapped(object sender, EventArgs e)
        {
            TalsaTia.Views.ReferralProgramPage.InitPage();
            AppShell.Goto<TalsaTia.Views.ReferralProgramPage>();
            AC.TrackClickOnReferralBanner();
        }
    }
}
