/*
 * Shows one review as a reading screen and keeps its state in static members. A static view model
 * and a static reference to the most recently built page let static helpers and callbacks reach
 * the page. The static constructor installs callbacks on UIFactoryViewModel so rendered content
 * can open the author bio, toggle read state, build selectable labels and report errors. InitPage
 * fills the view model and starts RenderReview on a background task; RenderReview parses the text
 * and then, on the main thread, renders it, applies stored highlights, starts reading tracking,
 * shows a one-time popup and may scroll to a highlight. Closing, disappearing, switching review or
 * going to listen mode end the reading tracking.
 */
using FFImageLoading.Forms;
using MethodBoundaryAspect.Fody.Attributes;
using Newtonsoft.Json;
using TalsaTia.Controls;
using TalsaTia.Models;
using TalsaTia.Services;
using SolvaVan.DAL;
using ReviewRenderer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using static Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReadReviewPage : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Changed only when InitPage receives a non-null isFromIssuePage, and cleared when closing
        /// returns to the issue page. This way the close button routes there only once.
        /// </summary>
        static bool _isFromIssuesPage = false;
        /// <summary>
        /// Most recently constructed page. RenderReview and the Backdoor methods go through it, so
        /// a page must have been built before they can do anything.
        /// </summary>
        static ReadReviewPage _instance;

        /// <summary>
        /// Reset by InitPage for each review and set by ScrollView_Scrolled, so TrackRead runs at
        /// most once per opened review.
        /// </summary>
        static bool _isReviewScrolledToBottom;
        /// <summary>
        /// Highlight passed to InitPage. After rendering, the view scrolls to its label. When it is
        /// non-null, closing goes to the main screen and reinitialises the highlights library view.
        /// </summary>
        static HighlightModel _highlightToScrollTo;

        /// <summary>
        /// Runs once before the type is first used, so these callbacks are installed before any
        /// review content is rendered.
        /// </summary>
        static ReadReviewPage()
        {
            UIFactoryViewModel.OnStudyRefAuthorTapped = ShowAuthorBioPopup;

            UIFactoryViewModel.OnMarkAsReadTapped = MarkAsReadTapped;
            UIFactoryViewModel.GetMarAsReadImage = GetMarkAsReadImage;
            UIFactoryViewModel.CreateSelectableLabel = (labelId) =>
            {
                var label = new SelectableLabel
                {
                    TextColor = ViewModel.IsDarkTheme ? Color.White : Color.Black
                };
                // An id of 0 asks for a new label, which gets the counter after it is incremented:
                // a counter at 7 gives id 8. Non-zero ids are kept, so highlights stored with a
                // LabelId can find the label again.
                label.LabelId = labelId == 0 ? ++RendererEngine.Instance.CurrentLabelId : labelId;
                label.TrackInAppCenter = TrackHighlightInAppCenter;
                // Tapping any body text closes the text settings panel.
                label.OnClick = () =>
                {
                    ViewModel.IsTextSettingsVisible = false;
                };

                return label;
            };

            UIFactoryViewModel.LogError = (msg, ex) =>
            {
                Logger.Error(msg, ex);
                // The alert is posted to the main thread so it can be shown no matter which thread
                // reports the error.
                Device.BeginInvokeOnMainThread(() =>
                {
                    App.Error(msg, "Oops!", "OK");
                });
            };
        }

        /// <summary>
        /// Shared by every page instance and by the static callbacks, so the current review and its
        /// settings survive across navigations.
        /// </summary>
        public static ReadReviewPageViewModel ViewModel { get; set; } = new ReadReviewPageViewModel();

        public ReadReviewPage()
        {
            InitializeComponent();

            _instance = this;

            BindingContext = ViewModel;

            ReadSettings();

            On<iOS>().SetUseSafeArea(true);

            // On UWP the constructor also renders ViewModel.ReviewModel itself. IsBusy stays set
            // until the main-thread part of RenderReview clears it.
            if (Device.RuntimePlatform == Device.UWP)
            {
                ViewModel.IsBusy = true;
                RenderReview(ViewModel.ReviewModel);
            }

        }

        [HandleExceptions]
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Settings are persisted before tracking ends. Theme changes save immediately, but
            // slider changes are only saved here.
            SaveSettings();

            EndTrackReading("page disappearing");
        }


        [HandleExceptions]
        protected override void OnAppearing()
        {
            base.OnAppearing();

            ReadSettings();
        }

        static void SaveSettings()
        {
            StorageUsers.SaveReviewSettings(ViewModel.ReviewFontSize, ViewModel.IsDarkTheme);
        }

        [HandleExceptions]
        static void ReadSettings()
        {
            // A missing user or unset flag gives the light theme. A null custom size leaves
            // ReviewFontSize unchanged, while the renderer receives the raw nullable values.
            ViewModel.IsDarkTheme = StorageUsers.Me?.is_dark_theme == true;
            if (StorageUsers.Me?.custom_font_size != null)
                ViewModel.ReviewFontSize = (double)StorageUsers.Me.custom_font_size;
            RendererEngine.Instance.SetSettings(StorageUsers.Me?.custom_font_size, StorageUsers.Me?.is_dark_theme);
        }

        static void RenderReview(ReviewModel reviewModel)
        {
            // Without a page there are no views to render into, so the call is dropped and IsBusy
            // stays as the caller set it.
            if (_instance is null)
                return;

            // Parsing runs on the calling thread, which is a background thread when called from
            // InitPage. Only view creation is posted to the main thread.
            var reviewText = reviewModel.GetReviewText();
            ReviewParser.Instance.Parse(reviewText);

            _ = Device.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // The title and author labels are handed to the renderer before Render builds
                    // the body into _reviewUI from the parsed DOM.
                    RendererEngine.Instance.InitReviewLabels(new List<Label> { _instance._title, _instance._author });
                    RendererEngine.Instance.Render(_instance._reviewUI, ReviewParser.Instance.DOM);

                    // Highlights refer to labels by id, so they can only be applied after Render
                    // has created those labels.
                    LoadAndShowHighlights();

                    StartTrackReading();
                }
                catch (Exception ex)
                {
                    // A rendering failure is only logged. IsBusy is still cleared and the popups
                    // and scroll below still run.
                    Logger.Error(ex);
                }


                ViewModel.IsBusy = false;

                // At most one popup per opening: the old-review notice is tried only when the
                // first-open badge popup was not shown.
                if (!ShowPopupOnReviewOpenedFirstTime())
                {
                    ShowPopupOnFirstOpenningOldReview();
                }

                // Scrolling comes last, after the content and highlights are in place.
                await ScrollToHighlightOptional();
            });
        }

        static void LoadAndShowHighlights()
        {
            try
            {
                // Highlights may still be loading from the background call started in InitPage, so
                // loading is ensured before they are queried.
                StorageHighlights.EnsureHighlightsLoaded();

                var reviewHighlights = StorageHighlights.GetHighlightsForReview(ViewModel.ReviewModel.Id);
                // A review without highlights sends nothing to the renderer.
                if (reviewHighlights.Count == 0)
                    return;

                ShowTextHighlights(reviewHighlights);
            }
            catch (Exception ex)
            {
                // A failure here does not stop RenderReview, which goes on to start tracking.
                Logger.Error("Unable to sync and show highlights", ex);
            }
        }

        [HandleExceptionsAlert(true)]
        async static Task ScrollToHighlightOptional()
        {
            if (_highlightToScrollTo != null)
            {
                // Label ids are those assigned in CreateSelectableLabel. A missing label is logged
                // and scrolling is skipped.
                var labelToScroll = RendererEngine.Instance.GetLabelForHighlight(_highlightToScrollTo.LabelId);
                if (labelToScroll is null)
                {
                    Logger.Error($"Unable to find label with id '{_highlightToScrollTo.LabelId} for review " +
                        $"{ReadReviewPage.ViewModel.ReviewModel.StudyTitle} (id={ReadReviewPage.ViewModel.ReviewModel.Id})'");
                    return;
                }

                await Task.Delay(100);
                // The view scrolls without animation so that the end of the highlighted label is
                // at the visible edge.
                await _instance._scrollView.ScrollToAsync(labelToScroll, ScrollToPosition.End, false);
            }


        }


        static void ShowTextHighlights(List<HighlightModel> highlights)
        {
            // Each stored highlight becomes a renderer record with the same start, end, hex
            // colour, text and label id.
            var highlightsData = highlights.Select(h =>
            {
                return new RendererEngine.HighlightData
                {
                    Start = h.StartPos,
                    End = h.EndPos,
                    Color = h.ColorAsHex,
                    Text = h.Text,
                    LabelId = h.LabelId
                };
            }).ToList();

            RendererEngine.Instance.ShowHighlights(highlightsData);
        }





        static bool ShowPopupOnFirstOpenningOldReview()
        {
            try
            {
                // A null flag counts as not yet shown. A null Me throws here and is caught below,
                // which returns false.
                bool? isShownOnce = StorageUsers.Me.is_old_review_opened;
                if (isShownOnce == true)
                    return false;

                // Non-numeric issue numbers skip the notice. Numbers up to 20, including 0 or
                // negatives, show it: "12" shows the notice and "21" does not.
                bool isParsedSuccessfuly = int.TryParse(ViewModel.ReviewModel.IssueNumber, out int issueNumber);
                if (!isParsedSuccessfuly)
                    return false;

                if (issueNumber > 20)
                    return false;

                // iOS gets the message as a single line, while other platforms get explicit line
                // breaks.
                if (Device.RuntimePlatform == Device.iOS)
                    _ = Application.Current.MainPage.DisplayAlert("If you’re wondering why this review looks a little different, it's because we revamped our design from August 2019 onwards 😊", "", "Noted");
                else
                    _ = Application.Current.MainPage.DisplayAlert("If you’re wondering why this review" + Environment.NewLine + "looks a little different, it's because we revamped " + Environment.NewLine + "our design from August 2019 onwards 😊", "", "Noted");


                // Persisting the flag makes the notice appear only once per user.
                StorageUsers.SaveTrackingFlags(null, isOldReviewOpened: true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to show popup for old review", ex);
                return false;
            }
        }

        [HandleExceptionsAlert(true)]
        static bool ShowPopupOnReviewOpenedFirstTime()
        {
            try
            {
                // Uses its own flag in the same way. Returning true makes RenderReview skip the
                // old-review notice for this opening.
                bool? isShownOnce = StorageUsers.Me.is_listen_on_the_go_popup_shown;
                if (isShownOnce == true)
                    return false;

                PopupBadgeEarned.Show(BadgeType.FirstOpened);

                StorageUsers.SaveTrackingFlags(null, null, isListenOnTheGoPopupShown: true);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to show popup for first opened review", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false, after showing the pay popup, when the content is locked and nothing else
        /// is changed. Otherwise it resets per-review state and starts rendering without waiting
        /// for it.
        /// </summary>
        [HandleExceptions]
        public static bool InitPage(ReviewModel reviewModel, bool switchReview = true, bool isAudioAvailable = true, bool isForYouList = false,
            bool? isFromIssuePage = null, HighlightModel highlight = null)
        {
            if (reviewModel?.IsLockedContent == true)
            {
                PayTrialPopup.Show();
                return false;
            }

            // A null value keeps the previous origin, which matters when moving between reviews
            // with next and previous.
            if (isFromIssuePage.HasValue)
                _isFromIssuesPage = isFromIssuePage.Value;

            ViewModel.Title = reviewModel.StudyTitle;
            ViewModel.IsForYouList = isForYouList;
            ViewModel.IsNextReviewAvailable = StorageLibrary.GetNextReview(reviewModel, isForYouList) != null;
            ViewModel.IsPrevReviewAvailable = StorageLibrary.GetPrevReview(reviewModel, isForYouList) != null;
            ViewModel.IsAudioAvailable = isAudioAvailable;
            // When the same model is opened again only the UI is refreshed; a different model is
            // assigned to the view model.
            if (ViewModel.ReviewModel == reviewModel)
                ViewModel.UpdateUI(false);
            else
                ViewModel.ReviewModel = reviewModel;
            // Switch controls appear only when the caller allows them and a neighbouring review
            // exists in the chosen list.
            ViewModel.IsSwitchReviewVisible = switchReview && (ViewModel.IsNextReviewAvailable || ViewModel.IsPrevReviewAvailable);
            _isReviewScrolledToBottom = false;
            _highlightToScrollTo = highlight;
            ViewModel.IsBusy = true;

            // Highlight loading is started without waiting; LoadAndShowHighlights later calls
            // EnsureHighlightsLoaded.
            if (!StorageUsers.IsHighlightsLoaded)
                _ = StorageHighlights.TryLoadHighlightsFromDB();

            // Rendering runs on the thread pool, so true is returned before the review is
            // displayed.
            _ = Task.Run(() => RenderReview(reviewModel));

            return true;
        }

        [HandleExceptions]
        void CloseButton_Clicked(object sender, EventArgs e)
        {
            // Tracking ends before navigation while ViewModel.ReviewModel is still this review.
            // Routing is checked in order: issue-page origin first, then highlight origin,
            // otherwise back.
            EndTrackReading("close click");
            AskForFeedbackReviewTracker.Instance.RequestAppReviewIfNeeded();


            if (_isFromIssuesPage)
            {
                _isFromIssuesPage = false;
                AppShell.Goto<IssuePage>("//main");
            }
            else if (_highlightToScrollTo != null)
            {
                LibraryHighlightsView.InitView();
                AppShell.GotoMain();
            }
            else
                AppShell.Back();
        }

        [HandleExceptions]
        internal static void OpenFreeReview(string freeReviewTitle)
        {
            // Takes the first review whose Title matches; no match does nothing.
            var reviewModel = StorageLibrary.Reviews.FirstOrDefault(r => r.Title == freeReviewTitle);
            if (reviewModel == null)
                return;

            // Passing false hides the next and previous controls. Navigation happens only if
            // InitPage accepted the review.
            if (InitPage(reviewModel, false))
                AppShell.Goto<ReadReviewPage>();

        }

        void HighlighterButton_Clicked(object sender, EventArgs e)
        {
            ViewModel.IsHighlighterActive = !ViewModel.IsHighlighterActive;
        }

        void TextButton_Clicked(object sender, EventArgs e)
        {
            ViewModel.IsTextSettingsVisible = !ViewModel.IsTextSettingsVisible;
        }

        async void DownloadButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // An already downloaded review only shows an alert, and the button stays enabled.
                if (ViewModel.ReviewModel.IsTextDownloaded)
                {
                    App.AlertAsync("Review already downloaded", "Information", "OK");
                    return;
                }

                ViewModel.IsDownloadButtonEnabled = false;

                // The callback refreshes the UI with false once the download routine reports back;
                // failures show an error alert.
                await SharedRoutines.DownloadReview(ViewModel.ReviewModel, _ => ViewModel.UpdateUI(false), false, true);
            }
            catch (Exception ex)
            {
                App.Error("Unable to download review - " + ex.Message, "Oops!", "OK");
            }
        }

        void StarButton_Clicked(object sender, EventArgs e)
        {
            // The favourite toggle runs on the thread pool, and the handler returns before it
            // completes.
            _ = Task.Run(() => SharedRoutines.MarkFavorite(ViewModel.ReviewModel, _ => ViewModel.UpdateUI(true)));
        }

        async void ListenButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Tracking ends only after the listen page opens. If that fails, the error is
                // logged and reading tracking continues.
                await ListenReviewPage.InitPageAndGo(ViewModel.ReviewModel, _isFromIssuesPage, false);
                EndTrackReading("switch to listen");
            }
            catch (Exception ex)
            {
                Logger.Error($"{nameof(ReadReviewPage)}.{nameof(ListenButton_Clicked)}", ex);
            }
        }

        [HandleExceptions]
        private void SwitchThemeButton_Clicked(object sender, EventArgs e)
        {
            // Any sender other than the dark button, including null, means the light theme;
            // Backdoor_SwitchToDarkTheme relies on this.
            bool isDarkTheme = (sender == _darkThemeButton);
            if (ViewModel.IsDarkTheme == isDarkTheme)
                return;

            ViewModel.IsDarkTheme = isDarkTheme;
            ViewModel.IsTextSettingsVisible = false;
            _textSlider.SwitchToDarkTheme(isDarkTheme);
            RendererEngine.Instance.SwitchTheme();

            // Highlights for the current review are applied again after the renderer switches
            // theme.
            ShowTextHighlights(StorageHighlights.GetHighlightsForReview(ViewModel.ReviewModel.Id));

            SaveSettings();
        }

        [HandleExceptions]
        private void TextSizeSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The value is stored and forwarded as the font scale. It is persisted in SaveSettings
            // when the page disappears.
            ViewModel.ReviewFontSize = e.NewValue;

            RendererEngine.Instance.OnFontScale(e.NewValue);
        }

        async Task NextPrevReview(bool isNext)
        {
            try
            {
                EndTrackReading(isNext ? "go to next review" : "go to previous review");
                AskForFeedbackReviewTracker.Instance.RequestAppReviewIfNeeded();

                // The list choice is read before InitPage replaces the current model, and tracking
                // ended above uses the old review.
                bool isForYouList = ViewModel.IsForYouList;
                var reviewModel = isNext ?
                     StorageLibrary.GetNextReview(ViewModel.ReviewModel, isForYouList) :
                     StorageLibrary.GetPrevReview(ViewModel.ReviewModel, isForYouList);
                if (reviewModel != null)
                {
                    // InitPage returns at once, so the scroll to the top runs while the new review
                    // may still be rendering.
                    InitPage(reviewModel, true, true, isForYouList);

                    await _scrollView.ScrollToAsync(0, 0, false);
                }

            }
            catch (Exception ex)
            {
                App.Error("Unable to go to " + (isNext ? "next" : "previous") + " review - " + ex.Message, "Oops!", "OK");
            }

        }

        private async void PrevReview_Tapped(object sender, EventArgs e)
        {
            await NextPrevReview(false);
        }

        private async void NextReview_Tapped(object sender, EventArgs e)
        {
            await NextPrevReview(true);
        }

        private void LeftSwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
        {
            // A left swipe moves to the next review and is ignored when there is none or switching
            // is hidden.
            if (!ViewModel.IsNextReviewAvailable || !ViewModel.IsSwitchReviewVisible)
                return;

            NextReview_Tapped(sender, e);
        }

        private void RightSwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
        {
            if (!ViewModel.IsPrevReviewAvailable || !ViewModel.IsSwitchReviewVisible)
                return;

            PrevReview_Tapped(sender, e);
        }

        private void ReviewTextContent_Tapped(object sender, EventArgs e)
        {
            // The share button toggles only when the settings panel was closed, so a tap with the
            // panel open just closes it.
            if (!ViewModel.IsTextSettingsVisible)
                ViewModel.IsShareButtonVisible = !ViewModel.IsShareButtonVisible;

            ViewModel.IsTextSettingsVisible = false;
        }

        private void ReviewPanel_Tapped(object sender, EventArgs e)
        {
            if (!ViewModel.IsTextSettingsVisible)
                ViewModel.IsShareButtonVisible = !ViewModel.IsShareButtonVisible;

            ViewModel.IsTextSettingsVisible = false;
        }

        [HandleExceptionsAlert(false)]
        private static void ShowAuthorBioPopup()
        {
            string authorName = ViewModel.Author;
            string authorImageUrl = ReviewParser.Instance.GetAuthorAvatarUrl();
            if (string.IsNullOrWhiteSpace(authorImageUrl))
                return;

            // The bio address is the avatar address with every ".png" replaced by ".txt":
            // "x/a.png" becomes "x/a.txt".
            string bioUrl = authorImageUrl.Replace(".png", ".txt");

            AuthorBioPopup.Show(authorImageUrl, authorName, bioUrl);
        }

        private void Author_Tapped(object sender, EventArgs e)
        {
            ShowAuthorBioPopup();
        }



        [HandleExceptionsAlert(true)]
        static string GetMarkAsReadImage()
        {
            // Returns the image for the action currently offered: an unread review offers marking
            // as read.
            if (!ViewModel.ReviewModel.IsRead)
                return "mark_as_read";

            return "mark_as_unread";
        }

        [HandleExceptionsAlert(true)]
        static string MarkAsReadTapped()
        {
            var reviewModel = ViewModel.ReviewModel;
            // The image is chosen from the state after the toggle and returned before the
            // background update finishes. For example, an unread review returns "mark_as_unread".
            bool isMarkAsRead = !reviewModel.IsRead;

            _ = Task.Run(async () =>
            {
                await SharedRoutines.MarkAsRead(reviewModel);
                StorageLibrary.OnMarkAsReadChanged(reviewModel);
            });

            if (!isMarkAsRead)
                return "mark_as_read";

            return "mark_as_unread";
        }

        [HandleExceptions]
        private void ScrollView_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (_isReviewScrolledToBottom)
                return;


            var contentHeight = _scrollView.ContentSize.Height;
            // Fires when ScrollY reaches 80% of the content height minus the viewport height. With
            // content 5000 and viewport 800 that is 5000 - 1000 - 800 = 3200.
            if (contentHeight - contentHeight * 0.2 - _scrollView.Height <= e.ScrollY)
            {
                _isReviewScrolledToBottom = true;
                AskForFeedbackReviewTracker.Instance.TrackRead(ViewModel.ReviewModel);
            }
        }

        [HandleExceptions]
        private static void StartTrackReading()
        {
            AC.StartTrackReviewRead(ViewModel.ReviewModel.Title);
        }

        [HandleExceptions]
        static void EndTrackReading(string reason)
        {
            // Reads the current view model review, so callers switching review call this before
            // InitPage replaces it.
            AC.EndTrackReviewOpen(ViewModel.ReviewModel.Title, ViewModel.ReviewModel.IssueNumber, reason);
        }

        [HandleExceptions]
        private static void TrackHighlightInAppCenter(string text, bool isHighlihgt)
        {
            AC.TrackTextHighlight(text, isHighlihgt, ViewModel.ReviewModel.Title, ViewModel.ReviewModel.IssueTitle);
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            // The hardware back button takes the same path as the close button.
            CloseButton_Clicked(null, null);
        }

        public static bool Backdoor_FavoriteClick()
        {
            // The returned value is the expected new state, computed before the background toggle
            // completes.
            bool isFavorite = ViewModel.ReviewModel.IsFavorite;
            _instance.StarButton_Clicked(null, null);

            return !isFavorite;
        }

        public static void Backdoor_DownloadClick()
        {
            _instance.DownloadButton_Clicked(null, null);
        }


        public static void Backdoor_ListenClick()
        {
            _instance.ListenButton_Clicked(null, null);
        }


        public static void Backdoor_BackClick()
        {
            _instance.CloseButton_Clicked(null, null);
        }


        public static void Backdoor_SwitchToDarkTheme(bool isDark)
        {
            // True passes the dark button as the sender; false passes null, which selects the
            // light theme.
            _instance.SwitchThemeButton_Clicked(isDark ? _instance._darkThemeButton : null, null);
        }

        public static async void Backdoor_ScrollDown(double percents)
        {
            await _instance._scrollView.ScrollToAsync(0, 0, false);

            // The view first resets to the top, then scrolls to a share of the content height: 50
            // percent of 4000 gives 2000.
            var height = _instance._scrollView.ContentSize.Height * (percents / 100);
            await _instance._scrollView.ScrollToAsync(0, height, false);
        }
    }
}
