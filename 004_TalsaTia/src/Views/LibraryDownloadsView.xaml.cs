/*
 * Shows the downloaded library items in two lists, one for text and one for audio, switched by
 * read and listen tabs that set ViewModel.IsReadActive. The view model is not created here but
 * taken from LibraryRootPage's shared view model, so InitView fills the same instance this view
 * binds to. Tapping an item opens an issue page, a trial popup for locked reviews, or the read or
 * listen page for the active tab. Deleting removes the item from the visible list at once and
 * hands the view model an undo action and a hide action, and the stored download is deleted only
 * by the hide action.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryDownloadsView : ContentView
    {
        /// <summary>
        /// Resolved on every access, so it always follows whatever LibraryRootPage.ViewModel holds
        /// at that moment.
        /// </summary>
        public static TalsaTia.ViewModels.LibraryDownloadsTabViewModel ViewModel
        {
            get
            {
                return LibraryRootPage.ViewModel.LibraryDownloadsViewModel;
            }
        }
        public LibraryDownloadsView()
        {
            InitializeComponent();
            BindingContext = ViewModel;
            // On that screen size both tab images get the same 145 width.
            if (Utils.IsIPhoneSE())
                _readTab.WidthRequest = _listenTab.WidthRequest = 145;
        }
        [HandleExceptions]
        public static void InitView()
        {
            // Fresh collections replace the old ones, so anything still holding the previous
            // collections no longer sees the shown lists.
            ViewModel.DownloadedTextLibraryItems = 
                new System.Collections.ObjectModel.
                        ObservableCollection<LibraryItem>(
                            StorageLibrary.GetDownloads(true));
            ViewModel.DownloadedAudioLibraryItems = 
                new System.Collections.ObjectModel.
                        ObservableCollection<LibraryItem>(
                            StorageLibrary.GetDownloads(false));
            // Runs after both lists are built, so the locked state is set on the very items being
            // displayed.
            StorageLibrary.SetLockedStateForReviews(ViewModel.DownloadedTextLibraryItems);
            StorageLibrary.SetLockedStateForReviews(ViewModel.DownloadedAudioLibraryItems);
        }
        private async void LibraryItem_Clicked(object s, ItemTappedEventArgs e)
        {
            try
            {
                LibraryItem libraryItem = (LibraryItem)e.Item;
                // Clearing the selection keeps the tapped row from staying highlighted.
                _listView.SelectedItem = null;

                // Issues are checked first and open the issue page whichever tab is active.
                if (libraryItem.IsIssue)
                {
                    IssuePage.InitPage(libraryItem as IssueModel);
                    AppShell.Goto<IssuePage>("//main");
                    return;
                }
                // The as cast yields null for anything that is not a ReviewModel, and the ?? false
                // lets those items through.
                if ((libraryItem as ReviewModel)?.IsLockedContent ?? false)
                {
                    PayTrialPopup.Show(false);
                    return;
                }
                if (ViewModel.IsReadActive)
                {
                    ReadReviewPage.InitPage(libraryItem as ReviewModel);
                    AppShell.Goto<ReadReviewPage>("//main");
                }
                else
                {
                    await ListenReviewPage.InitPageAndGo(libraryItem as ReviewModel, isFromDownloadsPage: true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(nameof(LibraryDownloadsView) + "." + nameof(LibraryItem_Clicked), ex);
            }
        }
        private async Task DoDeleteButtonClicked(LibraryItem libraryItem)
        {
            try
            {
                if (libraryItem != null)
                {
                    // The same item can sit in both lists, so its index is looked up in each.
                    int indexInAudio = ViewModel.DownloadedAudioLibraryItems.IndexOf(libraryItem);
                    int indexInText = ViewModel.DownloadedTextLibraryItems.IndexOf(libraryItem);
                    IssueModel issue = libraryItem as IssueModel;
                    // Only the active tab's list is changed, and the other index is set to -1 so
                    // undo and hide touch just that list. For example, with the item at audio
                    // index 2 and text index 5 on the listen tab, audio loses index 2, indexInText
                    // becomes -1, undo reinserts at audio 2 only, and hide calls
                    // DeleteFromDownloads(false).
                    if (indexInAudio >= 0)
                        if (!ViewModel.IsReadActive)
                        {
                            ViewModel.DownloadedAudioLibraryItems.RemoveAt(indexInAudio);
                            libraryItem.IsAudioDownloaded = false;
                            // An issue's reviews share its download flag, so theirs are cleared
                            // with it.
                            issue?.Reviews?.ForEach(r => r.IsAudioDownloaded = false);
                            indexInText = -1;
                        }
                    if (indexInText >= 0)
                        if (ViewModel.IsReadActive)
                        {
                            ViewModel.DownloadedTextLibraryItems.RemoveAt(indexInText);
                            libraryItem.IsTextDownloaded = false;
                            issue?.Reviews?.ForEach(r => r.IsTextDownloaded = false);
                            indexInAudio = -1;
                        }
                    // Issues are named by their title, and every other item is called "Review".
                    ViewModel.UndoPopupText = (libraryItem.IsIssue ? libraryItem.Title: "Review") + " was removed";
                    // Captures the indexes as adjusted above and reinserts the item at its old
                    // position.
                    ViewModel.UndoAction = () =>
                    {
                        try
                        {
                            if (indexInAudio >= 0)
                            {
                                ViewModel.DownloadedAudioLibraryItems.Insert(indexInAudio, libraryItem);
                                libraryItem.IsAudioDownloaded = true;
                                issue?.Reviews?.ForEach(r => r.IsAudioDownloaded = true);
                            }
                            if (indexInText >= 0)
                            {
                                ViewModel.DownloadedTextLibraryItems.Insert(indexInText, libraryItem);
                                libraryItem.IsTextDownloaded = true;
                                issue?.Reviews?.ForEach(r => r.IsTextDownloaded = true);
                            }
                        }
                        finally
                        {
                            // Runs in finally, so the library is saved and the issue page
                            // refreshed even if reinsertion throws.
                            StorageLibrary.UpdateJsonLibraryInDB();
                            IssuePage.OnDownloadStateChanged();
                        }
                    };
                    ViewModel.OnHideAction = () =>
                    {
                        try
                        {
                            // True means the removal came from the text list.
                            libraryItem.DeleteFromDownloads(indexInText >= 0);
                            StorageLibrary.UpdateJsonLibraryInDB();
                        }
                        catch(Exception ex)
                        {
                            // Errors are shown to the user in an alert instead of being thrown,
                            // and the alert is not awaited.
                            App.AlertAsync("Error on delete item from downloads - " + ex.Message,
                                "Information", "OK");
                        }
                    };
                    UndoPopup.Show(ViewModel);
                }
            }
            catch (Exception ex)
            {
                // Rethrown after handling, so DeleteButton_Clicked also logs it.
                AsyncErrorHandler.HandleException(ex);
                throw;
            }
        }
        private async void DeleteButton_Clicked(object s, EventArgs e)
        {
            try
            {
                // The item comes from the sender's binding context, and if that is missing,
                // DoDeleteButtonClicked does nothing.
                await DoDeleteButtonClicked((s as BindableObject)?.BindingContext as LibraryItem);
            }
            catch (Exception ex)
            {
                Logger.Error("Delete downloads", ex);
            }
        }
        private void ListenTab_Clicked(object s, EventArgs e)
        {
            // The tab images are swapped to show which tab is selected.
            ViewModel.IsReadActive = false;
            _listenTab.Source = "downloads_listen_selected_tab";
            _readTab.Source = "downloads_read_white_tab";
        }
        private void ReadTab_Clicked(object s, EventArgs e)
        {
            ViewModel.IsReadActive = true;
            _listenTab.Source = "downloads_listen_white_tab";
            _readTab.Source = "downloads_read_selected_tab";
        }
    }
}
