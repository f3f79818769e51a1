/*
 * Lists one category's highlights, lets the user flip their date order, share or delete one
 * through an action sheet, and open its review by tapping it. InitPage must run before the page is
 * shown: it fills the static view model with the category, fills in missing review and issue
 * titles, and sorts the list. The sort toggle writes the chosen order back to the current user
 * record in the database, and InitPage reads it from there. Deleting removes the highlight from
 * storage and from the on-screen collection, then asks the library highlights view to reload.
 */
#region NuGet

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalsaTia.Models;
using TalsaTia.Services;
using SolvaVan.DAL;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Span = Xamarin.Forms.Span;

#endregion

namespace TalsaTia.Views
{
    public partial class CategoryHighlightsListPage : ContentPage, IBackButtonHandler
    {

        /// <summary>
        /// A single static view model shared by every page instance and by the static helpers, so
        /// each constructed page shows whatever the last InitPage call set.
        /// </summary>
        public static CategoryHighlightsListViewModel ViewModel { get; set; } = new CategoryHighlightsListViewModel();


        public CategoryHighlightsListPage()
        {
            InitializeComponent();

            // The binding targets the shared static model, so a page built before InitPage still
            // shows data set by later calls.
            this.BindingContext = ViewModel;

            // Padding for IPhone X
            this.On<iOS>().SetUseSafeArea(true);
        }


        [HandleExceptionsAlert]
        public static void InitPage(HighlightCategory category)
        {
            ViewModel.Category = category;
            ViewModel.Title = category.CategoryName + " Highlights";
            // Latest-first is the default: oldest-first is used only when the stored flag is
            // exactly true, so a null user or a null or false flag gives latest-first.
            ViewModel.IsSortAsLatest = StorageUsers.Me?.highlights_list_sorted_oldest != true;

            EnsureReviewAndIssueSet(category.Highlights);

            DoSortHighlights();
        }


        /// <summary>
        /// Fills in the review short title and issue title for each highlight missing either one,
        /// taken from the library review with the same ReviewId; highlights whose review is not in
        /// the library are left unchanged.
        /// </summary>
        static void EnsureReviewAndIssueSet(IEnumerable<HighlightModel> highlights)
        {
            var isAnyHighlightChanged = false;
            
            foreach (var highlight in highlights)
            {
                if (string.IsNullOrEmpty(highlight.ReviewShortTitle) || string.IsNullOrEmpty(highlight.IssueTitle))
                {
                    var review = StorageLibrary.Reviews.FirstOrDefault(r => r.Id == highlight.ReviewId);

                    if (review != null)
                    {
                        highlight.ReviewShortTitle = review.Title;
                        highlight.IssueTitle = review.IssueTitle;

                        isAnyHighlightChanged = true;
                    }
                }
            }

            // Storage is written once per call, and only when at least one highlight was filled
            // in.
            if (isAnyHighlightChanged)
            {
                StorageHighlights.UpdateHighlightsAsJson();
            }
        }


        [HandleExceptionsAlert]
        static void DoSortHighlights()
        {
            if (ViewModel.IsSortAsLatest)
            {
                ViewModel.Category.Highlights = Utils.ToObservableCollection(
                    ViewModel.Category.Highlights.OrderByDescending(hc => hc.CreatedAt));
            }
            else
            {
                ViewModel.Category.Highlights = Utils.ToObservableCollection(
                    ViewModel.Category.Highlights.OrderBy(hc => hc.CreatedAt));
            }
        }


        [HandleExceptionsAlert(showAlert: false)]
        void SortFrame_Tapped(object sender, EventArgs e)
        {
            // Set a color shink effect
            var origColor = _sortFrame.BackgroundColor;
            // Gives brief tap feedback; the timer below restores the original color.
            _sortFrame.BackgroundColor = Color.FromHex("#EEF4F7");

            // After a certain amount of time, change back the color
            Device.StartTimer(TimeSpan.FromMilliseconds(500.0), () =>
            {
                Device.InvokeOnMainThreadAsync(() => _sortFrame.BackgroundColor = origColor);

                // Returning false stops the timer, so the color is restored only once, after 500
                // ms.
                return false;
            });

            ViewModel.IsSortAsLatest = !ViewModel.IsSortAsLatest;
            DoSortHighlights();

            // The inverse of the new sort order is stored: switching from latest-first to
            // oldest-first sets the flag to true, which InitPage reads later.
            StorageUsers.Me.highlights_list_sorted_oldest = !ViewModel.IsSortAsLatest;
            MainRepository._DB.Update(StorageUsers.Me);
        }


        private void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Back();
        }


        async Task DoShareHighlight(HighlightModel highlight)
        {
            try
            {
                // The store link appended to the shared text depends on the platform.
                var url = Device.RuntimePlatform == "iOS"
                    ? "https://www.reviews-app.example/ios"
                    : "https://www.reviews-app.example/android";

                await Share.RequestAsync(new ShareTextRequest 
                { 
                    Text = "Quote from the SoltaTix Research Reviews: " + Environment.NewLine +
                        highlight.Text + Environment.NewLine + Environment.NewLine + "Download TalsaTia at " + url
                });

                // Runs only after the share request returns; any exception is handed to the async
                // handler rather than rethrown.
                AC.TrackShareHighlightAttempt(highlight.ReviewShortTitle, highlight.IssueTitle, highlight.Text);

            }
            catch (Exception ex)
            {
                AsyncErrorHandler.HandleException(ex);
            }
        }


        void DoDeleteHighlihgt(HighlightModel highlight)
        {
            // Storage deletion is keyed by position range, review and label; the list entry is
            // removed, and the library view reloaded, only if this exact instance is in the
            // current collection.
            StorageHighlights.DeleteHighlight(highlight.StartPos, highlight.EndPos, highlight.ReviewId, highlight.LabelId);

            if (ViewModel.Category.Highlights.Contains(highlight))
            {
                ViewModel.Category.Highlights.Remove(highlight);

                LibraryHighlightsView.ReloadHighlightsToUI();
            }
        }



        async void HighlightMenu_Clicked(object sender, EventArgs e)
        {
            var items = new List<string>()
            {
                "Share", 
                "Delete"
            };

            try
            {
                // The highlight is read before the sheet opens, but it is null-checked afterward,
                // so the sheet still appears for a row without a highlight and then does nothing.
                var highlight = (sender as BindableObject)?.BindingContext as HighlightModel;

                var action = await Application.Current.MainPage.DisplayActionSheet("Highlights", "Close", null, items.ToArray());

                if (highlight == null)
                {
                    return;
                }

                // The chosen text is compared with the item labels; "Close" or dismissing the
                // sheet matches neither, so nothing happens.
                if (action == items[0])
                {
                    await DoShareHighlight(highlight);
                }
                if (action == items[1])
                {
                    DoDeleteHighlihgt(highlight);
                }

            }
            catch (Exception ex)
            {
                App.Error("Unable to handle highlights menu action", "Oops!", "OK");

                Logger.Error("Unable to handle highlights menu action", ex);
            }
        }





        [HandleExceptions]
        void OnHighlights_Tapped(object sender, EventArgs e)
        {
            var highlight = (sender as BindableObject).BindingContext as HighlightModel;

            var review = StorageLibrary.Reviews.FirstOrDefault(r => r.Id == highlight.ReviewId);

            // When the review is missing from the library, an error is shown and no navigation
            // happens.
            if (review == null)
            {
                App.Error(string.Format("Review with id {0} not found", highlight.ReviewId), "Oops!", "OK");

                return;
            }

            var gotoPage = ReadReviewPage.InitPage(review, false, false, false, null, highlight);

            // Navigation happens only when ReadReviewPage.InitPage returns true.
            if (gotoPage)
            {
                AppShell.Goto<ReadReviewPage>("//category_highlights");
            }
        }


        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            // The hardware back button reuses the on-screen back handler.
            BackButton_Clicked(null, null);
        }

    }
}
