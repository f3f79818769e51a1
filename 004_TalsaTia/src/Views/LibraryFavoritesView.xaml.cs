/*
 * Shows the library's favourite issues and reviews in a list bound to a static view model held by
 * LibraryRootPage, so every instance of this view shares one list. InitView fills that list from
 * storage and must run before the list shows current data. Tapping a row opens the issue or review
 * page. The star button unfavourites an item at once and offers an undo popup that puts it back at
 * the same position.
 */
using TalsaTia.Models;
using TalsaTia.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryFavoritesView : ContentView
    {
        public static LibraryFavoritesTabViewModel ViewModel => LibraryRootPage.ViewModel.LibraryFavoritesViewModel;
        public LibraryFavoritesView()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }

        [HandleExceptions]
        public static void InitView()
        {
            // Replaces the whole collection rather than editing it, so the list shows exactly what
            // storage returns.
            ViewModel.FavoriteLibraryItems = new ObservableCollection<LibraryItem>(StorageLibrary.GetFavorites());
            StorageLibrary.SetLockedStateForReviews(ViewModel.FavoriteLibraryItems);
        }

        [HandleExceptions]
        void LibraryItem_Clicked(object s, ItemTappedEventArgs e)
        {
            var item = e.Item as LibraryItem;
            // Clears the selection so the row does not stay highlighted after navigation.
            _listView.SelectedItem = null;

            if (item.IsIssue)
            {
                IssuePage.InitPage(item as IssueModel);
                AppShell.Goto<IssuePage>("//main");
            }
            else
            {
                // Navigation happens only when InitPage reports that the review can be opened.
                var gotoPage = ReadReviewPage.InitPage(item as ReviewModel);
                if (gotoPage)
                    AppShell.Goto<ReadReviewPage>("//main");
            }
        }

        async private void DownloadButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The callback does nothing; the download's own progress handling is all this
                // button needs.
                await SharedRoutines.DownloadReview((sender as BindableObject).BindingContext as ReviewModel, r => { },
                    isFromButton: true);
            }
            catch { } // Already show errors in downloadReview
        }

        [HandleExceptionsAlert(true)]
        void StarButton_Clicked(object sender, EventArgs e)
        {
            var reviewModel = (sender as BindableObject).BindingContext as ReviewModel;
            // Save to db. MarkFavorite toggles the flag before its first await, so it runs here
            // first: in the background it could toggle after the line below and favourite again.
            _ = SharedRoutines.MarkFavorite(reviewModel);

            // Remove from UI
            var index = ViewModel.FavoriteLibraryItems.IndexOf(reviewModel);
            // An item not in the list gives -1, so nothing is removed and the undo later does
            // nothing.
            if (index >= 0)
            {
                ViewModel.FavoriteLibraryItems.RemoveAt(index);
                reviewModel.IsFavorite = false;
            }

            var undoText = reviewModel.IsIssue ? reviewModel.Title : "Review";
            undoText += " was unfavorited";
            ViewModel.UndoPopupText = undoText;
            // The lambda keeps the original index and model, so undo restores the item to the slot
            // it left.
            ViewModel.UndoAction = () => UndoActionForPopup(index, reviewModel);

            UndoPopup.Show(ViewModel);
        }

        [HandleExceptionsAlert(false)]
        void UndoActionForPopup(int index, ReviewModel reviewModel)
        {
            if (index >= 0)
            {
                ViewModel.FavoriteLibraryItems.Insert(index, reviewModel);
                // Calling MarkFavorite a second time toggles the stored flag back to favourite.
                _ = Task.Run(() => SharedRoutines.MarkFavorite(reviewModel));
            }
        }
    }
}
