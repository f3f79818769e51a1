/*
 * Runs a mini player bar that shows whichever review or podcast was last started. The static
 * OnPlay and OnPause methods write into the one shared PlayBoxViewModel, so every PlayBox shows
 * the same title, image, playing state and visibility. A static flag records which kind of item
 * was started last, and the button and tap handlers use it to send play, stop and open requests to
 * ListenReviewPage or ListenPodcastPage.
 */
using System;
using System.ComponentModel;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.Views;
using Xamarin.Forms;

namespace TalsaTia.Controls
{
    public partial class PlayBox : ContentView, INotifyPropertyChanged
    {
        public static PlayBoxViewModel ViewModel
        {
            get { return PlayBoxViewModel.Instance; }
        }

        /// <summary>
        /// Stays null until either OnPlay overload runs, then becomes true after a review and false
        /// after a podcast.
        /// </summary>
        public static bool? _isPlayReview = null;

        /// <summary>
        /// This is true for both false and null, so before anything has played the handlers take
        /// the podcast branch.
        /// </summary>
        public static bool _isPlayPodcast
        {
            get { return _isPlayReview != true; }
        }

        public PlayBox()
        {
            InitializeComponent();

            // The view binds to the singleton rather than a new view model, so values set through
            // the static methods reach it.
            BindingContext = PlayBoxViewModel.Instance;
        }

        [HandleExceptionsAlert]
        public static void OnPlay(ReviewModel review)
        {
            ViewModel.IsPlaying = true;
            ViewModel.Title = review.Title;
            ViewModel.ImageUrl = review.ImageUrl;
            _isPlayReview = true;
            PlayBoxViewModel.Instance.IsVisible = true;
        }
        [HandleExceptionsAlert]
        public static void OnPlay(PodcastModel podcast)
        {
            ViewModel.IsPlaying = true;
            ViewModel.Title = podcast.Title;
            ViewModel.ImageUrl = podcast.Image;
            _isPlayReview = false;
            PlayBoxViewModel.Instance.IsVisible = true;
        }

        public static void OnPause()
        {
            ViewModel.IsPlaying = false;
        }

        async void CloseButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The box is hidden before the stop is awaited, so it disappears even if stopping
                // throws; that error is only logged.
                PlayBoxViewModel.Instance.IsVisible = false;
                if (_isPlayReview == true)
                {
                    await ListenReviewPage.StopPlayer(true);
                }
                else if (_isPlayPodcast)
                {
                    await ListenPodcastPage.StopPlayer(true);
                }
            }
            catch (Exception error)
            {
                Logger.Error("PlayBox.CloseButton_Clicked", error);
            }
        }

        [HandleExceptionsAlert]
        async void PlayPauseButton_Clicked(object sender, EventArgs e)
        {
            if (_isPlayReview == true)
            {
                ListenReviewPage.OnPlayButtonClick();
            }
            else if (_isPlayPodcast)
            {
                ListenPodcastPage.OnPlayButtonClick();
            }

        }

        [HandleExceptions]
        async void PlayBox_Tapped(object sender, EventArgs e)
        {
            if (_isPlayReview == true)
            {
                ListenReviewPage.OnOpenFromPlayBox();
                await AppShell.GotoAsync<ListenReviewPage>();
            }
            else if (_isPlayPodcast)
            {
                ListenPodcastPage.OnOpenFromPlayBox();
                await AppShell.GotoAsync<ListenPodcastPage>();
            }
        }
    }
}
