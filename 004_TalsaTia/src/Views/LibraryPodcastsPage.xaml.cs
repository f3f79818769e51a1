/*
 * Shows the library's podcasts in two tabbed lists, all podcasts and downloaded ones, bound to a
 * view model that the root library page holds. InitView fills both lists from StoragePodcasts when
 * storage is synced with the backend. Otherwise it sets IsBusy and runs LoadPodcasts on a
 * background task, which syncs and then calls InitView again on the main thread. Row handlers set
 * up PodcastPage or ListenPodcastPage through their static InitPage before navigating. Deleting a
 * download changes the list at once but leaves the storage delete to the undo popup's hide action.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryPodcastsPage : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Not stored: each access reads through LibraryRootPage, so the page and the static
        /// methods use whatever instance the root page holds at that moment.
        /// </summary>
        public static LibraryPodcastsTabViewModel ViewModel => LibraryRootPage.ViewModel.LibraryPodcastsViewModel;

        public LibraryPodcastsPage()
        {
            this.InitializeComponent();
            this.BindingContext = ViewModel;

            if (Utils.IsIPhoneSE())
            {
                // On an iPhone SE both tab images are narrowed to 145 units.
                _allTab.WidthRequest = _downloadedTab.WidthRequest = 145;
            }
        }

        [HandleExceptions]
        public static void InitView()
        {
            InitViewImpl();
        }

        private void AllTab_Clicked(object s, EventArgs e)
        {
            // Clicking the tab that is already active does nothing, so images are not reset
            // needlessly.
            if (ViewModel.IsAllActive) return;

            ViewModel.IsAllActive = true;
            SetSecondButtonImage();
            _allTab.Source = "podcasts_all_active";
            _downloadedTab.Source = "podcasts_downloaded_default";
        }

        private void DownloadedTab_Clicked(object s, EventArgs e)
        {
            if (ViewModel.IsDownloadedActive) return;

            // The switch writes only IsAllActive, while the guard above reads IsDownloadedActive.
            ViewModel.IsAllActive = false;
            SetSecondButtonImage();
            _allTab.Source = "podcasts_all_default";
            _downloadedTab.Source = "podcasts_downloaded_active";
        }

        private async void PlayPause_Clicked(object sender, EventArgs e)
        {
            try
            {
                var podcast = (sender as BindableObject)?.BindingContext as PodcastModel;
                if(podcast.IsPlaying == false)
                {
                    // The play button is toggled in both branches; only when the podcast was not
                    // playing is the listen page then set up with it and opened.
                    ListenPodcastPage.OnPlayButtonClick();
                    await ListenPodcastPage.InitPageAndGo(podcast, false);
                }
                else
                {
                    ListenPodcastPage.OnPlayButtonClick();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("LibraryPodcastsPage.PlayPause_Clicked", ex);
            }
        }

        private void DownloadButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                var podcast = (sender as BindableObject)?.BindingContext as PodcastModel;
                if(podcast is null)
                {
                    return;
                }
                // Set before the download starts so the row shows progress at once.
                podcast.IsDownloadInProgress = true;

                // OnDownloadClicked takes no podcast, so it relies on the state InitPage sets
                // here; it runs on an unawaited task, so its failures do not reach this catch.
                PodcastPage.InitPage(podcast, true);
                Task.Run(() => PodcastPage.OnDownloadClicked());
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to download podcast", ex);
            }
        }

        private async Task DoDeleteButtonClicked(PodcastModel podcast)
        {
            if(podcast is null)
            {
                return;
            }
            // The index is taken before removal so undo can put the podcast back in place, e.g. an
            // item at index 2 of 5 is removed and reinserted at 2.
            var indexInDownloaded = ViewModel.DownloadedPodcasts.IndexOf(podcast);
            // Deleting works only from the downloaded tab and only for an item in that list;
            // anything else shows an error and changes nothing.
            if(indexInDownloaded < 0 || ViewModel.IsDownloadedActive == false)
            {
                App.Error("Podcast not found in list", "Oops!", "OK");
                return;
            }
            ViewModel.DownloadedPodcasts.RemoveAt(indexInDownloaded);
            podcast.IsDownloaded = false;
            ViewModel.UndoPopupText = "Podcast was removed";
            ViewModel.UndoAction = () => 
            {
                try
                {
                    if(indexInDownloaded >= 0)
                    {
                        ViewModel.DownloadedPodcasts.Insert(indexInDownloaded, podcast);
                        podcast.IsDownloaded = true;
                    }
                }
                finally
                {
                    // Runs even if reinsertion throws, so storage and PodcastPage are refreshed
                    // either way.
                    StoragePodcasts.UpdatePodcastsAsJson();
                    PodcastPage.OnDownloadStateChanged();
                }
            };
            // Until this runs, only the list and IsDownloaded flag have changed, and UndoAction
            // reverses exactly those; the stored download is removed only here.
            ViewModel.OnHideAction = async () => 
            {
                try
                {
                    await podcast.DeleteFromDownloads();
                    StoragePodcasts.UpdatePodcastsAsJson();
                }
                catch(Exception ex)
                {
                    App.AlertAsync("Error on delete item from downloads - " + ex.Message,"Information","OK");
                }
            };
            UndoPopup.Show(ViewModel);
        }

        private async void DeleteButton_Clicked(object s, EventArgs e)
        {
            try
            {
                var podcast = (s as BindableObject)?.BindingContext as PodcastModel;
                // Awaited so exceptions thrown by the delete logic reach the log below.
                await DoDeleteButtonClicked(podcast);
            }
            catch (Exception ex)
            {
                Logger.Error("Delete downloads", ex);
            }
        }

        [HandleExceptionsAlert(true)]
        private void PodcastHeader_Tapped(object sender, EventArgs e)
        {
            var podcast = (sender as BindableObject)?.BindingContext as PodcastModel;
            if (podcast is null) return;

            // Navigation passes no parameter, so the target page must be set up through InitPage
            // first.
            PodcastPage.InitPage(podcast, true);
            AppShell.Goto<PodcastPage>(null);
        }

        [HandleExceptionsAlert(true)]
        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            PodcastPage.InitPage((PodcastModel)e.Item, true);
            AppShell.Goto<PodcastPage>(null);
        }

        [HandleExceptionsAlert(false)]
        private void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.GotoMain();
        }

        void IBackButtonHandler.Back()
        {
            // The system back action reuses the button handler; the null arguments are not read
            // there.
            this.BackButton_Clicked(null, null);
        }

        #region Main logic

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitViewImpl()
        {
            // Captured before the lists are rebuilt so the playing state can be reapplied to the
            // matching new item.
            var podcastInPlayState = ListenPodcastPage.ViewModel?.Podcast;

            // When not synced, the lists and play state are left for the later InitView call that
            // LoadPodcasts makes once loading succeeds.
            if (StoragePodcasts.IsPodcastsSyncedWithBackend == false)
            {
                ViewModel.IsBusy = true;
                Task.Run(() =>
                {
                    LoadPodcasts();
                });
                return;
            }
            else
            {
                // Both collections hold the same model objects from storage, so a flag change on
                // one item shows in both lists.
                ViewModel.DownloadedPodcasts = new System.Collections.ObjectModel.ObservableCollection<PodcastModel>(StoragePodcasts.Podcasts.Where(p => p.IsDownloaded));
                ViewModel.AllPodcasts = new System.Collections.ObjectModel.ObservableCollection<PodcastModel>(StoragePodcasts.Podcasts);
            }

            SetPodcastInPlayState(podcastInPlayState);
        }

        [HandleExceptions]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SetPodcastInPlayState(PodcastModel podcastInPlayState)
        {
            if (podcastInPlayState is null || podcastInPlayState.IsPlaying == false)
                return;

            // Matched by Title rather than by reference; if titles repeat, only the first match is
            // marked playing.
            var head = ViewModel.AllPodcasts.FirstOrDefault(p => p.Title == podcastInPlayState.Title);

            if (head != null)
            {
                head.IsPlaying = true;
                ListenPodcastPage.InitPage(head, true);
            }
        }

        [HandleExceptions]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SetSecondButtonImage()
        {
        }

        [HandleExceptionsAlert(true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void LoadPodcasts()
        {
            // Runs synchronously on the background task started by InitViewImpl.
            StoragePodcasts.SyncPodcasts();

            // If the load flag stays false after the sync, IsBusy is reset so the loading
            // indicator is hidden.
            if(StorageUsers.IsPodcastsLoaded)
            {
                // List and binding updates are marshalled to the main thread since this runs on a
                // worker thread.
                Device.BeginInvokeOnMainThread(() => 
                {
                    // Calling InitView again now fills the lists from the synced storage and
                    // reapplies the play state.
                    InitView();
                    LibraryIssuesView.ViewModel.SetLatestPodcast();
                    ViewModel.IsBusy = false;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() => ViewModel.IsBusy = false);
            }
        }
        #endregion
    }
}
