/*
 * View model for a podcast player page that holds the selected podcast, playback state, slider
 * position and time strings, and raises change notifications so bound controls refresh. Setting
 * Podcast re-raises the title, subtitle, cover and download image properties derived from it, and
 * IsPlaying is copied onto the podcast model. ResetPlayer returns the player to its starting
 * state, and UpdateUI re-raises the image notifications on the main thread. The margin and scale
 * properties pick layout values from the device's screen size.
 */
using System;
using Xamarin.Forms;
using TalsaTia.Models;
using TalsaTia.ViewModels;

namespace TalsaTia.Views
{
	public class ListenPodcastPageViewModel : ViewModelBase
	{
		double _sliderPosition;
		string _durationAsStr;
		bool _isPlaying;

		PodcastModel _podcast;

		int _currentPodcastNumber;
		bool _isDownloadButtonEnabled = true;
		string _secondsPlayedAsStr = "";
		bool _isPlayerButtonsEnabled = true;

		public ListenPodcastPageViewModel() {
		}

		public PodcastModel Podcast
		{
			set
			{
				// Assigning the same or an equal podcast raises no notifications. Otherwise, each
				// derived property is re-raised because those properties have no setters of their
				// own.
				if (Equals(_podcast, value))
					return;
				
				_podcast = value;

				OnPropertyChanged("SubTitle");
				OnPropertyChanged("PodcastTitle");
				OnPropertyChanged("DownloadImage");
				OnPropertyChanged("CoverImage");
				OnPropertyChanged("Podcast");
			}

			get => _podcast;
		}

		public string SubTitle => Podcast?.FullSubTitle ?? "";
		public string PodcastTitle => Podcast?.Title ?? "Podcast";

		public ImageSource DownloadImage => Podcast?.IsDownloaded == true ? "download_blue" : "download_gray";

		public string CoverImage => Podcast?.Image ?? "empty";

		public bool IsDownloadButtonEnabled
		{
			get => _isDownloadButtonEnabled;
			set
			{
				if (_isDownloadButtonEnabled == value)
					return;
				
				_isDownloadButtonEnabled = value;
				OnPropertyChanged("IsDownloadButtonEnabled");
			}
		}

		public bool IsPlaying
		{
			get => _isPlaying;
			set
			{
				if (_isPlaying == value)
					return;

				SetProperty(ref _isPlaying, value);

				// Podcast is null until one is assigned, and then only the view model's flag
				// changes.
				if (Podcast != null)
					Podcast.IsPlaying = value;
				
				OnPropertyChanged("IsPlayingImage");
			}
		}

		public ImageSource IsPlayingImage => IsPlaying == true ? "pause" : "play";

		public double SliderPosition
		{
			get => _sliderPosition;
			set
			{
				if (_sliderPosition == value)
					return;

				// NaN or infinity is dropped, so the slider keeps its last valid position.
				if (double.IsNaN(value) || Double.IsInfinity(value))
					return;

				SetProperty(ref _sliderPosition, value);
			}
		}

		public string SecondsPlayedAsStr
		{
			get => _secondsPlayedAsStr;
			set
			{
				if (string.Equals(_secondsPlayedAsStr, value, StringComparison.Ordinal))
					return;
				
				_secondsPlayedAsStr = value;
				OnPropertyChanged("SecondsPlayedAsStr");
			}
		}

		public string DurationAsStr
		{
			get => _durationAsStr;
			set
			{
				if (string.Equals(_durationAsStr, value, StringComparison.Ordinal))
					return;
				
				_durationAsStr = value;
				OnPropertyChanged("DurationAsStr");
				// IsBusy stays true while the duration is "Loading..." or empty, as it is after
				// ResetPlayer. It clears once any other duration string is set.
				IsBusy = _durationAsStr == "Loading..." || string.IsNullOrEmpty(_durationAsStr);
			}
		}

		public int CurrentPodcastNumber
		{
			get => _currentPodcastNumber;
			set
			{
				if (_currentPodcastNumber == value)
					return;
				
				_currentPodcastNumber = value;
				OnPropertyChanged("CurrentPodcastNumber");
			}
		}

		public bool IsPlayerButtonsEnabled
		{
			get => _isPlayerButtonsEnabled;
			set
			{
				if (_isPlayerButtonsEnabled == value)
					return;
				
				_isPlayerButtonsEnabled = value;
				OnPropertyChanged("IsPlayerButtonsEnabled");
			}
		}

		public void ResetPlayer()
		{
			// Exceptions from the setters are swallowed, so a reset never fails the caller.
			try
			{
				IsPlaying = false;
				SliderPosition = 0;
				SecondsPlayedAsStr = Utils.GetReadableTime(0);
				DurationAsStr = "Loading...";
			}
			catch { }
		}

		// UI margins depending on screen height/width
		public Thickness IssueHeaderMargin
		{
			get {
				return Utils.IsIPhoneSE() ? new Thickness(0, 0, 50, 0) : new Thickness(0, 0, 30, 0);
			}
		}

		public Thickness RootPanelMargin
		{
			get {
				return Utils.IsIPhoneXorLater() ? new Thickness(15, 50, 0, 0) : new Thickness(15, 30, 0, 0);
			}
		}

		public double PlayerPanelScale
		{
			get
			{
				// Width 375 is checked first, so it gets 0.8. Widths below 321 get 0.7, and every
				// other width gets 1.
				if (Utils.IsScreenWidth(375))
					return 0.8; // iPhone X 11 Pro
				
				if (Utils.IsScreenWidthLess(321)) // iPhone 5/SE
					return 0.7;
				
				return 1;
			}
		}

		// чтобы UI растягивался/сужался под размер экрана
		public Thickness PlayerPanelMargin
		{
			get {
				if (Utils.IsScreenWidth(375))
					return new Thickness(0, 10, 0, 0);

				if (Utils.IsScreenWidthLess(321)) // iPhone 5/SE
					return new Thickness(0, 20, 0, 0);

				return new Thickness(0, 40, 0, 0);
			}
		}

		[HandleExceptions]
		public void UpdateUI()
		{
			// Notifications are raised on the main thread, where bound controls update. The
			// returned task is not awaited.
			Device.InvokeOnMainThreadAsync(() =>
			{
				try
				{
					OnPropertyChanged("DownloadImage");
					OnPropertyChanged("IsPlayingImage");
					IsDownloadButtonEnabled = true;
				}
				catch { }
			});
		}
	}
}
