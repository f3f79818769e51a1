using System;
using System.Collections.Generic;
using TalsaTia.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;

namespace TalsaTia.Views
{
    public partial class AchievementsTabView : ContentView
    {
        /// <summary>
        /// Tracks which sub tab is shown. The two flags are always set as a pair, and the badges
        /// tab starts open.
        /// </summary>
        private bool isBadgesTabOpened = true;
        private bool isCertLearningHoursTabOpened;

        private ScrollView _scrollMain;
        private PancakeView _labelBadges;
        private PancakeView _labelCertLearningHours;
        private Grid _expandQuestion1;
        private Grid _expandQuestion2;
        private Grid _expandQuestion3;
        private Label _lastLabel;

        #region Layout

        /// <summary>
        /// Builds the whole view in code; the badges list uses the template from CreateBadgeTemplate.
        /// </summary>
        private void InitializeComponent()
        {
            var mainColor = (Color)Application.Current.Resources["MainColor"];
            string latoBold = (OnPlatform<string>)Application.Current.Resources["LatoBold"];
            var darkBlueText = Color.FromHex("#014F70");
            var greyText = Color.FromHex("#6B7587");
            var separatorColor = Color.FromHex("#98A0AE");

            // Sub tab headers
            var badgesTabLabel = new Label
            {
                Text = "My Badges",
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold,
                FontSize = 16,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.Transparent
            };
            badgesTabLabel.SetBinding(Label.TextColorProperty, "BadgesTextColor");

            var badgesTabTap = new TapGestureRecognizer { CommandParameter = badgesTabLabel };
            badgesTabTap.Tapped += AchiementsSubtabLabelClick;

            _labelBadges = new PancakeView
            {
                StyleId = "_labelBadges",
                CornerRadius = new CornerRadius(10, 0, 10, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(20, 25, 0, 20),
                HeightRequest = 40,
                Border = new Border { Color = mainColor, Thickness = 2 },
                Content = badgesTabLabel
            };
            _labelBadges.SetBinding(VisualElement.BackgroundColorProperty, "BadgesBackgroundColor");
            _labelBadges.GestureRecognizers.Add(badgesTabTap);

            var certLearningHoursTabLabel = new Label
            {
                Text = "CPD/CEUs",
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold,
                FontSize = 16,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.Transparent
            };
            certLearningHoursTabLabel.SetBinding(Label.TextColorProperty, "CertLearningHoursTextColor");

            var certLearningHoursTabTap = new TapGestureRecognizer { CommandParameter = certLearningHoursTabLabel };
            certLearningHoursTabTap.Tapped += AchiementsSubtabLabelClick;

            _labelCertLearningHours = new PancakeView
            {
                StyleId = "_labelCertLearningHours",
                CornerRadius = new CornerRadius(0, 10, 0, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 40,
                Margin = new Thickness(0, 25, 40, 20),
                Border = new Border { Color = mainColor, Thickness = 2 },
                Content = certLearningHoursTabLabel
            };
            _labelCertLearningHours.SetBinding(VisualElement.BackgroundColorProperty, "CertLearningHoursBackgroundColor");
            _labelCertLearningHours.GestureRecognizers.Add(certLearningHoursTabTap);

            var tabsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children = { _labelBadges, _labelCertLearningHours }
            };

            // Badges tab
            var badgesProgressBar = new ProgressBar
            {
                ProgressColor = Color.FromHex("#F09C2D"),
                BackgroundColor = Color.FromHex("#F4F8FA"),
                HeightRequest = Device.RuntimePlatform == Device.iOS ? 15 : 5,
                ScaleY = 3.0,
                Margin = Device.RuntimePlatform == Device.Android ? new Thickness(15, 70, 15, 0) : new Thickness(15, 90, 15, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };
            badgesProgressBar.SetBinding(ProgressBar.ProgressProperty, "BadgesProgress");

            var badgesCollectedSpan = new Span();
            badgesCollectedSpan.SetBinding(Span.TextProperty, "BadgesCollected");

            var badgesCollectedLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Padding = Device.RuntimePlatform == Device.Android ? new Thickness(0, 15, 0, 0) : new Thickness(0),
                FontSize = 17,
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold,
                TextColor = darkBlueText,
                FormattedText = new FormattedString
                {
                    Spans = { badgesCollectedSpan, new Span { Text = "/5 Badges Collected" } }
                }
            };
            Grid.SetRow(badgesCollectedLabel, 1);

            var readReviewsSpan = new Span();
            readReviewsSpan.SetBinding(Span.TextProperty, "ReadReviews");

            var readReviewsLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 16,
                TextColor = greyText,
                Padding = new Thickness(0, 5, 0, 0),
                FormattedText = new FormattedString
                {
                    Spans = { new Span { Text = "You've finished " }, readReviewsSpan, new Span { Text = " reviews" } }
                }
            };
            Grid.SetRow(readReviewsLabel, 2);

            var badgesSummaryGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 170,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                Children = { badgesProgressBar, badgesCollectedLabel, readReviewsLabel }
            };

            var badgesSummaryFrame = new Frame
            {
                HasShadow = false,
                BackgroundColor = Color.White,
                CornerRadius = 10,
                Margin = new Thickness(0, 75, 0, 0),
                Content = badgesSummaryGrid
            };

            var badgesImage = new Image
            {
                Source = "achievements_image",
                HeightRequest = 150,
                WidthRequest = 150,
                VerticalOptions = LayoutOptions.Start
            };

            var badgesTitleLabel = new Label
            {
                Text = "Your Badges",
                TextColor = Color.Black,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                Padding = new Thickness(0, 20, 0, 0),
                FontFamily = latoBold,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetRow(badgesTitleLabel, 1);

            var badgesInfoLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, 60, 0, 0),
                Spacing = 15,
                Children =
                {
                    new Image { Source = "badges_info", HeightRequest = 20, WidthRequest = 20 },
                    new Label { Text = "Click the badge to share / save it", TextColor = greyText }
                }
            };
            Grid.SetRow(badgesInfoLayout, 1);
            badgesInfoLayout.SetBinding(VisualElement.IsVisibleProperty, "IsInfoLabelVisible");

            var badgesList = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 40
            };
            badgesList.SetBinding(BindableLayout.ItemsSourceProperty, "Badges");

            BindableLayout.SetItemTemplate(badgesList, CreateBadgeTemplate());

            var badgesListContainer = new StackLayout { Children = { badgesList } };

            var badgesScroll = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Always,
                Content = badgesListContainer
            };
            Grid.SetRow(badgesScroll, 1);
            badgesScroll.SetBinding(Xamarin.Forms.Layout.PaddingProperty, "BadgesPadding");

            var badgesGrid = new Grid
            {
                Margin = new Thickness(16, 10, 32, 0),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                Children = { badgesSummaryFrame, badgesImage, badgesTitleLabel, badgesInfoLayout, badgesScroll }
            };
            badgesGrid.SetBinding(VisualElement.IsVisibleProperty, "IsBadgesVisible");

            // CPD/CEUs tab
            var yearSpan = new Span();
            yearSpan.SetBinding(Span.TextProperty, "Year");

            var pointsTitleLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 16,
                TextColor = greyText,
                Padding = new Thickness(0, 60, 0, 0),
                FormattedText = new FormattedString
                {
                    Spans = { new Span { Text = "Points attained during " }, yearSpan }
                }
            };

            var pointsLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(0),
                FontSize = 21,
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold,
                TextColor = darkBlueText
            };
            pointsLabel.SetBinding(Label.TextProperty, "PointsAttainedDuringYear");
            Grid.SetRow(pointsLabel, 1);

            var pointsGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 110,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { pointsTitleLabel, pointsLabel }
            };

            var pointsFrame = new Frame
            {
                HasShadow = false,
                BackgroundColor = Color.White,
                CornerRadius = 10,
                Margin = new Thickness(0, 75, 0, 0),
                Content = pointsGrid
            };

            var successImage = new Image
            {
                Source = "achievements_success",
                HeightRequest = 150,
                WidthRequest = 150,
                VerticalOptions = LayoutOptions.Start
            };

            // Question 1
            var question1Label = new Label
            {
                Text = "How do I attain CPD/CEU points?",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold,
                Padding = new Thickness(0, 5, 0, 0)
            };
            question1Label.SetBinding(Label.TextColorProperty, "Question1Color");

            var answer1Label = new Label
            {
                Text = "Passing 1 quiz = 1 official CPD/CEU point (or hour). All past quizzes can count towards this.",
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = 16,
                TextColor = greyText
            };
            Grid.SetRow(answer1Label, 1);
            answer1Label.SetBinding(VisualElement.IsVisibleProperty, "IsQuestionExpanded1");

            var expander1Image = new Image
            {
                Source = "achievements_expander",
                WidthRequest = 35,
                HeightRequest = 35,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0)
            };
            expander1Image.SetBinding(VisualElement.RotationProperty, "Expander1Rotation");
            Grid.SetColumn(expander1Image, 1);
            Grid.SetRowSpan(expander1Image, 2);

            var question1Tap = new TapGestureRecognizer();
            question1Tap.Tapped += ExpanderQuestion_Tapped;

            _expandQuestion1 = new Grid
            {
                StyleId = "_expandQuestion1",
                Padding = new Thickness(0, 30, 0, 0),
                RowSpacing = 20,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { question1Label, answer1Label, expander1Image }
            };
            question1Tap.CommandParameter = _expandQuestion1;
            _expandQuestion1.GestureRecognizers.Add(question1Tap);

            // Question 2
            var question2Label = new Label
            {
                Text = "How do I use them for CPD/CEUs?",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold,
                Padding = new Thickness(0, 5, 0, 0)
            };
            question2Label.SetBinding(Label.TextColorProperty, "Question2Color");

            var answer2Label = new Label
            {
                Text = "Simply download your certificate for passing each quiz and use it as evidence of your continuing education.",
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = 16,
                TextColor = greyText
            };
            Grid.SetRow(answer2Label, 1);
            answer2Label.SetBinding(VisualElement.IsVisibleProperty, "IsQuestionExpanded2");

            var expander2Image = new Image
            {
                Source = "achievements_expander",
                WidthRequest = 35,
                HeightRequest = 35,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0)
            };
            expander2Image.SetBinding(VisualElement.RotationProperty, "Expander2Rotation");
            Grid.SetColumn(expander2Image, 1);
            Grid.SetRowSpan(expander2Image, 2);

            var question2Tap = new TapGestureRecognizer();
            question2Tap.Tapped += ExpanderQuestion_Tapped;

            _expandQuestion2 = new Grid
            {
                StyleId = "_expandQuestion2",
                Padding = new Thickness(0, 10, 0, 0),
                RowSpacing = 20,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { question2Label, answer2Label, expander2Image }
            };
            question2Tap.CommandParameter = _expandQuestion2;
            _expandQuestion2.GestureRecognizers.Add(question2Tap);

            // Question 3
            var question3Label = new Label
            {
                Text = "Which countries are you approved in for CPD/CEUs?",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold,
                Padding = new Thickness(0, 7, 5, 0)
            };
            question3Label.SetBinding(Label.TextColorProperty, "Question3Color");

            var faqsTap = new TapGestureRecognizer();
            faqsTap.Tapped += OpenFaqsLink_Tapped;

            var faqsSpan = new Span
            {
                Text = "see FAQs",
                TextDecorations = TextDecorations.Underline,
                FontFamily = latoBold,
                FontAttributes = FontAttributes.Bold,
                TextColor = mainColor
            };
            faqsSpan.GestureRecognizers.Add(faqsTap);

            _lastLabel = new Label
            {
                StyleId = "_lastLabel",
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = 16,
                TextColor = greyText,
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span { Text = "Australia, UK, USA (most states - " },
                        faqsSpan,
                        new Span { Text = " for details), Canada, New Zealand, Ireland, Austria, South Africa and more." }
                    }
                }
            };
            Grid.SetRow(_lastLabel, 1);
            _lastLabel.SetBinding(VisualElement.IsVisibleProperty, "IsQuestionExpanded3");

            var expander3Image = new Image
            {
                Source = "achievements_expander",
                WidthRequest = 35,
                HeightRequest = 35,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0)
            };
            expander3Image.SetBinding(VisualElement.RotationProperty, "Expander3Rotation");
            Grid.SetColumn(expander3Image, 1);
            Grid.SetRowSpan(expander3Image, 2);

            var question3Tap = new TapGestureRecognizer();
            question3Tap.Tapped += ExpanderQuestion_Tapped;

            _expandQuestion3 = new Grid
            {
                StyleId = "_expandQuestion3",
                Padding = new Thickness(0, 10, 0, 0),
                RowSpacing = 20,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { question3Label, _lastLabel, expander3Image }
            };
            question3Tap.CommandParameter = _expandQuestion3;
            _expandQuestion3.GestureRecognizers.Add(question3Tap);

            var questionsLayout = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 30),
                Children =
                {
                    _expandQuestion1,
                    new BoxView
                    {
                        BackgroundColor = separatorColor,
                        HeightRequest = 1,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Margin = new Thickness(0, 10, 0, 0)
                    },
                    _expandQuestion2,
                    new BoxView
                    {
                        BackgroundColor = separatorColor,
                        HeightRequest = 1,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Margin = new Thickness(0, 10, 0, 0)
                    },
                    _expandQuestion3
                }
            };
            Grid.SetRow(questionsLayout, 1);

            var certLearningHoursGrid = new Grid
            {
                Margin = new Thickness(16, 10, 32, 0),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                Children = { pointsFrame, successImage, questionsLayout }
            };
            certLearningHoursGrid.SetBinding(VisualElement.IsVisibleProperty, "IsCertLearningHoursVisible");

            var mainLayout = new StackLayout
            {
                Margin = new Thickness(0),
                Children = { tabsLayout, badgesGrid, certLearningHoursGrid }
            };

            _scrollMain = new ScrollView
            {
                StyleId = "_scrollMain",
                Content = mainLayout
            };

            Content = _scrollMain;
        }

        #endregion

        #region Events

#if REPEATED_PIECE // repeats of the handlers kept in AchievementsTabView.xaml.cs and AchievementsTabView.TabsAndBadges.cs, written against types this project does not have
        public async void AchiementsSubtabLabelClick(object sender, EventArgs args)
        {
            string tabName = TryToGetTabNameFromLabel((Label)((TappedEventArgs)args).Parameter);

            // Both tabs are reset to the unselected look first, so only the chosen tab is
            // highlighted afterwards. The 37 padding applies only while a tab is unselected.
            IsBadgesVisible = false;
            ((Label)_labelBadges.Content).TextColor = Color.FromHex(GlobalProperties.Colors.SelectedTextCategoryColorHex);
            _labelBadges.Padding = new Thickness(37, 0, 0, 0);

            IsCertLearningHoursVisible = false;
            _labelCertLearningHours.Padding = new Thickness(0, 0, 37, 0);
            ((Label)_labelCertLearningHours.Content).TextColor = Color.FromHex(GlobalProperties.Colors.SelectedTextCategoryColorHex);
            _labelCertLearningHours.BackgroundColor = Color.Transparent;

            if (tabName == "Badges")
            {
                IsBadgesVisible = true;

                // The content jumps 900 off screen and slides back over 225 ms. Badges come in
                // from the left and CPD/CEUs from the right. The slide is not awaited, so the
                // lines below run while it moves.
                _scrollMain.TranslationX = -900;
                _scrollMain.TranslateTo(0, 0, 225);

                ((Label)_labelBadges.Content).TextColor = Color.White;
                _labelBadges.Padding = new Thickness(0, 0);

                isBadgesTabOpened = true;
                isCertLearningHoursTabOpened = false;
            }
            else
            {
                IsCertLearningHoursVisible = true;

                _scrollMain.TranslationX = 900;
                _scrollMain.TranslateTo(0, 0, 225);

                ((Label)_labelCertLearningHours.Content).TextColor = Color.White;
                _labelCertLearningHours.Padding = new Thickness(0, 0);

                isBadgesTabOpened = false;
                isCertLearningHoursTabOpened = true;

                // Only opening the CPD/CEUs tab is logged to analytics.
                await PlatformAbstraction.AnalyticsService.Instance.LogActionAsync(PlatformAbstraction.AnalyticsService.Events.CheckCpdInApp.Action);
            }
        }

        public async void ExpanderQuestion_Tapped(object sender, EventArgs args)
        {
            string question = TryToGetQuestionNumberFromLabel((Grid)((TappedEventArgs)args).Parameter);

            switch (question)
            {
                case "Question1":
                    double expander1To = 0;
                    double expander1From = 180;
                    // The old state is captured before the toggle. The arrow direction comes from
                    // it: opening rotates 0 to 180, and closing rotates 180 to 0.
                    bool isVisible = IsQuestionExpanded1;
                    
                    IsQuestionExpanded1 = !IsQuestionExpanded1;

                    if(!isVisible)
                    {
                        expander1To = 180;
                        expander1From = 0;
                        _expandQuestion1.Padding = new Thickness(0, 10, 0, 0);
                        _lastLabel.IsVisible = true;
                    }
                    else
                    {
                        _lastLabel.IsVisible = false;
                    }

                    Expander1Animation(expander1To, expander1From);
                    // Opening or closing one question closes the other two, so at most one answer
                    // is shown at a time.
                    CloseLabel2();
                    CloseLabel3();

                    await PlatformAbstraction.AnalyticsService.Instance.LogActionAsync(PlatformAbstraction.AnalyticsService.Events.HowDoIAttainCPD.Action);
                    break;

                case "Question2":
                    double expander2To = 0;
                    double expander2From = 180;
                    isVisible = IsQuestionExpanded2;

                    IsQuestionExpanded2 = !IsQuestionExpanded2;

                    if (!isVisible)
                    {
                        expander2To = 180;
                        expander2From = 0;
                        _expandQuestion2.Padding = new Thickness(0, 10, 0, 0);
                    }

                    Expander2Animation(expander2To, expander2From);
                    CloseLabel1();
                    CloseLabel3();

                    await PlatformAbstraction.AnalyticsService.Instance.LogActionAsync(PlatformAbstraction.AnalyticsService.Events.HowDoIUseThemForCPD.Action);
                    break;

                case "Question3":
                    double expander3To = 0;
                    double expander3From = 180;
                    isVisible = IsQuestionExpanded3;

                    IsQuestionExpanded3 = !IsQuestionExpanded3;

                    if (!isVisible)
                    {
                        expander3To = 180;
                        expander3From = 0;
                        _expandQuestion3.Padding = new Thickness(0, 10, 0, 0);
                    }

                    Expander3Animation(expander3To, expander3From);
                    CloseLabel1();
                    CloseLabel2();

                    await PlatformAbstraction.AnalyticsService.Instance.LogActionAsync(PlatformAbstraction.AnalyticsService.Events.WhichCountriesCPD.Action);
                    break;
            }

            // Scrolls only after all toggles have run, so the scroll uses the new layout.
            await PageManager.ScrollChildView(Expander1Frame);
        }

        public async void OpenFaqsLink_Tapped(object sender, EventArgs args)
        {
            // The session token is appended as a jwt query parameter. The link constant is joined
            // to the base URL with no separator added between them.
            await Browser.OpenAsync(GlobalProperties.PhysioApi + PlatformAbstraction.ApiProvider.FaqsCpdCountriesLink + "?jwt=" + GlobalProperties.UserProperties.SessionToken);
        }

        public async void SendInterestClicked_Tapped(object sender, EventArgs args)
        {
            string tabName = TryToGetTabNameFromSendInterestImage((Image)((TappedEventArgs)args).Parameter);

            switch (tabName)
            {
                case "InAppMessages":
                    await PageManager.SendInterest("Badges", new List<string> { "In-app Messages" });
                    break;

                case "CertLearningHours":
                    await PageManager.SendInterest("Badges", new List<string> { "CPD/CEUs" });
                    break;

                case "Assessments":
                    await PageManager.SendInterest("Badges", new List<string> { "Assessments" });
                    break;

                case "Poster":
                    await PageManager.SendInterest("Search page", new List<string> { "Posters" });
                    break;

                case "Studies":
                    await PageManager.SendInterest("Search page", new List<string> { "Studies" });
                    break;
            }
        }

        public async void ShareBadge(object sender, EventArgs eventArgs)
        {
            // On Android, nothing happens unless the file manager reports that it has the needed
            // permissions.
            if (Device.RuntimePlatform == "Android" && !DependencyService.Get<IFileManagerService>().CheckPermissions())
            {
                return;
            }

            TappedEventArgs clickedBadge = (TappedEventArgs)eventArgs;
            bool share = ShareCollectedBadge.GetSharedProperty((Image)clickedBadge.Parameter);

            // The parameter's string form decides the action. Without "disabled" the badge is
            // shared, and with "disabled" it is saved. When GetSharedProperty returns false,
            // neither branch runs.
            if (share && !clickedBadge.Parameter.ToString().Contains("disabled"))
            {
                await ShareImage(clickedBadge.Parameter);
                await PlatformAbstraction.AnalyticsService.Instance.LogActionAsync(PlatformAbstraction.AnalyticsService.Events.ShareBadge.Action);
                return;
            }

            if(share && clickedBadge.Parameter.ToString().Contains("disabled"))
            {
                await SaveImage(clickedBadge.Parameter);
                await PlatformAbstraction.AnalyticsService.Instance.LogActionAsync(PlatformAbstraction.AnalyticsService.Events.SaveBadge.Action);
                return;
            }
        }
#endif
        #endregion


        #region Utilities

        private string TryToGetTabNameFromLabel(Label element)
        {
            // Returns the label text after its last space. A null text gives an empty string,
            // which matches no tab name, so the else branch runs.
            return element.Text != null ? element.Text.Substring(element.Text.LastIndexOf(' ') + 1) : "";
        }

        private string TryToGetQuestionNumberFromLabel(Grid question)
        {
            // Any StyleId other than the two checked values maps to Question3.
            return question.StyleId == "_expandQuestion1" ? "Question1" : question.StyleId == "_expandQuestion2" ? "Question2" : "Question3";
        }

        private string TryToGetTabNameFromSendInterestImage(Image element)
        {
            // A null image or source gives an empty name, which matches no case in
            // SendInterestClicked_Tapped, so no interest is sent.
            if (element == null || element.Source == null)
                return "";

            string sourcePath = element.Source.ToString();

            // The checks run in order and the first substring found wins.
            if (sourcePath.Contains("InAppMessages"))
                return "InAppMessages";
            if(sourcePath.Contains("CertLearningHours"))
                return "CertLearningHours";
            if (sourcePath.Contains("Assessments"))
                return "Assessments";
            if (sourcePath.Contains("Poster"))
                return "Poster";
            // Any non-null source that matches none of the names above is treated as Studies.
            return "Studies";
        }

        #endregion
        
    }
}
