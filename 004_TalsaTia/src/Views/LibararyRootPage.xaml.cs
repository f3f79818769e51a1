/*
 * Drives the library screen: appearing loads app content on a background task and then restores
 * the saved scroll offset, and disappearing records that offset. Loading is guarded by an instance
 * flag so overlapping calls return early; the worker checks login, loads the library from the
 * database or the backend, loads podcasts, initialises the issues view and syncs notifications,
 * passing UI work to the main thread. Static members reach the last constructed page through
 * _instance, so they need a page to exist first. Notification sync has its own static re-entry
 * flag and an optional five-minute throttle.
 */
using FFImageLoading;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.APIClient;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using TalsaTia.Views.Startup;
using Rg.Plugins.Popup.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [DesignTimeVisible(true)]
    public partial class LibraryRootPage : ContentPage, IUIBridge
    {
        /// <summary>
        /// Static, so every page instance binds to the same view model.
        /// </summary>
        public static LibraryRootPageViewModel ViewModel { get; set; } = new LibraryRootPageViewModel();

        /// <summary>
        /// Set by the constructor; the static helpers dereference it without a null check.
        /// </summary>
        private static LibraryRootPage _instance;
        /// <summary>
        /// Static so the offset survives recreating the page; null until the first disappearance,
        /// and 0 after ResetScrollPositionToZero, which RestoreScrollPosition treats as no scroll.
        /// </summary>
        private static double? _lastScrollPositionY = null;
        /// <summary>
        /// Set by DownloadAppContent and cleared both there and in the finally of
        /// DoDownloadAppContent.
        /// </summary>
        private bool _isDownloadAppContentInProgress;
        private static bool _isNotificationsCheckInProgress;
        /// <summary>
        /// Start of the current five-minute throttle window; null until the first throttled check.
        /// </summary>
        private static DateTime? _lastNotificatonsCheck;

        [TraceCall]
        public LibraryRootPage()
        {
            InitializeComponent();

            _instance = this;

            BindingContext = ViewModel;
        }

        protected override async void OnAppearing()
        {
            Logger.Debug("LibraryRootPage.OnAppearing(): Enter");

            base.OnAppearing();

            // Awaiting the load first means the scroll is restored only after loading finishes or
            // is skipped.
            await DownloadAppContent();
            RestoreScrollPosition();

            Logger.Debug("LibraryRootPage.OnAppearing(): Exit");
        }

        [TraceCall]
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            try
            {
                // Any failure reading the offset is swallowed, leaving the previously saved value.
                _lastScrollPositionY = _rootScroll.ScrollY;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Does nothing if the issues view is busy; otherwise it forces a full reload and, once
        /// that ends, opens the requested issue. The callback runs from the worker's finally, so it
        /// also runs after a failed load. If DownloadAppContent is already running it returns early
        /// and the callback is dropped.
        /// </summary>
        public static async Task ForceLibraryUpdate(int? issueNumber)
        {
            try
            {
                if (!LibraryIssuesView.ViewModel.IsBusy)
                {
                    StorageUsers.IsLibraryLoaded = false;
                    StorageUsers.IsPodcastsLoaded = false;
                    StorageUsers.IsHighlightsLoaded = false;
                    await _instance.DownloadAppContent(
                        onComplete: () =>
                        {
                            if (issueNumber == null)
                                return;

                            try
                            {
                                var library = StorageLibrary.Issues;
                                // Example: issueNumber 42 with no matching issue logs the error
                                // instead of navigating.
                                var issue = library?.FirstOrDefault(i => i.IssueNumber == issueNumber);
                                if (issue != null)
                                {
                                    // This queued navigation is not awaited, so onComplete returns
                                    // before it runs.
                                    Device.InvokeOnMainThreadAsync(() =>
                                    {
                                        IssuePage.InitPage(issue);
                                        AppShell.Goto<IssuePage>();
                                    });
                                }
                                else
                                {
                                    Logger.Error($"ERROR: NEW ISSUE: Issue {issueNumber} not available yet");
                                }
                            }
                            catch
                            {
                            }
                        },
                        true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ForceLibraryUpdate", ex);
            }
        }

        public static async Task UpdateUserNotifications(bool checkTimestamp = false)
        {
            // Re-entry guard; a return inside the try still reaches the finally, which clears the
            // flag.
            if (_isNotificationsCheckInProgress)
                return;

            _isNotificationsCheckInProgress = true;

            try
            {
                // With checkTimestamp false the sync always runs; true applies the five-minute
                // throttle.
                if (checkTimestamp)
                {
                    if (!IsNotificationsCheckTime())
                        return;
                }

                // make backend request in the thread
                StorageNotifications.Instance.SyncWithBackend();
                StorageNotifications.Instance.CleanupOldNotifications();

                // The view reload happens on the main thread after the storage sync and cleanup.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    NotificationsView.ViewModel.ReloadNotifications();
                });

                Logger.Log("Notifications checked on backend!");
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to sync notifications with the backend", ex);
            }
            finally
            {
                _isNotificationsCheckInProgress = false;
                GC.Collect();
            }
        }

        private static bool IsNotificationsCheckTime()
        {
            var NOTIFICATONS_CHECK_TIMEOUT = TimeSpan.FromMinutes(5); // every 5m

            // The first call opens the window and always allows a check.
            if (_lastNotificatonsCheck == null)
            {
                _lastNotificatonsCheck = DateTime.Now;
                return true;
            }

            var time = DateTime.Now - _lastNotificatonsCheck;
            // Example: last check at 10:00, a call at 10:03 returns false and keeps 10:00; a call
            // at 10:06 returns true and moves the window to 10:06.
            var res = time > NOTIFICATONS_CHECK_TIMEOUT;

            if (res)
                _lastNotificatonsCheck = DateTime.Now;

            return res;
        }

        /// <summary>
        /// Runs on a thread-pool thread through DownloadAppContent. When the user is not logged in,
        /// only the finally block runs.
        /// </summary>
        private async Task DoDownloadAppContent(Action onComplete = null, bool forceLibraryUpdate = false)
        {
            try
            {

                Logger.Log("DownloadAppContent: StorageUsers.IsLoggedIn()");

                if (StorageUsers.IsLoggedIn())
                {
                    // Reloads when forced or when either loaded check fails; for example,
                    // IsLibraryLoaded true but no content in storage still reloads.
                    if (forceLibraryUpdate || !(StorageUsers.IsLibraryLoaded && StorageLibrary.IsLibraryContentLoaded()))
                    {
                        Logger.Log("DownloadAppContent: LibraryIssuesView.ViewModel.IsBusy = true");

                        await Device.InvokeOnMainThreadAsync(() =>
                        {
                            try
                            {
                                LibraryIssuesView.ViewModel.IsBusy = true;
                            }
                            catch
                            {
                            }
                        });

                        // The API token is ensured before the profile and subscription refresh and
                        // before any library load.
                        StorageLibrary.EnsureApiEngineHasToken();

                        await Device.InvokeOnMainThreadAsync(() =>
                        {
                            StorageUsers.EnsureProfileAndSubscriptionUpdated();
                        });

                        // A forced update skips the database; otherwise the backend is used only
                        // when the database load fails. The page is passed as the IUIBridge that
                        // can block and unblock it.
                        if (forceLibraryUpdate || !StorageLibrary.TryLoadLibraryFromDB())
                        {
                            StorageLibrary.LoadContentToStorage(this);
                        }

                        StoragePodcasts.EnsurePodcastsLoaded(useCache: true);

                        StorageUsers.OnLibraryLoaded();

                        await Device.InvokeOnMainThreadAsync(() =>
                        {
                            LibraryIssuesView.InitView();
                        });

                        // Called without checkTimestamp, so this sync is not throttled.
                        await UpdateUserNotifications();
                    }
                    else
                    {
                        Logger.Log($"Library already loaded: issues={StorageLibrary.Issues?.Count}, reviews={StorageLibrary.Reviews?.Count}");
                    }
                }
            }
            catch (UnauthorizedAccessException toke)
            {
                Logger.Error(toke);
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await ProfilePage.DoLogout(true);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // Runs on every path: the callback, clearing the busy state and the referral
                // alert, all on the main thread.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    onComplete?.Invoke();
                    LibraryIssuesView.ViewModel.IsBusy = false;
                    Optional_ShowReferralProgramActivated();
                });

                // DownloadAppContent clears this flag again after the task completes.
                _isDownloadAppContentInProgress = false;
            }
        }

        /// <summary>
        /// Проверяю и сбрасываю флаг активации реферальной программы у нового юзера.
        /// Отображаю алерт, если RegisterPage2.IsReferralProgramActivated == true
        /// </summary>
        [HandleExceptions]
        private void Optional_ShowReferralProgramActivated()
        {
            if (!RegisterPage2.IsReferralProgramActivated)
            {
                return;
            }

            // The flag is cleared before the alert so it appears once per activation.
            RegisterPage2.IsReferralProgramActivated = false;

            App.Alert("To unlock your 2 weeks of full access, click the ‘confirm’ button in the email we just sent you.", "Verify your email", "Got it");
        }

        private void Header_Tapped(object sender, EventArgs e)
        {
            NotificationViewModel.Instance.IsNotificationsVisible = false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            try
            {
                base.OnSizeAllocated(width, height);
                // Only tablets forward size changes to the issues view.
                if (Device.Idiom != TargetIdiom.Tablet)
                {
                    return;
                }

                LibraryIssuesView.Instance?.OnOrientationChanged(width, height);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable handle LibraryRootPage.OnSizeAllocated", ex);
            }
        }

        [TraceCall]
        private async Task DownloadAppContent(Action onComplete = null, bool forceLibraryUpdate = false)
        {
            Logger.Log("LibraryRootPage.DownloadAppContent() ENTER");

            // Concurrent calls return here without running onComplete.
            if (_isDownloadAppContentInProgress)
            {
                Logger.Log("LibraryRootPage.DownloadAppContent() is IN PROGRESS by another thread. Exit.");
                return;
            }

            _isDownloadAppContentInProgress = true;

            // Task.Run unwraps the async worker, so this awaits the whole load, not just its
            // start.
            await Task.Run(() => DoDownloadAppContent(onComplete, forceLibraryUpdate));

            _isDownloadAppContentInProgress = false;

            Logger.Debug("LibraryRootPage.DownloadAppContent() EXIT");
        }

        [TraceCall]
        private void RestoreScrollPosition()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Waits 500 ms on the main thread before scrolling.
                    await Task.Delay(500);

                    // A lifted comparison: null or 0 is not greater than 0, so the outer scroll is
                    // left as it is.
                    if (_lastScrollPositionY > 0)
                    {
                        await _rootScroll?.ScrollToAsync(0, _lastScrollPositionY.Value, false);
                    }

                    // The issues view then restores its own collection position, whether or not
                    // the outer scroll moved.
                    LibraryIssuesView.Instance?.ReturnCollectionScrollPosition();
                }
                catch
                {
                }
            });
        }

        [HandleExceptions]
        public static void ResetScrollPositionToZero()
        {
            // Zero makes the next RestoreScrollPosition skip the outer scroll.
            _lastScrollPositionY = 0;

            LibraryIssuesView.ResetClickPosiiton();
        }

        [HandleExceptions]
        public static void ScrollToBottom(Action UpdateUI)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // UpdateUI runs first; after a 10 ms pause the scroll view animates to the end
                    // of _rootGrid, and any failure is swallowed.
                    UpdateUI?.Invoke();

                    await Task.Delay(10);
                    await _instance._rootScroll.ScrollToAsync(_instance._rootGrid, ScrollToPosition.End, true);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Called by storage code through the bridge passed in DoDownloadAppContent; changes to
        /// page state are posted to the main thread.
        /// </summary>
        void IUIBridge.BlockContent()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = true;
                IsEnabled = false;
            });
        }

        void IUIBridge.UnblockContent()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                IsEnabled = true;
            });
        }

        public static async void Backdoor_ScrollDown(double percents)
        {
            // Jumps to the top first so the target is an absolute position. Example: content
            // height 2000 and percents 25 give yPos 500.
            await _instance._rootScroll.ScrollToAsync(0, 0, false);

            var yPos = _instance._rootScroll.ContentSize.Height * (percents / 100);
            await _instance._rootScroll.ScrollToAsync(0, yPos, false);
        }

        public static void Backdoor_GotoTab(string tab)
        {
            // Maps tab names to indexes 0 to 2; any other name throws ArgumentException with the
            // message "tab".
            switch (tab)
            {
                case "issues":
                    ViewModel.SwitchTab(0);
                    break;

                case "favorites":
                    ViewModel.SwitchTab(1);
                    break;

                case "downloads":
                    ViewModel.SwitchTab(2);
                    break;

                default:
                    throw new ArgumentException("tab");
            }
        }
    }
}
