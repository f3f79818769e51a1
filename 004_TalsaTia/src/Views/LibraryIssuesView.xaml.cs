using FFImageLoading.Svg.Forms;
using MethodBoundaryAspect.Fody.Attributes;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryIssuesView : ContentView
    {
        public LibraryIssuesView()
        {
            InitializeComponent();
            _reviewsForYou.ItemTemplate = new DataTemplate(LoadIssueTemplate);
            BindableLayout.SetItemTemplate(_yearIssues, new DataTemplate(CreateYearlyIssuesTemplate));
            BindingContext = ViewModel;
            Instance = this;
        }

		public static LibraryIssuesView Instance;
		private int _lastIndexInCollection;
		private static CollectionView _lastCollectionView;

		private double _width;
		private double _height;

		public void OnOrientationChanged(double width, double height)
        {
            // Margins are only adapted on tablets; on phones the XAML margins are left as they
            // are.
            if (Device.Idiom != TargetIdiom.Tablet)
            {
                return;
            }

            // Layout passes can report the same size many times; margins are only reapplied when
            // the width or height actually changes.
            if (_width != width || _height != height)
            {
                _width = width;
                _height = height;

                // Width greater than height is treated as landscape, which gets the wider side
                // margins; a square size takes the portrait margins.
                if (width > height)
                {
                    Sizing.SetMargin(_freeReviewPanel, "250,0,250,0");
                }
                else
                {
                    Sizing.SetMargin(_freeReviewPanel, "130,0,130,0");
                }
            }
        }

#if REPEATED_PIECE // repeats of InitView, ReturnCollectionScrollPosition, ResetClickPosiiton and ViewAllReviews (LibraryIssuesView.Taps.cs, kept), written against types this project does not have
        [TraceCall]
        public static void LoadLibraryToUI()
        {
            int i;

            // show real data
            try
            {
                // The first three children of the linked view are the three library lists, each
                // bound to the collection with the same index.
                for (i = 0; i < 3; i ++)
                {
                    CollectionView cv = _linkedLibraryView.Children[i] as CollectionView;
                    // ItemsSource is cleared before rebinding so the view reloads even when the
                    // same collection instance is assigned again.
                    cv.ItemsSource = null;
                    cv.BindingContext = MyCustomCollection<LibraryItem>.Instance[i];
                    cv.ItemsSource = MyCustomCollection<LibraryItem>.Instance[i];
                    View parentView = cv.Parent as View;
                    // The parent section becomes visible only after its list has been bound, so an
                    // empty section is not shown before data arrives.
                    parentView.IsVisible = true;
                }
            }
            catch
            {
            }

            // Children 3 and 4 are only made visible here, not rebound, and each is tried
            // separately so one missing section does not hide the other.
            try
            {
                CollectionView cv = _linkedLibraryView.Children[3] as CollectionView;
                cv.Parent.GatParent<VisualElement>().IsVisible = true;
            }
            catch
            {
                ;
            }

            try
            {
                CollectionView cv = _linkedLibraryView.Children[4] as CollectionView;
                cv.Parent.GatParent<VisualElement>().IsVisible = true;
            }
            catch
            {
                ;
            }

            try
            {
                _linkedLibraryView.GatParent<StackLayout>().ApplyLinkedViweTitle(PNShared.SelectedStudy.segment_name);
            }
            catch
            {
                ;
            }
        }

        [HandleExceptions]
        public void ScrollBackToItem()
        {
            // No position is restored unless a tap recorded both a list and an index within it.
            if (_lastCollectionView == null
                || _lastIndexInCollection < 0)
            {
                return;
            }

            MyCustomCollection<LibraryItem> collectionInstance = _lastCollectionView.ItemsSource as MyCustomCollection<LibraryItem>;
            if (collectionInstance == null)
            {
                return;
            }

            collectionInstance.PropertyChanged(null);
        }

        [HandleExceptions]
        public static void ResetHorizontalScroll()
        {
            // Each child's list is reset, and the outer view is scrolled back to its origin
            // without animation.
            for (var k = 0; k < _linkedLibraryView.Children.Count; k++)
            {
                (_linkedLibraryView.Children[k] as CollectionView).ItemsSource.GetNativeLibResetIndx();
                _linkedLibraryView.ScrollToAsync(0, 0, false);
            }
        }

        #region VIEW ALL : PAGE LOADS

        /// <summary>
        /// Press link under data
        /// </summary>
        /// <param name="label"></param>
        /// <param name="additionalTitle"></param>
        [HandleExceptions]
        private void OnViewAllTapped(Label label, string additionalTitle = "")
        {
            ResetClickPosiiton();

            switch (label.FindByName<Label>("_title").Text)
            {
                case "Featured ":
                    App.RootNavigation.PushAsync(new LibraryViewAllDisplayPage(
                        ViewModel.DisplayPagerLoadsPending,
                        MyCustomCollection<LibraryItem>.Instance[1],
                        label.FindByName<Label>("_title").Text + additionalTitle,
                        2));
                    break;
                default:
                    App.Alert("Under construction");
                    break;
            }
        }
        #endregion
#endif

        public static void UpdateForYouReviews()
        {
            Device.BeginInvokeOnMainThread(() => ViewModel.UpdateForYouReviews(false));
        }

        /// <summary>
        /// Press lik under data
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ViewAllYearlyIssues_Tapped(object sender, EventArgs e)
        {
            var label = sender as Label;
            // The section heading text is read here but not passed on; the title suffix is fixed
            // as "Issues ".
            string additionalTitle = (((label.Parent as Layout<View>).Children[0] as Label).Text); // flex

            ViewAllReviews(label, "Issues ");
        }

#if REPEATED_PIECE // repeats of ViewAllForYouTapped, ViewAllPodcastsTapped (written against types this project does not have) and ResetClickPosiiton, all kept in LibraryIssuesView.Taps.cs
        [HandleExceptionsAlert(false)]
        private async void ViewAllForYouReviews_Tapped(object sender, EventArgs e)
        {
            await App.RootNavigation.PushAsync(new ForYouReviewsDisplayPage());
        }

        [HandleExceptionsAlert(false)]
        private async void ViewPodcastsLink_Tapped(object sender, EventArgs e)
        {
            await App.RootNavigation.PushAsync(new PodcastsDisplayPage());
        }

        private void ResetClickPosiiton()
        {
            SaveClickPosiiton(null, null);
        }
#endif

        private void SaveClickPosiiton(LibraryItem clicked, object sender)
        {
            // Start at -1 so that when the clicked item is not found, or no item was passed,
            // ScrollBackToItem sees a negative index and does nothing.
            _lastIndexInCollection = -1;
            // With a null sender, as from ResetClickPosiiton, the view lookup gives no
            // CollectionView, so the remembered position is cleared and the loop is skipped.
            _lastCollectionView = ControlExtensions.GatParent<CollectionView>(sender as View);
            if (_lastCollectionView == null)
            {
                return;
            }

            int tmp = 0;
            // Items are compared by reference, so only the same instance that the list holds
            // counts as a match; an equal copy leaves the index at -1.
            foreach (var item in _lastCollectionView.ItemsSource)
            {
                if (item == clicked)
                {
                    _lastIndexInCollection = tmp;
                    break;
                }

                tmp++;
            }
        }

#if REPEATED_PIECE // repeats of IssueTapped, ReviewOfTheDayTapped and FreeReviewTapped (LibraryIssuesView.Taps.cs, kept), written against types this project does not have
        [HandleExceptions]
        private void Issue_Tapped(object sender, EventArgs e)
        {
            LibraryItem libraryItem = (sender as View).BindingContext as LibraryItem;
            showIssue(libraryItem.CollectionId, null, getSectionId(sender), libraryItem);
        }

        [HandleExceptions]
        public void ForYouReview_Tapped(object sender, EventArgs e)
        {
            LibraryItem libraryItem = (sender as View).BindingContext as LibraryItem;
            showReview(libraryItem, sender);
        }

        [HandleExceptions]
        private async void FreeReview_Tapped(object sender, EventArgs e)
        {
            LibraryItem libraryItem = (sender as View).BindingContext as LibraryItem;
            // A review opened from this panel does not keep a return position.
            ResetClickPosiiton();
            var navigationArgs = new NavigationArgs()
            {
                Object = libraryItem,
                DisplayPagerLoads = ViewModel.DisplayPagerLoadsPending,
                LibraryItems = MyCustomCollection<LibraryItem>.Instance[2],
                Title = "• For You",
                SelectedSection = getSectionId(sender),
                NextLoadItemId = ViewModel.GetNextFromLoadStorage(libraryItem.id),
            };

            await App.RootNavigation.PushAsync(new ReviewDisplayPage(navigationArgs));
        }
#endif

        private void EditCategories_Tapped(object sender, EventArgs e)
        {
            ProfilePage.CustomizeCategoriez_Tapped(sender, e);
        }

        private void UpgradeBlock_Clicked(object sender, EventArgs e)
        {
            PayTrialPopup.Show(false, null);
        }

#if REPEATED_PIECE // repeats of LatestPodcastTapped, LoadMoreTapped and ReferralBannerTapped (LibraryIssuesView.Taps.cs, kept), written against types this project does not have
        /// <summary>
        /// open podcasts page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [HandleExceptionsAlert(false)]
        private async void PodcastBlock_Tapped(object sender, EventArgs e)
        {
            await App.RootNavigation.PushAsync(new PodcastsDisplayPage());
        }

        [HandleExceptionsAlert(false)]
        private void LoadMoreButton_Clicked(object sender, EventArgs e)
        {
            // More items are loaded only into the collection at index 1, the same one the
            // "Featured " view-all page shows.
            ViewModel.LoadNextPager(MyCustomCollection<LibraryItem>.Instance[1]);
        }

        [HandleExceptionsAlert(false)]
        private async void ReferralBanner_Tapped(object sender, EventArgs e)
        {
            await App.RootNavigation.PushAsync(new ReferralPage());
        }
#endif

        private void TestHighlights()
        {
            // The cache is reset before the highlights are reloaded from the database, so the
            // count in the alert reflects stored data.
            StorageHighlights.ResetCache();
            if (!StorageUsers.IsHighlightsLoaded)
            {
                StorageHighlights.TryLoadHighlightsFromDB();
            }

            Action<List<HighlightModel>> highlightsLoadedHandler = ((List<HighlightModel> list) =>
            {
                App.Alert(list.Count.ToString() + " highlihgts synced", "Information", "OK");
            });


            StorageHighlights.AddHighlight(1, 30, 31503, "My name is jordan", "#00ffff", 1);
            StorageHighlights.DeleteHighlight(1, 30, 31503);

            StorageHighlights.SyncAndShowHighlights(31503, highlightsLoadedHandler);
        }
    }
}
