/*
 * Holds the state of the review reading page: the current ReviewModel, the theme, panel visibility
 * and text layout settings, and which navigation, audio and download controls apply. Most visible
 * values are computed getters that pick image names, colours or resource styles from a few stored
 * flags. Computed getters raise no notifications themselves, so each stored property's setter
 * raises change events for every getter that reads it. UpdateUI and UpdateIfDarkTheme re-raise
 * notifications for values whose inputs change without a setter here.
 */
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class ReadReviewPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts with a model so Author and ReviewCover, which read it without a null check, work
        /// before one is assigned.
        /// </summary>
        private ReviewModel _reviewModel = new ReviewModel();

		public ReviewModel ReviewModel
		{
			get { return _reviewModel; }
			set
			{
				// Static object.Equals, so assigning the same model again raises no notifications.
				if (Equals(_reviewModel, value)) return;

				_reviewModel = value;

				// Author, ReviewCover, DownloadImage and StarImage all read the model, so bindings
				// to them must refresh when it is replaced.
				OnPropertyChanged(nameof(Author));
				OnPropertyChanged(nameof(ReviewCover));
				OnPropertyChanged(nameof(DownloadImage));
				OnPropertyChanged(nameof(StarImage));
				OnPropertyChanged(nameof(ReviewModel));
			}
		}

		public string Author => ReviewModel.Author;
		public string ReviewCover => ReviewModel.CoverReadImageUrl;

		private bool _isForYouList = false;

		public bool IsForYouList
		{
			get => _isForYouList;
			set
			{
				if (_isForYouList == value)
					return;

				_isForYouList = value;

				OnPropertyChanged(nameof(IsForYouList));
			}
		}

		private bool _isDarkTheme = false;

		public bool IsDarkTheme
		{
			get => _isDarkTheme;
			set
			{
				if (_isDarkTheme == value)
					return;

				_isDarkTheme = value;

				// Every theme-dependent getter is computed, so each one is notified here or its
				// binding would keep the old theme's look.
				OnPropertyChanged(nameof(IsLightTheme));
				OnPropertyChanged(nameof(LightThemeButtonStyle));
				OnPropertyChanged(nameof(DarkThemeButtonStyle));
				OnPropertyChanged(nameof(BottomNextButtonImage));
				OnPropertyChanged(nameof(BottomPrevButtonImage));
				OnPropertyChanged(nameof(SliderLineColor));
				OnPropertyChanged(nameof(ThemePanelColor));
				OnPropertyChanged(nameof(ToolbarBackground));
				OnPropertyChanged(nameof(ReviewTextColor));
				OnPropertyChanged(nameof(NextPrevButtonsColor));
				OnPropertyChanged(nameof(IsDarkTheme));
			}
		}

		public bool IsLightTheme => !IsDarkTheme;

		public Style DarkThemeButtonStyle
		{
			get
			{
				// Gives the dark-theme button the selected style while the dark theme is on.
				if (IsDarkTheme)
					return (Style)Application.Current.Resources["SelectedButton"];
				return (Style)Application.Current.Resources["WhiteButton"];
			}
		}

		public Style LightThemeButtonStyle
		{
			get
			{
				// !IsLightTheme is the same as IsDarkTheme, so this mirrors DarkThemeButtonStyle
				// and marks the light button selected in light theme.
				if (!IsLightTheme)
					return (Style)Application.Current.Resources["WhiteButton"];
				return (Style)Application.Current.Resources["SelectedButton"];
			}
		}

		/// <summary>
		/// The string converts implicitly to an ImageSource naming an image file.
		/// </summary>
		public ImageSource BottomNextButtonImage => IsDarkTheme ? "page_next_white" : "page_next";

		public ImageSource BottomPrevButtonImage => IsDarkTheme ? "page_prev_white" : "page_prev";

		private bool _isTextSettingsVisible = false;

		public bool IsTextSettingsVisible
		{
			get { return _isTextSettingsVisible; }
			set
			{
				if (_isTextSettingsVisible == value) return;

				_isTextSettingsVisible = value;

				OnPropertyChanged(nameof(TextImage));
				OnPropertyChanged(nameof(IsTextSettingsVisible));
			}
		}

		private bool _isSwitchReviewVisible = false;

		public bool IsSwitchReviewVisible
		{
			get { return _isSwitchReviewVisible; }
			set
			{
				if (_isSwitchReviewVisible == value) return;

				_isSwitchReviewVisible = value;

				OnPropertyChanged(nameof(IsSwitchReviewVisible));
			}
		}

		/// <summary>
		/// Refreshed by the IsTitleVisible setter, the only place that notifies it.
		/// </summary>
		public bool IsGrayButtonsVisible => !IsTitleVisible;

		private bool _isShareButtonVisible = false;

		public bool IsShareButtonVisible
		{
			get { return _isShareButtonVisible; }
			set
			{
				if (_isShareButtonVisible == value) return;

				_isShareButtonVisible = value;

				OnPropertyChanged(nameof(IsShareButtonVisible));
			}
		}

		/// <summary>
		/// Read on each access and never notified, so it stays as first bound.
		/// </summary>
		public bool IsHighlightButtonVisible => !Utils.IsAndroidXiaomi();

		public Xamarin.Forms.Color SliderLineColor => IsDarkTheme ? Xamarin.Forms.Color.FromHex("#6B7587") : Xamarin.Forms.Color.FromHex("#DFE4EA");

		public Xamarin.Forms.Color ThemePanelColor => IsDarkTheme ? (Xamarin.Forms.Color)Application.Current.Resources["DarkThemeColor"] : Xamarin.Forms.Color.White;

		private double _reviewFontSize = 16;

		public double ReviewFontSize
		{
			get => _reviewFontSize;
			set
			{
				if (_reviewFontSize == value)
					return;

				_reviewFontSize = value;

				OnPropertyChanged(nameof(ReviewFontSize));
			}
		}

		private double _reviewLineHeight = 1.2;

		public double ReviewLineHeight
		{
			get => _reviewLineHeight;
			set
			{
				if (_reviewLineHeight == value)
					return;

				_reviewLineHeight = value;

				OnPropertyChanged(nameof(ReviewLineHeight));
			}
		}

		/// <summary>
		/// Shares the panel colour, so the toolbar and theme panel switch together.
		/// </summary>
		public Xamarin.Forms.Color ToolbarBackground => ThemePanelColor;

		public Xamarin.Forms.Color ReviewTextColor => IsDarkTheme ? Xamarin.Forms.Color.White : (Xamarin.Forms.Color)Application.Current.Resources["DarkThemeColor"];

		public double ToolbarHeight => 60;

		public ImageSource BackImage => IsTitleVisible ? "back_white" : "back";

		/// <summary>
		/// Priority order: the selected icon while text settings are open, otherwise white when the
		/// title is shown and gray when not; both setters it reads notify it.
		/// </summary>
		public ImageSource TextImage => IsTextSettingsVisible ? "text_selected" : IsTitleVisible ? "text_white" : "text_gray";

		private bool _isHighlighterActive = false;

		public bool IsHighlighterActive
		{
			get => _isHighlighterActive;
			set
			{
				if (_isHighlighterActive == value)
					return;

				_isHighlighterActive = value;

				OnPropertyChanged(nameof(HighlighterImage));
				OnPropertyChanged(nameof(IsHighlighterActive));
			}
		}

		public ImageSource HighlighterImage => IsHighlighterActive ? "highliter_white_on" : "highliter_white_off";

		/// <summary>
		/// Model state wins over title visibility, e.g. downloaded text shows "download" whether or
		/// not the title is visible. ReviewModel field changes are not observed here; UpdateUI
		/// re-raises this.
		/// </summary>
		public ImageSource DownloadImage => ReviewModel?.IsTextDownloaded == true ? "download" : IsTitleVisible ? "download_white" : "download_gray2";

		public ImageSource StarImage => ReviewModel?.IsFavorite == true ? "star" : IsTitleVisible ? "star_white" : "star_gray";

		public ImageSource ListenImage => IsTitleVisible ? "listen_white" : "listen_gray";

		private bool _isTitleVisible = false;

		public bool IsTitleVisible
		{
			get => _isTitleVisible;
			set
			{
				if (_isTitleVisible == value)
					return;

				_isTitleVisible = value;

				// Title visibility switches the toolbar icons between white and gray sets, so
				// every icon getter that reads it is notified.
				OnPropertyChanged(nameof(IsGrayButtonsVisible));
				OnPropertyChanged(nameof(BackImage));
				OnPropertyChanged(nameof(TextImage));
				OnPropertyChanged(nameof(DownloadImage));
				OnPropertyChanged(nameof(StarImage));
				OnPropertyChanged(nameof(ListenImage));
				OnPropertyChanged(nameof(IsTitleVisible));
			}
		}

		private bool _isPrevReviewAvailable = false;

		public bool IsPrevReviewAvailable
		{
			get { return _isPrevReviewAvailable; }
			set
			{
				if (_isPrevReviewAvailable == value) return;

				_isPrevReviewAvailable = value;

				OnPropertyChanged(nameof(IsPrevReviewAvailable));
			}
		}

		private bool _isNextReviewAvailable = false;

		public bool IsNextReviewAvailable
		{
			get { return _isNextReviewAvailable; }
			set
			{
				if (_isNextReviewAvailable == value) return;

				_isNextReviewAvailable = value;

				OnPropertyChanged(nameof(IsNextReviewAvailable));
			}
		}

		public Xamarin.Forms.Color NextPrevButtonsColor => IsDarkTheme ? Xamarin.Forms.Color.White : Xamarin.Forms.Color.FromHex("#5694AE");

		/// <summary>
		/// No initialiser, so audio starts unavailable.
		/// </summary>
		private bool _isAudioAvailable;

		public bool IsAudioAvailable
		{
			get { return _isAudioAvailable; }
			set
			{
				if (_isAudioAvailable == value) return;

				_isAudioAvailable = value;

				OnPropertyChanged(nameof(IsAudioAvailable));
			}
		}

		/// <summary>
		/// Starts enabled; UpdateUI sets it back to true.
		/// </summary>
		private bool _isDownloadButtonEnabled = true;

		public bool IsDownloadButtonEnabled
		{
			get => _isDownloadButtonEnabled;
			set
			{
				if (_isDownloadButtonEnabled == value) return;

				_isDownloadButtonEnabled = value;

				OnPropertyChanged(nameof(IsDownloadButtonEnabled));
			}
		}
		
		/// <summary>
		/// Queues the work on the main thread and does not await the returned task, so the caller
		/// continues before the notifications run. Star and download icons are re-raised because
		/// they read ReviewModel fields that can change without any setter here.
		/// </summary>
		public void UpdateUI(bool updateListenUI = false)
		{
			Xamarin.Forms.Device.InvokeOnMainThreadAsync(() =>
			{
				OnPropertyChanged(nameof(StarImage));
				OnPropertyChanged(nameof(DownloadImage));

				IsDownloadButtonEnabled = true;

				// Only when asked does it also refresh the listen page's view model, reached
				// through a static property.
				if (updateListenUI)
					ListenReviewPage.ViewModel.UpdateUI();
			});
		}

		/// <summary>
		/// Makes bindings re-read the three dark-mode colours; in light theme it returns without
		/// notifying anything.
		/// </summary>
		public void UpdateIfDarkTheme()
		{
			if (!IsDarkTheme)
				return;

			OnPropertyChanged(nameof(SliderLineColor));
			OnPropertyChanged(nameof(ThemePanelColor));
			OnPropertyChanged(nameof(ReviewTextColor));
		}
    }
}
