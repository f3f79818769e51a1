/*
 * Holds the bindable state for a review audio player screen: the current review and issue,
 * play/pause state, slider position, elapsed and total time text, and button enablement. Author,
 * title, image and favorite properties read straight through to the ReviewModel, so replacing
 * Review raises change notifications for all of them at once. ResetPlayer returns the player to a
 * stopped, loading state, and setting the duration text to "Loading..." is what turns IsBusy on.
 * UpdateUI re-raises image notifications on the main thread and can also call
 * ReadReviewPage.ViewModel.UpdateUI. Layout margins and scale are chosen from screen-size checks.
 */
using System;
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class ListenReviewPageViewModel : ViewModelBase
    {
        private double _sliderPosition;
        private string _durationAsStr;
        private bool _isPlaying;
        private ReviewModel _review;
        private IssueModel _issue;
        private bool _isDownloadButtonEnabled = true;
        private string _secondsPlayedAsStr = "";
        private int _currentReviewNumber = 0;
        private bool _isPlayerButtonsEnabled = true;

        public ListenReviewPageViewModel()
        {
        }

        public ReviewModel Review
        {
            get { return _review; }
            set
            {
                // An equal review returns early and raises no notifications.
                if (Equals(_review, value))
                    return;

                _review = value;
                // Every read-through property depends on _review and stores nothing of its own, so
                // each must be notified here or bound views keep showing the old review.
                OnPropertyChanged(nameof(Author));
                OnPropertyChanged(nameof(IssueTitle));
                OnPropertyChanged(nameof(DownloadImage));
                OnPropertyChanged(nameof(CoverImage));
                OnPropertyChanged(nameof(IsFavorite));
                OnPropertyChanged(nameof(FavoriteImage));
                OnPropertyChanged(nameof(Review));
            }
        }

        public IssueModel Issue
        {
            get { return _issue; }
            set
            {
                if (Equals(_issue, value)) return;
                _issue = value;
                OnPropertyChanged(nameof(Issue));
            }
        }

        public string Author => Review?.Author;

        public string IssueTitle
        {
            // With no review the title falls back to "Issue".
            get => Review?.IssueTitle ?? "Issue";
        }

        /// <summary>
        /// The strings convert to ImageSource as image file names.
        /// </summary>
        public ImageSource FavoriteImage => IsFavorite ? "star" : "star_gray";
        public ImageSource DownloadImage => (Review?.IsAudioDownloaded ?? false) ? "download_blue" : "download_gray";
        public string CoverImage => Review?.CoverAudioImageUrl ?? "empty";

        /// <summary>
        /// Stored on the review itself, so with no review the getter reads false.
        /// </summary>
        public bool IsFavorite
        {
            get => Review?.IsFavorite ?? false;
            set
            {
                if (IsFavorite == value) return;
                // With no review the value is not kept anywhere, yet IsFavorite is still notified
                // and then reads back false.
                if (Review != null)
                {
                    Review.IsFavorite = value;
                    OnPropertyChanged(nameof(FavoriteImage));
                }
                OnPropertyChanged(nameof(IsFavorite));
            }
        }


        public bool IsDownloadButtonEnabled
        {
            get => _isDownloadButtonEnabled;
            set
            {
                if (_isDownloadButtonEnabled == value)
                    return;
                _isDownloadButtonEnabled = value;
                OnPropertyChanged(nameof(IsDownloadButtonEnabled));
            }
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                if (_isPlaying == value)
                    return;
                // IsPlayingImage is computed from IsPlaying, so it is notified here to swap the
                // pause and play icons.
                SetProperty(ref _isPlaying, value);
                OnPropertyChanged(nameof(IsPlayingImage));
            }
        }

        public ImageSource IsPlayingImage => IsPlaying ? "pause" : "play";

        public double SliderPosition
        {
            get => _sliderPosition;
            set
            {
                if (_sliderPosition == value) return;
                // NaN or infinite values are ignored, so the slider keeps its last valid position.
                if (Double.IsNaN(value) || Double.IsInfinity(value)) return;
                SetProperty(ref _sliderPosition, value);
            }
        }

        public string SecondsPlayedAsStr
        {
            get => _secondsPlayedAsStr;
            set
            {
                if (String.Equals(_secondsPlayedAsStr, value, StringComparison.Ordinal)) return;
                _secondsPlayedAsStr = value;
                OnPropertyChanged(nameof(SecondsPlayedAsStr));
            }
        }

        public string DurationAsStr
        {
            get => _durationAsStr;
            set
            {
                if (String.Equals(_durationAsStr, value, StringComparison.Ordinal)) return;
                _durationAsStr = value;
                OnPropertyChanged(nameof(DurationAsStr));
                // IsBusy is true only while the text is exactly "Loading..."; any other duration
                // text clears it.
                IsBusy = _durationAsStr == "Loading...";
            }
        }

        public int CurrentReviewNumber
        {
            get => _currentReviewNumber;
            set
            {
                if (_currentReviewNumber == value) return;
                _currentReviewNumber = value;
                OnPropertyChanged(nameof(CurrentReviewNumber));
            }
        }

        public bool IsPlayerButtonsEnabled
        {
            get => _isPlayerButtonsEnabled;
            set
            {
                if (_isPlayerButtonsEnabled == value) return;
                _isPlayerButtonsEnabled = value;
                OnPropertyChanged(nameof(IsPlayerButtonsEnabled));           
            }
        }

        /// <summary>
        /// Sets stopped, position zero, zero elapsed time, then the loading text that turns IsBusy
        /// on.
        /// </summary>
        public void ResetPlayer()
        {
            // An exception from any setter is swallowed, and the steps after it are skipped.
            try
            {
                IsPlaying = false;
                SliderPosition = 0;
                SecondsPlayedAsStr = Utils.GetReadableTime(0);
                DurationAsStr = "Loading...";
            }
            catch { }
        }

        /// <summary>
        /// The iPhone SE gets a wider right margin; iPhone X or later gets a deeper top margin
        /// below.
        /// </summary>
        public Thickness IssueHeaderMargin => Utils.IsIPhoneSE() ? new Thickness(0,0,50,0) : new Thickness(0,0,30,0);
        public Thickness RootPanelMargin => Utils.IsIPhoneXorLater() ? new Thickness(15,50,0,0) : new Thickness(15,30,0,0);
        public double PlayerPanelScale
        {
            get
            {
                // A width of exactly 375 gives 0.8, any width below 321 (for example 320) gives
                // 0.7, and every other width gives 1.
                if (Utils.IsScreenWidth(375))
                    return 0.8;
                else if (Utils.IsScreenWidthLess(321))
                    return 0.7;
                else
                    return 1;
            }
        }
        public Thickness PlayerPanelMargin
        {
            get
            {
                // Uses the same width tests as PlayerPanelScale, giving top margins of 10, 20 or
                // 40.
                if (Utils.IsScreenWidth(375))
                    return new Thickness(0, 10, 0, 0);
                else if (Utils.IsScreenWidthLess(321))
                    return new Thickness(0, 20, 0, 0);
                else
                    return new Thickness(0, 40, 0, 0);
            }
        }

        public void UpdateUI(bool updateReviewUI = false)
        {
            // The work is queued on the main thread and not awaited, so UpdateUI returns before
            // these notifications run.
            Device.InvokeOnMainThreadAsync(() =>
            {
                OnPropertyChanged(nameof(FavoriteImage));
                OnPropertyChanged(nameof(DownloadImage));
                // Turns the download button back on.
                IsDownloadButtonEnabled = true;
                if (updateReviewUI)
                    ReadReviewPage.ViewModel.UpdateUI();
            });
        }
    }
}
