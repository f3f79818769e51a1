/*
 * Plays podcasts through the shared CrossMediaManager player and keeps a static view model, the
 * slider and the PlayBox in step with it. InitPageAndGo and InitPage choose a podcast, check
 * whether it is already playing, and subscribe to player events once. OnAppearing then starts a
 * one-second slider refresh loop and calls PlayPodcast, which retries Play up to ten times. The
 * StateChanged handler turns player states into view model flags, and MediaItemFinished moves on
 * to the next podcast in StoragePodcasts.Podcasts, wrapping round at the end. Most state is
 * static, so it is shared by every page instance and by callers of InitPage, StopPlayer and
 * OnPlayButtonClick.
 */
using SolvaVan.DAL;
using System;
using System.Threading.Tasks;
using TalsaTia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TalsaTia.Controls;
using TalsaTia.Services;
using MediaManager;
using MediaManager.Player;
using System.Threading;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListenPodcastPage : ContentPage, IBackButtonHandler
    {
        // PROPERTIES

        private static bool _isFromPodcastDetailsPage = false;
        private bool _isSeeking = false;
        /// <summary>
        /// When true, OnAppearing starts neither the slider nor playback, so coming back to the
        /// page does not restart the current podcast; InitPage and OnAppResumed set it.
        /// </summary>
        private static bool _isPodcastAlreadyPlaying = false;
        private double? _width;
        private double? _height;
        /// <summary>
        /// EnsureCrossMediaManagerInitialized sets this only after the stored action has run, and
        /// PrePlayInitializationIOS sets it at once on platforms other than iOS.
        /// </summary>
        private static bool _isMediaPlayerInitalized = false;
        private static Action _mediaPlayerInitAction = null;
        /// <summary>
        /// Keeps the subscriptions single; without it each InitPage would add another handler and
        /// every player event would fire once per added handler.
        /// </summary>
        private static bool _isEventHandlersForPlayerSetup = false;
        /// <summary>
        /// Counts slider loops running for this page instance, so UpdateSliderPosition returns at
        /// once if one is already running.
        /// </summary>
        private int _taskCounter = 0;
        /// <summary>
        /// StartSlider replaces these three, and StopSlider cancels the source and waits for the
        /// task.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource = null;
        private static CancellationToken _cancellationToken;
        private static Task _currentUpdateSliderTask = null;

        public static ListenPodcastPageViewModel ViewModel { get; set; } = new ListenPodcastPageViewModel();
        private static MediaManager.IMediaManager _player => CrossMediaManager.Current;
        private double PositionTotalSeconds => _player.Position.TotalSeconds;
        /// <summary>
        /// Falls back to 0.1 while the duration is unknown, so the slider arithmetic never divides
        /// by zero.
        /// </summary>
        private double DurationTotalSeconds => _player.Duration != TimeSpan.Zero ? _player.Duration.TotalSeconds : 0.1;


        //-------------------------------------------------------------------------------------------
        //                                        F U N C T I O N S
        //-------------------------------------------------------------------------------------------


        public ListenPodcastPage()
        {
            InitializeComponent();
            BindingContext = ViewModel;

            // With this set, each Play replaces the player's queue instead of adding to it.
            _player.ClearQueueOnPlay = true;

            PrePlayInitializationIOS();
        }

        private static void SetupPlayerEventHandlers()
        {
            // Returns early if already subscribed, so repeated InitPage calls keep one
            // subscription per event.
            if (_isEventHandlersForPlayerSetup)
                return;

            _player.MediaItemFinished += _player_MediaItemFinished;
            _player.StateChanged += _player_StateChanged;
            _player.ClearQueueOnPlay = true;

            _isEventHandlersForPlayerSetup = true;
        }

        private static void RemovePlayerEventHandlers()
        {
            if (!_isEventHandlersForPlayerSetup)
                return;

            _player.MediaItemFinished -= _player_MediaItemFinished;
            _player.StateChanged -= _player_StateChanged;

            _isEventHandlersForPlayerSetup = false;
        }

        private static void PrePlayInitializationIOS()
        {
            try
            {
                // Only iOS needs the stored init action; other platforms are marked initialized
                // and return.
                if (Device.RuntimePlatform != Device.iOS)
                {
                    _isMediaPlayerInitalized = true;
                    return;
                }

                // Passing null means only an action stored earlier can run; if none is stored,
                // nothing runs and the flag stays false, so a later call tries again.
                EnsureCrossMediaManagerInitialized(null);

                PlatformDelegates.DisablePlayerWaiting();
            }
            catch (Exception ex)
            {
                Logger.Error("PrePlayInitializationIOS error", ex);
            }
        }

        public static void EnsureCrossMediaManagerInitialized(Action initAction)
        {
            try
            {
                if (_isMediaPlayerInitalized)
                    return;

                // A non-null action replaces the stored one, and a null one reuses whatever was
                // stored before.
                if (initAction != null)
                    _mediaPlayerInitAction = initAction;

                if (_mediaPlayerInitAction == null)
                    return;

                // The flag is set only after the action returns; if it throws, the error is logged
                // and the next call runs it again.
                _mediaPlayerInitAction();

                _isMediaPlayerInitalized = true;

                Logger.Log("CrossMediaManagerInitialized: SUCCESS");
            }
            catch (Exception ex)
            {
                Logger.Error("EnsureCrossMediaManagerInitialized error", ex);
            }
        }

        public static async Task InitPageAndGo(PodcastModel podcast, bool isFromPodcastPage = false)
        {
            try
            {
                // Stops the review page's player before this podcast is prepared.
                if (ListenReviewPage.ViewModel.IsPlaying)
                    await ListenReviewPage.StopPlayer(true);

                _isFromPodcastDetailsPage = isFromPodcastPage;

                bool initResult = await InitPage(podcast);

                // InitPage returns false when the podcast has no Mp3File or preparing it throws,
                // and the user then gets an information alert instead of navigation.
                if (initResult)
                    await AppShell.GotoAsync<ListenPodcastPage>(null);
                else
                    App.Alert("Podcast is being created! Thank you for your patience.", "Information", "OK");
            }
            catch (Exception ex)
            {
                Logger.Error("ListenPodcastPage.InitPageAndGo", ex);
            }
        }

        private static async void _player_MediaItemFinished(object sender, MediaManager.Media.MediaItemEventArgs e)
        {
            // On Android, a finished item does not move to the next podcast while the view model
            // reports not playing.
            if (App.IsAndroid && !ViewModel.IsPlaying)
                return;

            await PlayNextPodcast();
        }

        [HandleExceptions]
        private static void _player_StateChanged(object sender, MediaManager.Playback.StateChangedEventArgs e)
        {
            // OnPause runs on every state change; only the Playing case calls OnPlay again
            // afterwards.
            PlayBox.OnPause();

            switch (e.State)
            {
                // Playing enables the buttons that InitPage and PlayPodcast disabled and clears
                // the busy flag that OnPlayButtonClick set.
                case MediaPlayerState.Playing:
                    {
                        ViewModel.IsPlayerButtonsEnabled = true;
                        ViewModel.IsPlaying = true;
                        ViewModel.IsBusy = false;

                        PlayBox.OnPlay(ViewModel.Podcast);

                        StartTrackAudio();

                        break;
                    }
                case MediaPlayerState.Paused:
                    {
                        ViewModel.IsPlaying = false;

                        EndTrackAudio("paused");

                        break;
                    }
                case MediaPlayerState.Stopped:
                    {
                        ViewModel.IsBusy = false;
                        ViewModel.DurationAsStr = "";

                        EndTrackAudio("stopped");
                        break;
                    }
                // Failed leaves the view model unchanged.
                case MediaPlayerState.Failed:
                    {
                        break;
                    }
                // Any other state shows "Loading..." in place of the duration.
                default:
                    {
                        ViewModel.DurationAsStr = "Loading...";

                        break;
                    }
            }
        }

        private static async Task<bool> IsPodcastAlreadyPlaying(PodcastModel podcast)
        {
            try
            {
                // A stopped player counts as not playing, whatever podcast the view model holds.
                if (_player.State == MediaPlayerState.Stopped)
                    return false;

                // Podcasts are matched by Title; on a match the passed instance replaces the
                // stored one, so the page shows it.
                if (ViewModel.Podcast?.Title == podcast?.Title)
                {
                    ViewModel.Podcast = podcast;
                    return true;
                }

                // A different podcast is playing, so it is stopped with false, which keeps the
                // event subscriptions for InitPage to reuse.
                await StopPlayer(false);

                return false;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<bool> InitPage(PodcastModel podcast, bool forceInit = false)
        {
            try
            {
                // With no Mp3File the result is false, which InitPageAndGo reports as the podcast
                // still being created.
                if (string.IsNullOrWhiteSpace(podcast?.Mp3File))
                    return false;

                _isPodcastAlreadyPlaying = await IsPodcastAlreadyPlaying(podcast);

                // forceInit rebuilds the view model even when the same podcast is already playing.
                if (_isPodcastAlreadyPlaying && !forceInit)
                    return true;

                ViewModel.Title = podcast.Title;
                ViewModel.Podcast = podcast;
                // IndexOf is zero-based, so adding 1 gives a position from 1; a podcast not in the
                // list gives -1 + 1 = 0, which the next check raises to 1.
                ViewModel.CurrentPodcastNumber = StoragePodcasts.Podcasts.IndexOf(podcast) + 1;

                if (ViewModel.CurrentPodcastNumber <= 0)
                    ViewModel.CurrentPodcastNumber = 1;

                // Buttons stay disabled until the StateChanged handler sees Playing.
                ViewModel.IsPlayerButtonsEnabled = false;

                SetupPlayerEventHandlers();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("ListenPodcastPage.Init", ex);
                return false;
            }
        }

        private void UpdateSliderPosition()
        {
            // Returns at once if a loop is already running for this instance.
            if (_taskCounter > 0) // Multiplie calls
                return;

            _taskCounter++;

            // Runs on a pool thread started by StartSlider and posts one UI update per second to
            // the main thread; cancellation is checked once per pass, so the loop can end up to
            // about a second after Cancel.
            while (true)
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    _taskCounter--;
                    return;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (_player.Duration != TimeSpan.Zero)
                    {
                        ViewModel.DurationAsStr = Utils.GetReadableTime(DurationTotalSeconds);
                    }

                    ViewModel.SecondsPlayedAsStr = Utils.GetReadableTime(PositionTotalSeconds);
                    // The slider holds a fraction of the track, e.g. 90 s played of 1800 s gives
                    // 0.05.
                    ViewModel.SliderPosition = PositionTotalSeconds / DurationTotalSeconds;
                });

                Thread.Sleep(1000);
            }
        }

        [HandleExceptions]
        private static void StopSlider()
        {
            // Only acts once StartSlider has run; Wait blocks the caller until the loop sees
            // cancellation, which can take up to about a second.
            if (_currentUpdateSliderTask != null)
            {
                _cancellationTokenSource.Cancel();
                _currentUpdateSliderTask.Wait();
            }
        }

        private void StartSlider()
        {
            // Each start makes a new source and token, which the new loop reads through the static
            // token field.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            _currentUpdateSliderTask = Task.Run(() =>
            {
                UpdateSliderPosition();
            });
        }

        [HandleExceptions]
        internal static void OnAppResumed()
        {
            // A player that is not stopped marks the podcast as already playing, so the next
            // OnAppearing does not restart it.
            if(_player != null)
            {
                if(!_player.IsStopped())
                _isPodcastAlreadyPlaying = true;
            }
        }

        public static void OnOpenFromPlayBox()
        {
            // Opened from the PlayBox, so GoBack returns to the library instead of the podcast
            // page.
            _isFromPodcastDetailsPage = false;
            OnAppResumed();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Only a podcast that is not already playing starts the slider and playback here.
            if (!_isPodcastAlreadyPlaying)
            {
                if (ListenReviewPage.ViewModel.IsPlaying)
                    await ListenReviewPage.StopPlayer(true);

                StartSlider();

                await PlayPodcast(ViewModel.Podcast);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        private static async Task PlayNextPodcast()
        {
            try
            {
                var podcasts = StoragePodcasts.Podcasts;

                // Numbers run from 1 to Count and wrap: with 5 podcasts, 5 becomes 1 and 3 becomes
                // 4; the list index is the number minus 1.
                if (ViewModel.CurrentPodcastNumber == podcasts.Count)
                    ViewModel.CurrentPodcastNumber = 1;
                else
                    ViewModel.CurrentPodcastNumber++;

                await PlayPodcast(podcasts[ViewModel.CurrentPodcastNumber - 1]);
            }
            catch (Exception ex)
            {
                App.Error("Unable to play next podcast - " + ex.Message, "Oops!", "OK");
            }
        }

        private async Task PlayPrevPodcast()
        {
            try
            {
                var podcasts = StoragePodcasts.Podcasts;

                // Wraps the other way: with 5 podcasts, 1 becomes 5 and 4 becomes 3.
                if (ViewModel.CurrentPodcastNumber <= 1)
                    ViewModel.CurrentPodcastNumber = podcasts.Count;
                else
                    ViewModel.CurrentPodcastNumber--;

                await PlayPodcast(podcasts[ViewModel.CurrentPodcastNumber - 1]);
            }
            catch (Exception ex)
            {
                App.Error("Unable to play previous podcast - " + ex.Message, "Oops!", "OK");
            }
        }

        private static async Task PlayPodcast(PodcastModel podcast)
        {
            ViewModel.IsPlayerButtonsEnabled = false;

            try
            {
                // Stops anything already playing; errors while stopping are ignored so the new
                // podcast still starts.
                if (_player.IsPlaying())
                    await _player.Stop();
                ViewModel.DurationAsStr = "";
            }
            catch { }

            // Clears the flag on the previous podcast model before it is replaced.
            if (ViewModel.Podcast != null)
                ViewModel.Podcast.IsPlaying = false;

            ViewModel.Title = podcast.Title;
            ViewModel.Podcast = podcast;

            ViewModel.ResetPlayer();

            try
            {
                // A downloaded podcast plays from its local file; otherwise the remote Mp3File is
                // used.
                string audioFile = podcast.IsDownloaded ? podcast.GetAudioFile() : podcast.Mp3File;

                PrePlayInitializationIOS();

                // Set to true when Play succeeds; if every attempt fails, TryPlayAttempts throws,
                // and the alert below shows the message with the player state.
                podcast.IsPlaying = await TryPlayAttempts(audioFile);
            }
            catch (Exception ex)
            {
                string playerState = _player.State.ToString();

                App.Alert("Unable to play podcast - " + ex.Message + ".\r\nPlayer state: " + playerState, "Information", "OK");
            }
        }

        private static async Task<bool> TryPlayAttempts(string podcastUrl)
        {
            // On iOS a player that is not stopped is stopped before the first attempt.
            if(App.IsiOS)
            {
                try
                {
                    if (!_player.IsStopped())
                        await _player.Stop();
                }
                catch { }
            }

            // Each failed attempt replaces this exception, and the last one is thrown once the
            // attempts run out.
            Exception lastException = new Exception("Error");

            int attempsCount = 0;
            // Up to 10 attempts, 500 ms apart, so about 5 seconds at worst; the first successful
            // Play returns true.
            do
            {
                try
                {
                    await _player.Play(podcastUrl);
                    return true;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }

                await Task.Delay(500);
                attempsCount++;

            } while (attempsCount < 10);

            throw lastException;
        }

        private async void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            try
            {
                // The slider value is a fraction of the track, e.g. 0.25 of 1200 s gives 300 s.
                var seconds = (int)(e.NewValue * DurationTotalSeconds);

                if (Device.RuntimePlatform == Device.Android)
                {
                        // A value within a second of where the player is (the one-second refresh or
                        // a skip button set it) needs no seek; only the user's moves seek.
                        if (Math.Abs(e.NewValue * DurationTotalSeconds - PositionTotalSeconds) < 1)
                            return;

                        _isSeeking = true;

                        // A target of 0 seconds becomes 1 second.
                        if (seconds == 0)
                            seconds = 1;

                        await _player.SeekTo(TimeSpan.FromSeconds(seconds));

                         _isSeeking = false;
                }
                else
                {
                    // Moves smaller than 1% of the track are ignored, e.g. going from 0.500 to
                    // 0.505.
                    double delta = Math.Abs(e.NewValue - e.OldValue);

                    if (delta < 0.01)
                        return;

                    // Dragging to the very end seeks one second before the end.
                    if (e.NewValue >= 1)
                        seconds = (int)DurationTotalSeconds - 1;

                    if (seconds == 0)
                        seconds = 1;

                    await _player.SeekTo(TimeSpan.FromSeconds(seconds));
                }
            }
            catch { }
        }

        private void RewindBack_Clicked(object sender, System.EventArgs e)
        {
            try
            {
                // Goes back 15 s and stops at 1 s, e.g. 40 s becomes 25 s and 10 s becomes 1 s.
                double currentValue = PositionTotalSeconds;

                if (currentValue <= 15)
                    currentValue = 1;
                else
                    currentValue -= 15;

                _player.SeekTo(TimeSpan.FromSeconds(currentValue));

                // Moves the slider at once instead of waiting for the next one-second refresh.
                ViewModel.SliderPosition = currentValue / DurationTotalSeconds;
            }
            catch { }
        }

        private void RewindForward_Clicked(object sender, System.EventArgs e)
        {
            try
            {
                double currentValue = PositionTotalSeconds;

                // Goes forward 15 s and stops one second before the end, e.g. at 590 s of 600 s
                // the target is 599 s.
                if (currentValue + 15 >= DurationTotalSeconds)
                    currentValue = DurationTotalSeconds - 1;
                else
                    currentValue += 15;

                _player.SeekTo(TimeSpan.FromSeconds(currentValue));

                ViewModel.SliderPosition = currentValue / DurationTotalSeconds;
            }
            catch { }
        }

        [HandleExceptionsAlert(false)]
        public static void OnPlayButtonClick()
        {
            // Toggles the flag first and plays or pauses to match it; the busy flag set here is
            // cleared when the Playing state arrives.
            ViewModel.IsPlaying = !ViewModel.IsPlaying;

            if (ViewModel.IsPlaying)
            {
                ViewModel.IsBusy = true;
                _player.Play();
            }
            else
                _player.Pause();
        }

        private void PlayButton_Clicked(object sender, System.EventArgs e)
        {
            OnPlayButtonClick();
        }

        private async void NextButton_Clicked(object sender, System.EventArgs e)
        {
            await PlayNextPodcast();
        }

        private async void PrevButton_Clicked(object sender, System.EventArgs e)
        {
            await PlayPrevPodcast();
        }

        public static async Task StopPlayer(bool resetEventHandlers = true)
        {
            try
            {
                // Stops the player, resets the view model and stops the slider; passing false
                // keeps the event subscriptions for later reuse.
                await _player?.Stop();

                ViewModel.ResetPlayer();

                StopSlider();

                if (resetEventHandlers)
                    RemovePlayerEventHandlers();
            }
            catch(Exception ex)
            {
                App.Alert("Unable to stop player", "Information", "OK");
                Logger.Error("Unable to stop player", ex);
            }
        }

        private void GoBack()
        {
            // Returns to the podcast page if the player was opened from it; otherwise it
            // reinitializes and opens the library.
            if (_isFromPodcastDetailsPage == true)
                AppShell.Goto<PodcastPage>("//main");
            else
            {
                LibraryPodcastsPage.InitView();
                AppShell.Goto<LibraryPodcastsPage>(null);
            }
        }

        private void CloseButton_Clicked(object sender, System.EventArgs e)
        {
            GoBack();
        }

        private void DownloadButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // An already downloaded podcast only gets an alert.
                if(ViewModel.Podcast.IsDownloaded)
                {
                    App.Alert("Podcast already downloaded", "Information", "OK");
                    return;
                }

                ViewModel.IsDownloadButtonEnabled = false;

                // Prepares PodcastPage with this podcast, then runs its download on a pool thread
                // without awaiting it; the finally block calls UpdateUI on both the success and
                // error paths.
                PodcastPage.InitPage(ViewModel.Podcast, true);

                Task.Run(() => { return PodcastPage.OnDownloadClicked(); });

                return;
            }
            catch (Exception ex)
            {
                App.Error("Unable to download podcast - " + ex.Message, "Oops!", "OK");
            }
            finally
            {
                ViewModel.UpdateUI();
            }
        }

        [HandleExceptions]
        private static void StartTrackAudio()
        {
            AC.StartTrackPodcast(ViewModel.Podcast.Title);
        }

        [HandleExceptions]
        private static void EndTrackAudio(string reason)
        {
            // reason is "paused" or "stopped", as passed by the state handler.
            AC.EndTrackPodcast(ViewModel.Podcast.Title, reason);
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            // The back button behaves like the close button.
            CloseButton_Clicked(null, null);
        }
    }
}
