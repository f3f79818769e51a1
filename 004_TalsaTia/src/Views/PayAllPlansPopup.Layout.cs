using System;

using Xamarin.Forms;
using TalsaTia.APIClient;
using Xamarin.Essentials;

using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using SolvaVan.DAL;
using Newtonsoft.Json;
using TalsaTia.Services;

namespace TalsaTia.Views
{
    public partial class PayAllPlansPopup : PopupPage, IBackButtonHandler
    {
        private Label _headerLabel;
        private Grid _yearlyGrid;
        private Grid _monthlyGrid;
        private Image _imagePeopleSay;
        private Button _tocButton;
        private Button _ppButton;

#if REPEATED_PIECE // kept out: the constructor built is PayAllPlansPopup.xaml.cs's, which sets the binding context and the purchase manager
        public PayAllPlansPopup ()
		{			
			// InitializeComponent must run first: it creates the header, grids, image and link
			// buttons that the lines below restyle, and they are null until then.
			InitializeComponent ();

            //Header label
            this._headerLabel.SetDynamicResource(Label.FontSizeProperty, StyleConstants.H2);
            this._headerLabel.SetDynamicResource(Label.StyleProperty, StyleConstants.H2);

            this._tocButton.SetDynamicResource(Button.FontSizeProperty, StyleConstants.H3);
            this._ppButton.SetDynamicResource(Button.FontSizeProperty, StyleConstants.H3);



            // Only this combination keeps the monthly plan; in every other case the monthly grid
            // is hidden and only yearly shows.
            if(UserPreferencesManager.SubscribeActionType == SubscribeActionType.ShowSubscribe && UserPreferencesManager.IsProfessionalSelected)
            {
                //Yerly
                this._yearlyGrid.Margin = new Thickness(100, 45, 100, 0);
                this._imagePeopleSay.Margin = new Thickness(220, 70, 220, 0);

                var yearlyButtonHeight = DevicesTabletsExtension.GetOnIdiom(170, 130);
                this._yearlyGrid.HeightRequest =  yearlyButtonHeight;
                // This margin replaces the one set above, so the yearly grid ends with (30, 10,
                // 30, 0).
                this._yearlyGrid.Margin = new Thickness(30, 10, 30, 0);
            }
            else
            {
                //This hide monthly when need to show just yearly
                this._monthlyGrid.IsVisible = false;

            }


            //Buttons
            this._tocButton.WidthRequest = 150;
            // OnPlatform takes iOS, Android, then Windows Phone values, so this gives 50 on iOS
            // and Android and 30 on Windows Phone. It replaces the height chosen in
            // InitializeComponent, which is 30 on iOS.
            this._tocButton.HeightRequest = Device.OnPlatform(50, 50, 30);
            this._tocButton.Margin = new Thickness(0, 40, 0, 30);

            // Both link buttons read IsSubscribeButtonVisible from AppSettings.SharedInstance
            // rather than from the page.
            this._tocButton.BindingContext = this._ppButton.BindingContext = AppSettings.SharedInstance;
            this._tocButton.SetBinding(IsVisibleProperty, "IsSubscribeButtonVisible");
            this._ppButton.SetBinding(IsVisibleProperty, "IsSubscribeButtonVisible");

        }
#endif

        private void InitializeComponent()
        {
            var latoBold = (string)AppResource<OnPlatform<string>>("LatoBold");
            var mainColor = AppResource<Color>("MainColor");
            var secondColor = AppResource<Color>("SecondColor");
            var defaultFontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));

            //Page resources
            var separatorStyle = new Style(typeof(BoxView))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#C5C9D1") },
                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Start },
                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Start },
                    new Setter { Property = Sizing.SizeProperty, Value = "100%,1" },
                    new Setter { Property = View.MarginProperty, Value = new Thickness(15, 0, 0, 0) }
                }
            };

            var subscribeButtonStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.FontSizeProperty, Value = 18d },
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = mainColor },
                    new Setter { Property = Button.TextColorProperty, Value = Color.White },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 50d },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 5 },
                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Button.FontFamilyProperty, Value = latoBold }
                }
            };

            this.Resources = new ResourceDictionary
            {
                { "Separator", separatorStyle },
                { "SubscribeButton", subscribeButtonStyle }
            };

            this.BackgroundColor = Color.FromHex("#F4F8FA");
            this.SetValue(Sizing.SizeProperty, "100%, 100%");

            this.Animation = new MoveAnimation
            {
                PositionIn = MoveAnimationOptions.Bottom,
                PositionOut = MoveAnimationOptions.Top,
                DurationIn = 400,
                DurationOut = 300,
                EasingIn = Easing.SinOut,
                EasingOut = Easing.SinIn,
                HasBackgroundAnimation = true
            };

            var scrollView = new ScrollView
            {
                BackgroundColor = Color.FromHex("#F4F8FA")
            };
            scrollView.SetValue(Sizing.SizeProperty, "100%, 100%");

            var mainLayout = new StackLayout { Spacing = 0 };

            //Header
            var headerGrid = new Grid();

            this._headerLabel = new Label
            {
                Text = "Subscribe now to save time & money keeping up to date",
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = OnIdiom(36d, 22d),
                VerticalOptions = LayoutOptions.Start,
                Margin = OnIdiom(new Thickness(100, 45, 100, 0), new Thickness(45, 45, 45, 0)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = latoBold
            };
            headerGrid.Children.Add(this._headerLabel);

            var closeButton = new ImageButton
            {
                Source = "close",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(10, 10, 10, 0),
                WidthRequest = 40,
                HeightRequest = 40,
                Padding = new Thickness(10),
                BackgroundColor = Color.Transparent
            };
            closeButton.SetBinding(IsVisibleProperty, "IsSubscribeButtonVisible");
            closeButton.Clicked += CloseButton_Clicked;
            headerGrid.Children.Add(closeButton);

            mainLayout.Children.Add(headerGrid);

            //Benefits
            var benefitsLayout = new StackLayout
            {
                Margin = OnIdiom(new Thickness(200, 25, 200, 0), new Thickness(30, 25, 0, 0)),
                Spacing = 15
            };
            benefitsLayout.Resources.Add(new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = OnIdiom(18d, 14d) },
                    new Setter { Property = Label.TextColorProperty, Value = Color.Black }
                }
            });
            benefitsLayout.Resources.Add(new Style(typeof(Image))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 20d }
                }
            });

            benefitsLayout.Children.Add(CreateBenefitRow(new Label { Text = "12 new research reviews per month" }));
            benefitsLayout.Children.Add(CreateBenefitRow(new Label { Text = "Audio recordings of each review" }));

            var reviewsCountSpan = new Span();
            reviewsCountSpan.SetBinding(Span.TextProperty, "ReviewsCount");
            var libraryText = new FormattedString();
            libraryText.Spans.Add(new Span { Text = "Access to entire library of " });
            libraryText.Spans.Add(reviewsCountSpan);
            libraryText.Spans.Add(new Span { Text = " reviews" });
            benefitsLayout.Children.Add(CreateBenefitRow(new Label { FormattedText = libraryText }));

            benefitsLayout.Children.Add(CreateBenefitRow(new Label { Text = "Counts for CPD/CEU points" }));
            benefitsLayout.Children.Add(CreateBenefitRow(new Label { Text = "Access to exclusive members-only Facebook group" }));
            benefitsLayout.Children.Add(CreateBenefitRow(new Label { Text = "Download/print PDFs of monthly issues on website" }));

            mainLayout.Children.Add(benefitsLayout);

            //Yearly plan
            this._yearlyGrid = new Grid
            {
                Margin = OnIdiom(new Thickness(180, 40, 180, 0), new Thickness(0, 40, 0, 0))
            };
            this._yearlyGrid.SetBinding(IsVisibleProperty, "IsSubscribeButtonVisible");
            var yearlyTap = new TapGestureRecognizer();
            yearlyTap.Tapped += YearlySubscribe_Tapped;
            this._yearlyGrid.GestureRecognizers.Add(yearlyTap);

            var yearlyLayout = new StackLayout { VerticalOptions = LayoutOptions.Center };

            var yearlyTitleLabel = new Label
            {
                Margin = new Thickness(0, 10, 0, 0),
                TextColor = Color.Black,
                FontFamily = latoBold,
                FontAttributes = FontAttributes.Bold,
                FontSize = OnIdiom(22d, defaultFontSize),
                HorizontalTextAlignment = TextAlignment.Center
            };
            yearlyTitleLabel.SetBinding(Label.TextProperty, "YearlyBlockabel");
            yearlyLayout.Children.Add(yearlyTitleLabel);

            var yearlyPriceSpan = new Span
            {
                TextColor = mainColor,
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold
            };
            yearlyPriceSpan.SetBinding(Span.TextProperty, "PriceAndCurrencyYearly");
            var yearlyPriceText = new FormattedString();
            yearlyPriceText.Spans.Add(yearlyPriceSpan);
            yearlyPriceText.Spans.Add(new Span { Text = "  per year" });

            var yearlyPriceLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0),
                FontSize = OnIdiom(22d, defaultFontSize),
                TextColor = Color.Black,
                FormattedText = yearlyPriceText
            };
            yearlyPriceLabel.SetBinding(IsVisibleProperty, "IsPriceLoaded");
            yearlyLayout.Children.Add(yearlyPriceLabel);

            var yearlyLoadingLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                Text = "Loading...",
                FontSize = OnIdiom(22d, defaultFontSize),
                TextColor = Color.Black
            };
            yearlyLoadingLabel.SetBinding(IsVisibleProperty, "IsLoadingPrice");
            yearlyLayout.Children.Add(yearlyLoadingLabel);

            var yearlyCancelLabel = new Label
            {
                TextColor = Color.Gray,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
                FontSize = OnIdiom(18d, 14d)
            };
            yearlyCancelLabel.SetBinding(Label.TextProperty, "YearlyCancelAnytimeText");
            yearlyLayout.Children.Add(yearlyCancelLabel);

            var yearlyFrame = new Frame
            {
                HasShadow = false,
                Padding = new Thickness(0),
                CornerRadius = 5,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                HeightRequest = OnIdiom(170d, 130d),
                Margin = new Thickness(30, 10, 30, 0),
                BorderColor = secondColor,
                Content = yearlyLayout
            };
            this._yearlyGrid.Children.Add(yearlyFrame);

            var saveFrame = new Frame
            {
                HasShadow = false,
                Padding = new Thickness(0),
                CornerRadius = 5,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 100,
                HeightRequest = 20,
                BackgroundColor = Color.FromHex("#F09D2C"),
                Content = new Label
                {
                    Text = "SAVE 30%",
                    FontSize = 13,
                    TextColor = Color.White,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontAttributes = FontAttributes.Bold,
                    FontFamily = latoBold,
                    HorizontalTextAlignment = TextAlignment.Center
                }
            };
            this._yearlyGrid.Children.Add(saveFrame);

            mainLayout.Children.Add(this._yearlyGrid);

            //Monthly plan
            this._monthlyGrid = new Grid
            {
                Margin = OnIdiom(new Thickness(180, 10, 180, 0), new Thickness(0, 10, 0, 0))
            };
            this._monthlyGrid.SetBinding(IsVisibleProperty, "IsSubscribeButtonVisible");
            var monthlyTap = new TapGestureRecognizer();
            monthlyTap.Tapped += MonthlySubscribe_Tapped;
            this._monthlyGrid.GestureRecognizers.Add(monthlyTap);

            var monthlyLayout = new StackLayout { VerticalOptions = LayoutOptions.Center };

            monthlyLayout.Children.Add(new Label
            {
                Text = "Monthly",
                TextColor = Color.Black,
                FontFamily = latoBold,
                FontAttributes = FontAttributes.Bold,
                FontSize = OnIdiom(22d, defaultFontSize),
                HorizontalTextAlignment = TextAlignment.Center
            });

            var monthlyPriceSpan = new Span
            {
                TextColor = mainColor,
                FontAttributes = FontAttributes.Bold,
                FontFamily = latoBold
            };
            monthlyPriceSpan.SetBinding(Span.TextProperty, "PriceAndCurrencyMonthly");
            var monthlyPriceText = new FormattedString();
            monthlyPriceText.Spans.Add(monthlyPriceSpan);
            monthlyPriceText.Spans.Add(new Span { Text = "  per month" });

            var monthlyPriceLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0),
                FontSize = OnIdiom(22d, defaultFontSize),
                TextColor = Color.Black,
                FormattedText = monthlyPriceText
            };
            monthlyPriceLabel.SetBinding(IsVisibleProperty, "IsPriceLoaded");
            monthlyLayout.Children.Add(monthlyPriceLabel);

            var monthlyLoadingLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                Text = "Loading...",
                FontSize = OnIdiom(22d, defaultFontSize),
                TextColor = Color.Black
            };
            monthlyLoadingLabel.SetBinding(IsVisibleProperty, "IsLoadingPrice");
            monthlyLayout.Children.Add(monthlyLoadingLabel);

            monthlyLayout.Children.Add(new Label
            {
                TextColor = Color.Gray,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = OnIdiom(18d, 14d),
                Text = "Cancel anytime."
            });

            var monthlyFrame = new Frame
            {
                HasShadow = false,
                Padding = new Thickness(0),
                CornerRadius = 5,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                HeightRequest = OnIdiom(170d, 130d),
                Margin = new Thickness(30, 10, 30, 0),
                BorderColor = mainColor,
                Content = monthlyLayout
            };
            this._monthlyGrid.Children.Add(monthlyFrame);

            mainLayout.Children.Add(this._monthlyGrid);

            //Payment progress
            var paymentIndicator = new ActivityIndicator
            {
                IsRunning = true,
                HorizontalOptions = LayoutOptions.Center,
                Color = mainColor,
                BackgroundColor = Color.Transparent
            };
            paymentIndicator.SetBinding(IsVisibleProperty, "IsProcessPayment");
            mainLayout.Children.Add(paymentIndicator);

            this._imagePeopleSay = new Image
            {
                Source = "checkout_people_say",
                Margin = OnIdiom(new Thickness(220, 70, 220, 0), new Thickness(0, 40, 0, 0))
            };
            mainLayout.Children.Add(this._imagePeopleSay);

            //Terms and privacy
            var linksLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal
            };

            this._tocButton = new Button
            {
                Text = "Terms & Conditions",
                BackgroundColor = Color.Transparent,
                TextColor = mainColor,
                WidthRequest = 150,
                HeightRequest = Device.RuntimePlatform == Device.Android ? 50 : 30,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 40, 0, 30)
            };
            this._tocButton.SetBinding(IsVisibleProperty, "IsSubscribeButtonVisible");
            this._tocButton.Clicked += TermsAndConditionsButton_Clicked;
            linksLayout.Children.Add(this._tocButton);

            this._ppButton = new Button
            {
                Text = "Privacy Policy",
                BackgroundColor = Color.Transparent,
                TextColor = mainColor,
                WidthRequest = 150,
                HeightRequest = Device.RuntimePlatform == Device.Android ? 50 : 30,
                Margin = new Thickness(0, 40, 0, 30)
            };
            this._ppButton.SetBinding(IsVisibleProperty, "IsSubscribeButtonVisible");
            this._ppButton.Clicked += PrivacyPolicyButton_Clicked;
            linksLayout.Children.Add(this._ppButton);

            mainLayout.Children.Add(linksLayout);

            scrollView.Content = mainLayout;
            this.Content = scrollView;
        }

        private static StackLayout CreateBenefitRow(Label label)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            row.Children.Add(new Image { Source = "quiz_start_checked" });
            row.Children.Add(label);
            return row;
        }

        /// <summary>
        /// Only the Tablet idiom gets the first value; phone, desktop and the others all get the
        /// second.
        /// </summary>
        private static T OnIdiom<T>(T tablet, T other)
        {
            return Device.Idiom == TargetIdiom.Tablet ? tablet : other;
        }

        private static T AppResource<T>(string key)
        {
            // Throws if the key is missing from the application resources or holds a different
            // type.
            return (T)Application.Current.Resources[key];
        }

#if REPEATED_PIECE // kept out: the handlers built are PayAllPlansPopup.xaml.cs's, which run the purchase of PayAllPlansPopup.Payment.cs
        public async void YearlySubscribe_Tapped(object sender, EventArgs args)
        {
            AnalyticsManager.TrackEvent(NameConstants.StartScreen.MonthlyIAPPressedEvent, 50);
            // With async void, a failure in DoPayment cannot be caught by whoever raised the tap.
            await PaymentLogic.DoPayment(PaymentType.Yearly);
        }

        public async void MonthlySubscribe_Tapped(object sender, EventArgs args)
        {
            AnalyticsManager.TrackEvent(NameConstants.StartScreen.MonthlyIAPPressedEvent, 49);
            await PaymentLogic.DoPayment(PaymentType.Monthly);

        }

        public async void TermsAndConditionsButton_Clicked(object sender, EventArgs args)
        {
            await PopupNavigation.Instance.PushAsync(new PayAllPlansTocPopup());
        }

        public async void PrivacyPolicyButton_Clicked(object sender, EventArgs args)
        {
            await PopupNavigation.Instance.PushAsync(new PayAllPlansPpPopup());
        }

        public async void CloseButton_Clicked(object sender, EventArgs args)
        {
            await PopupNavigation.Instance.PopAsync();
        }
#endif
    }
}
