/*
 * Plays a single review's audio through the shared MediaManager player and moves between the
 * reviews of that review's issue. The static InitPageAndGo checks lock state, stops the podcast
 * player, prepares the static view model and navigates here. OnAppearing then starts a background
 * slider loop and plays the review. Player events are wired once behind a static flag; they update
 * the view model, record audio start and end, and chain to the next review when a track finishes.
 * Most state is static, so it outlives page instances, and StopPlayer tears down playback, the
 * slider loop and optionally the event handlers.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TalsaTia.Controls;
using TalsaTia.Models;
using TalsaTia.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MediaManager;
using MediaManager.Media;
using MediaManager.Player;
using MediaManager.Playback;
using MediaManager.Library;
using MethodBoundaryAspect.Fody.Attributes;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListenReviewPage : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Static so that every page instance and the static player handlers share one view model;
        /// each new page binds to it in its constructor.
        /// </summary>
        public static ListenReviewPageViewModel ViewModel { get; set; } = new ListenReviewPageViewModel();

        /// <summary>
        /// Together with _isFromMainPage, chooses where GoBack navigates; both are set by
        /// InitPageAndGo, and OnOpenFromPlayBox also sets _isFromMainPage.
        /// </summary>
        private static bool _isFromIssuesPage;
        private static bool _isFromMainPage;
        private bool _isSeeking = false;
        /// <summary>
        /// When true, OnAppearing skips starting the slider and playback, so reopening the page
        /// leaves the current track running; InitPage and OnAppResumed set it.
        /// </summary>
        private static bool _isReviewAlreadyPlaying = false;
        /// <summary>
        /// Guards against subscribing the player handlers twice, which would make every event run
        /// its handler twice.
        /// </summary>
        private static bool _isEventHandlersForPlayerSetup = false;
        private double? _width = null;
        private double? _height = null;
        /// <summary>
        /// The stored action lets a later call with a null argument still run the action that an
        /// earlier call supplied.
        /// </summary>
        private static bool _isMediaPlayerInitalized = false;
        private static Action _mediaPlayerInitAction = null;
        /// <summary>
        /// Per page instance; UpdateSliderPosition uses it to return at once while a loop is
        /// already running.
        /// </summary>
        private int _taskCounter = 0;

        /// <summary>
        /// Reads the library's current instance on every access rather than caching it.
        /// </summary>
        private static MediaManager.IMediaManager _player
        {
            get { return MediaManager.CrossMediaManager.Current; }
        }

        /// <summary>
        /// Static so that StopSlider can cancel a loop started by StartSlider on any page instance;
        /// StartSlider replaces all three values.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource;
        private static CancellationToken _cancellationToken;
        private static Task _currentUpdateSliderTask;

        private double PositionTotalSeconds => _player.Position.TotalSeconds;

        /// <summary>
        /// Example: with the duration still unknown, a position of 0 gives 0 / 0.1 = 0 for the
        /// slider rather than NaN.
        /// </summary>
        private double DurationTotalSeconds
        {
            get
            {
                if (_player.Duration != TimeSpan.Zero)
                {
                    return _player.Duration.TotalSeconds;
                }

                return 0.1; // not zero to avoid 0 / 0
            }
        }

        public ListenReviewPage()
        {
            InitializeComponent();

            BindingContext = ViewModel;

            PrePlayInitializationIOS();
        }

        /// <summary>
        /// On platforms other than iOS it only marks the player as initialized. On iOS it runs the
        /// stored init action if there is one, then calls the platform delegate. It runs from the
        /// constructor and again before every play.
        /// </summary>
        private static void PrePlayInitializationIOS()
        {
            try
            {
                if (Xamarin.Forms.Device.RuntimePlatform != "iOS")
                {
                    _isMediaPlayerInitalized = true;
                    return;
                }
                
                EnsureCrossMediaManagerInitialized(null);

                PlatformDelegates.DisablePlayerWaiting();
            }
            catch (Exception e)
            {
                Logger.Error("PrePlayInitializationIOS error", e);
            }
        }

        /// <summary>
        /// A non-null argument replaces the stored action, and a null argument reuses it. With no
        /// action stored, the call returns without setting the flag. If the action throws, the flag
        /// stays false, so the next call retries. Once the flag is set, later calls do nothing.
        /// </summary>
        public static void EnsureCrossMediaManagerInitialized(Action initAction)
        {
            try
            {
                if (_isMediaPlayerInitalized)
                {
                    return;
                }

                if (initAction != null)
                {
                    _mediaPlayerInitAction = initAction;
                }

                if (_mediaPlayerInitAction == null)
                {
                    return;
                }

                _mediaPlayerInitAction();

                _isMediaPlayerInitalized = true;

                Logger.Log("CrossMediaManagerInitialized: SUCCESS", null);
            }
            catch (Exception e)
            {
                Logger.Error("EnsureCrossMediaManagerInitialized error", e);
            }
        }

        private static void SetupPlayerEventHandlers()
        {
            if (_isEventHandlersForPlayerSetup)
            {
                return;
            }

            // ClearQueueOnPlay makes each Play call replace the queue instead of appending to it.
            _player.MediaItemFinished += _player_MediaItemFinished;
            _player.StateChanged += _player_StateChanged;
            _player.ClearQueueOnPlay = true;

            _isEventHandlersForPlayerSetup = true;
        }

        private static void RemovePlayerEventHandlers()
        {
            if (!_isEventHandlersForPlayerSetup)
            {
                return;
            }
            
            _player.MediaItemFinished -= _player_MediaItemFinished;
            _player.StateChanged -= _player_StateChanged;

            _isEventHandlersForPlayerSetup = false;
        }

        /// <summary>
        /// Locked content shows the trial popup and stops here. isFromDownloadsPage is stored in
        /// _isFromMainPage. When InitPage fails, the user gets an alert and no navigation happens.
        /// Navigating triggers OnAppearing, which starts playback unless the same review is already
        /// playing.
        /// </summary>
        public static async Task InitPageAndGo(ReviewModel review, bool isFromIssuePage = false, bool isFromDownloadsPage = false)
        {
            try
            {
                if (review?.IsLockedContent ?? false)
                {
                    PayTrialPopup.Show();
                    return;
                }

                if (ListenPodcastPage.ViewModel.IsPlaying)
                {
                    await ListenPodcastPage.StopPlayer();
                }

                _isFromIssuesPage = isFromIssuePage;
                _isFromMainPage = isFromDownloadsPage;

                var resultInited = await InitPage(review);
                
                if (!resultInited)
                {
                    App.Alert("Audio for this issue is being created! Thank you for your patience.");
                    return;
                }

                await AppShell.GotoAsync<ListenReviewPage>();
            }
            catch (Exception e)
            {
                Logger.Error("ListenReviewPage.InitPageAndGo", e);
            }
        }

        /// <summary>
        /// This is an async void event handler, so the catch keeps a failure from escaping to the
        /// event source. PlayNextReview shows the trial popup for free users instead of advancing.
        /// </summary>
        private static async void _player_MediaItemFinished(object sender, MediaItemEventArgs e)
        {
            try
            {
                var review = ViewModel.Review;

                await AchievementsReviewTracker.Instance.TrackListenAsRead(review);

                await PlayNextReview();
            }
            catch (Exception exc)
            {
                Logger.Error("Unable to play next review", exc);
            }
        }

        /// <summary>
        /// PlayBox.OnPause runs on every state change, including Playing, where OnPlay follows.
        /// Stopped or Failed clears busy and the duration text and ends tracking as "stopped".
        /// Paused clears IsPlaying and ends tracking as "paused". Other non-playing states show
        /// "Loading...". Playing enables the buttons and starts tracking.
        /// </summary>
        [HandleExceptions]
        private static void _player_StateChanged(object sender, StateChangedEventArgs e)
        {
            PlayBox.OnPause();

            if (e.State != MediaPlayerState.Playing)
            {
                if (e.State != MediaPlayerState.Paused)
                {
                    ViewModel.DurationAsStr = "Loading...";
                }

                if (e.State == MediaPlayerState.Stopped || e.State == MediaPlayerState.Failed)
                {
                    ViewModel.IsBusy = false;
                    ViewModel.DurationAsStr = "";
                    EndTrackAudio("stopped");
                }
                else if (e.State == MediaPlayerState.Paused)
                {
                    ViewModel.IsPlaying = false;
                    EndTrackAudio("paused");
                }

                return;
            }

            ViewModel.IsPlayerButtonsEnabled = true;
            ViewModel.IsPlaying = true;
            PlayBox.OnPlay(ViewModel.Review);
            StartTrackAudio();
        }

        /// <summary>
        /// Returns true only when the player is not stopped and both reviews have the same
        /// StudyTitle; two null titles also count as a match. Otherwise it stops the player but
        /// keeps the handlers subscribed, so the new review reuses them. Any exception yields
        /// false.
        /// </summary>
        private static async Task<bool> IsReviewAlreadyPlaying(ReviewModel review)
        {
            try
            {
                if (_player.State == MediaPlayerState.Stopped)
                {
                    return false;
                }

                if (ViewModel.Review?.StudyTitle == review?.StudyTitle)
                {
                    ViewModel.Review = review; // !!! Must setup for PayTrialPromo show flow
                    return true;
                }

                // Player has already initialized. Need to stop before set up a new review
                await StopPlayer(false);

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for an empty audio URL, a review with no issue, or an exception; true lets
        /// the caller navigate. When the same review is already playing, it returns true before
        /// changing the title or number.
        /// </summary>
        private static async Task<bool> InitPage(ReviewModel review)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(review?.AudioUrl))
                {
                    return false;
                }

                _isReviewAlreadyPlaying = await IsReviewAlreadyPlaying(review);
                if (_isReviewAlreadyPlaying)
                {
                    return true;
                }

                var issue = StorageLibrary.GetIssue(review);

                if (issue == null)
                {
                    return false;
                }

                ViewModel.Title = review.Title;
                ViewModel.Review = review;
                // Converts the zero-based index to a one-based number; for example, index 2
                // becomes review 3.
                ViewModel.CurrentReviewNumber = issue.Reviews.IndexOf(review) + 1;
                if (ViewModel.CurrentReviewNumber <= 0)
                {
                    ViewModel.CurrentReviewNumber = 1; // for case when review exists but was removed from list
                }

                // The buttons stay disabled until the StateChanged handler sees Playing.
                ViewModel.IsPlayerButtonsEnabled = false;

                SetupPlayerEventHandlers();

                return true;
            }
            catch (Exception e)
            {
                Logger.Error("ListenReviewPage.Init", e);
                return false;
            }
        }

        /// <summary>
        /// Runs on a worker thread started by StartSlider. It sleeps 1000 ms per tick and exits
        /// when the token is cancelled. Each tick queues UI work to the main thread: it restores
        /// the slider from the player when the slider is at zero and the saved state matches the
        /// current URL, saves any non-zero position, then refreshes the time texts and the slider.
        /// Example: position 30 s of 120 s gives a slider value of 0.25.
        /// </summary>
        private void UpdateSliderPosition()
        {
            if (_taskCounter > 0)
            {
                return;
            }

            _taskCounter++;

            while (true)
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    _taskCounter--;
                    return;
                }

                // BeginInvokeOnMainThread returns without waiting, so the loop keeps its
                // one-second cadence however long the UI work takes.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (Math.Abs(ViewModel.SliderPosition) <= 0.001)
                    {
                        var playerSavedState = PlayerState.LoadListenReviewPlayerState();
                        var isNeedToPlay = (_player.IsPlaying() || ViewModel.IsPlaying) && (ViewModel.SliderPosition <= 0.001);

                        if (isNeedToPlay)
                        {
                            if ((playerSavedState != null) && (ViewModel.Review?.AudioUrl == playerSavedState.AudioUrl))
                            {
                                ViewModel.SliderPosition = _player.Position.TotalSeconds / _player.Duration.TotalSeconds;
                            }
                        }
                    }

                    if (Math.Abs(ViewModel.SliderPosition) > 0.001)
                    {
                        // Saved on every tick while the slider is non-zero, so the stored state
                        // lags the real position by at most about one second.
                        PlayerState.SaveListenReviewPlayerState(
                            new PlayerState()
                            {
                                SliderPosition = ViewModel.SliderPosition,
                                AudioUrl = ViewModel.Review?.AudioUrl,
                                Type = ViewModel.Review?.GetType().Name,
                                CoverImageUrl = ViewModel.Review?.CoverAudioImageUrl,
                                Title = ViewModel.Review?.Title,
                                DurationAsStr = ViewModel.DurationAsStr
                            }
                        );
                    }

                    if (_player.Duration != TimeSpan.Zero)
                    {
                        ViewModel.DurationAsStr = Utils.GetReadableTime(DurationTotalSeconds);
                    }

                    ViewModel.SecondsPlayedAsStr = Utils.GetReadableTime(PositionTotalSeconds);
                    ViewModel.SliderPosition = PositionTotalSeconds / DurationTotalSeconds;
                });

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Cancels the token, then blocks until the loop notices on its next check; this can take
        /// up to about one second because the loop sleeps between checks.
        /// </summary>
        [HandleExceptions]
        private static void StopSlider()
        {
            if (_currentUpdateSliderTask != null)
            {
                _cancellationTokenSource.Cancel();
                _currentUpdateSliderTask.Wait();
            }
        }

        /// <summary>
        /// Creates a fresh token source for each start, so cancelling one loop never affects a loop
        /// started later.
        /// </summary>
        private void StartSlider()
        {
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
            if (_player == null)
            {
                return;
            }

            if (!_player.IsStopped())
            {
                _isReviewAlreadyPlaying = true;
            }
        }

        /// <summary>
        /// Treats opening from the PlayBox like coming from the main page, so GoBack then returns
        /// to the main page.
        /// </summary>
        public static void OnOpenFromPlayBox()
        {
            _isFromMainPage = true;
            OnAppResumed();
        }

        /// <summary>
        /// When the same review is already playing, nothing is started here, including the slider
        /// loop.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (!_isReviewAlreadyPlaying)
            {
                if (ListenPodcastPage.ViewModel.IsPlaying)
                {
                    await ListenPodcastPage.StopPlayer();
                }

                StartSlider();

                await PlayReview(ViewModel.Review);

                AchievementsReviewTracker.Instance.ShowListenReviewPopupOptional();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Static so that the MediaItemFinished handler can call it. It relies on ViewModel.Issue,
        /// which PlayReview sets. The number wraps: with 5 reviews, 5 goes to 1 and 3 goes to 4.
        /// The list index is the number minus one.
        /// </summary>
        private static async Task<bool> PlayNextReview()
        {
            try
            {
                if (StorageUsers.IsFreeUser)
                {
                    await Device.InvokeOnMainThreadAsync(() => PayTrialPopup.Show());
                    return false;
                }

                var reviews = ViewModel.Issue.Reviews;
                ViewModel.CurrentReviewNumber = ViewModel.CurrentReviewNumber == reviews.Count ? 1 : ViewModel.CurrentReviewNumber + 1;

                await PlayReview(reviews[ViewModel.CurrentReviewNumber - 1]);

                return true;
            }
            catch (Exception exc)
            {
                App.Error("Unable to play next review - " + exc.Message, "Oops!");
            }
            return false;
        }

        private async Task PlayPrevReview()
        {
            try
            {
                if (StorageUsers.IsFreeUser)
                {
                    await Device.InvokeOnMainThreadAsync(() => PayTrialPopup.Show());
                    return;
                }

                // Wraps backward: with 5 reviews, review 1 goes to 5, and 4 goes to 3.
                ViewModel.CurrentReviewNumber = ViewModel.CurrentReviewNumber <= 1 ? ViewModel.Issue.Reviews.Count : ViewModel.CurrentReviewNumber - 1;

                await PlayReview(ViewModel.Issue.Reviews[ViewModel.CurrentReviewNumber - 1]);
            }
            catch (Exception exc)
            {
                App.Error("Unable to play previous review - " + exc.Message, "Oops!");
            }
        }

        /// <summary>
        /// Stops current playback first and ignores any failure to do so. It then resets the view
        /// model and looks up the issue. A downloaded review plays from its local file, otherwise
        /// from its URL. The iOS init step runs before every play, and the loading popup is hidden
        /// whether or not playback started.
        /// </summary>
        private static async Task PlayReview(ReviewModel review)
        {
            try
            {
                if (MediaManager.MediaManagerExtensions.IsPlaying(_player))
                {
                    await _player.Stop();
                }
            }
            catch
            {
            }

            ViewModel.IsPlayerButtonsEnabled = false;

            ViewModel.Title = review.Title;
            ViewModel.Review = review;
            ViewModel.Issue = StorageLibrary.GetIssue(review);

            ViewModel.ResetPlayer();

            App.Assert(ListenReviewPage.ViewModel.Issue != null, "Related issue not found for review '" + review.Title + "'");

            try
            {
                var audioFile = review.IsAudioDownloaded ? review.GetAudioFile() : review.AudioUrl;
                
                PrePlayInitializationIOS();

                await _player.Play(audioFile);
            }
            catch (Exception e)
            {
                App.Error("Unable to play file - " + e.Message, "Oops!");
            }
            finally
            {
                LoadingContentPopup.Hide();
            }
        }
        
        /// <summary>
        /// Seeks only when the slider is above zero and the new value differs from
        /// ViewModel.SliderPosition by more than 0.01. Example: a new value of 0.5 with a 240000 ms
        /// duration seeks to 120000 ms.
        /// </summary>
        private async void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            try
            {
                if (ViewModel.SliderPosition > 0.0 && Math.Abs(e.NewValue - ViewModel.SliderPosition) > 0.01)
                {
                    var duration = _player.Duration.TotalMilliseconds;
                    var newPosMs = (int)(e.NewValue * duration);

                    await _player.SeekTo(TimeSpan.FromMilliseconds(newPosMs));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Positions of 15 s or less jump to 1 s; otherwise the player goes back 15 s, so 40 s
        /// becomes 25 s. The seek is not awaited, so the slider moves immediately.
        /// </summary>
        private void RewindBack_Clicked(object sender, EventArgs e)
        {
            try
            {
                double newPos;

                if (PositionTotalSeconds <= 15)
                {
                    newPos = 1;
                }
                else
                {
                    newPos = PositionTotalSeconds - 15;
                }

                _player.SeekTo(TimeSpan.FromSeconds(newPos));

                ViewModel.SliderPosition = newPos / DurationTotalSeconds;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops one second before the end: with a 100 s duration and a 90 s position, 105 ≥ 100,
        /// so the target is 99 s; at 50 s the target is 65 s.
        /// </summary>
        private void RewindForward_Clicked(object sender, EventArgs e)
        {
            try
            {
                double newPos;

                if ((PositionTotalSeconds + 15) >= DurationTotalSeconds)
                {
                    newPos = DurationTotalSeconds - 1;
                }
                else
                {
                    newPos = PositionTotalSeconds + 15;
                }

                _player.SeekTo(TimeSpan.FromSeconds(newPos));

                ViewModel.SliderPosition = newPos / DurationTotalSeconds;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flips the view model flag first and drives the player from the new value; Play without
        /// an argument resumes the current item.
        /// </summary>
        [HandleExceptionsAlert(false)]
        public static void OnPlayButtonClick()
        {
            ViewModel.IsPlaying = !ViewModel.IsPlaying;

            if (ViewModel.IsPlaying)
            {
                _player.Play();
            }
            else
            {
                _player.Pause();
            }
        }

        private void PlayButton_Clicked(object sender, EventArgs e)
        {
            OnPlayButtonClick();
        }

        private async void NextButton_Clicked(object sender, EventArgs e)
        {
            await PlayNextReview();
        }

        private async void PrevButton_Clicked(object sender, EventArgs e)
        {
            await PlayPrevReview();
        }

        /// <summary>
        /// Order matters: stop playback, reset the view model, then block while the slider loop
        /// ends. Handlers are detached only when resetEventHandlers is true; IsReviewAlreadyPlaying
        /// passes false so a following review keeps them.
        /// </summary>
        public static async Task StopPlayer(bool resetEventHandlers = true)
        {
            try
            {
                await _player?.Stop();

                ViewModel.ResetPlayer();
                
                StopSlider();

                if (resetEventHandlers)
                { 
                    RemovePlayerEventHandlers();
                }
            }
            catch (Exception exc)
            {
                App.Alert("Unable to stop player - " + exc.Message);
                Logger.Error("Unable to stop player", exc);
            }
        }

        /// <summary>
        /// The issues page takes priority over the main page; with neither flag set, it returns to
        /// ReadReviewPage.
        /// </summary>
        private void GoBack()
        {
            if (_isFromIssuesPage)
            {
                AppShell.Goto<IssuePage>("//main");
                return;
            }

            if (_isFromMainPage)
            {
                AppShell.GotoMain();
                return;
            }

            AppShell.Goto<ReadReviewPage>("//main");
        }

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            GoBack();
        }

        /// <summary>
        /// The button is disabled before the download starts, so repeated taps cannot start a
        /// second download.
        /// </summary>
        private async void DownloadButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (ViewModel.Review.IsAudioDownloaded)
                {
                    App.Alert("Review already downloaded");
                    return;
                }

                ViewModel.IsDownloadButtonEnabled = false;

                await SharedRoutines.DownloadReview(ViewModel.Review, (r) =>
                {
                    ViewModel.UpdateUI();

                }, false, false, true);
            }
            catch (Exception exc)
            {
                App.Error("Unable to download audio - " + exc.Message, "Oops!");
            }
        }

        /// <summary>
        /// Runs on the thread pool and does not wait, so the click handler returns immediately; the
        /// callback refreshes the UI with UpdateUI(true).
        /// </summary>
        private void StarButton_Clicked(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                return SharedRoutines.MarkFavorite(ViewModel.Review, (r) =>
                {
                    ViewModel.UpdateUI(true);
                });
            });
        }

        [HandleExceptions]
        private void ReadButton_Clicked(object sender, EventArgs e)
        {
            // Passes _isFromIssuesPage on so that ReadReviewPage can return to the same origin.
            ReadReviewPage.InitPage(ViewModel.Review, true, true, false, _isFromIssuesPage);
            AppShell.Goto<ReadReviewPage>("//main");
        }

        [HandleExceptions]
        private static void StartTrackAudio()
        {
            AC.StartTrackAudio(ViewModel.Review.Title);
        }

        [HandleExceptions]
        private static void EndTrackAudio(string reason)
        {
            AC.EndTrackAudio(ViewModel.Review.Title, ViewModel.Review.IssueNumber, reason);
        }

        /// <summary>
        /// The hardware back button does the same as the close button.
        /// </summary>
        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            CloseButton_Clicked(null, null);
        }

        /// <summary>
        /// Builds the file name and path from the issue year, the month number string and the
        /// review number. The review number gets a leading zero below 10 for year 2019 with month
        /// number 8 or more, or for any year from 2020; for example, review 3 in 2021 becomes "03".
        /// A year that does not parse as an integer leaves the number unpadded.
        /// </summary>
        private string GenerateReviewAudioUrl(
            ReviewModel review,
            IssueModel issue
        )
        {
            var monthNum = Utils.GetMonthNumber(issue.Month);
            var monthNumStr = Utils.GetMonthNumberStr(monthNum);
            var reviewNumStr = ViewModel.CurrentReviewNumber.ToString();

            if (int.TryParse(issue.Year, out int year))
            {
                if (year == 2019 && monthNum >= 8 || year >= 2020)
                {
                    if (ViewModel.CurrentReviewNumber < 10)
                    {
                        reviewNumStr = "0" + reviewNumStr;
                    }
                }
            }

            // Review_09_August_2019
            var fileName = "Review_" + reviewNumStr + "_" + issue.Month + "_" + issue.Year + ".mp3";
            var url = "https://audio-library.example/" + issue.Year
                      + "/mp3/" + monthNumStr + "/"
                      + fileName;
            return url;
        }

        string GetTestAudioUrl()
        {
            return "https://dll.z1.fm/music/c/33/morgenshtern__timati_-_el_problema_mp3uknet_(zf.fm).mp3";
        }
    }
}
