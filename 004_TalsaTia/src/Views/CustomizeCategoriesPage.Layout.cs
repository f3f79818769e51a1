/*
 * Builds the category selection page in code. It lays out a header with a title, a back button and
 * a subtitle, then five horizontal rows of three image-button category tiles, then two footer
 * buttons. Visibility, colors, alignment and button enablement come from bound properties such as
 * IsAfterLoginPage and IsFromSettings.
 */
using System.Collections.Generic;
using TalsaTia.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public partial class CustomizeCategoriesPage : ContentPage, IUIBridge, IBackButtonHandler
    {
        private Label _titleLabel;
        private ImageButton _backButton;
        private Grid _header;
        private StackLayout _row1, _row2, _row3, _row4, _row5;
        private Frame _frame1, _frame2, _frame3, _frame4, _frame5, _frame6, _frame7, _frame8,
            _frame9, _frame10, _frame11, _frame12, _frame13, _frame14, _frame15;
        private ImageButton category_shoulder, category_neck, category_ankle_foot, category_knee,
            category_low_back, category_pain, category_lower_leg, category_thigh, category_hip_groin,
            category_pelvis_sij, category_thoracic, category_elbow, category_wrist_hand, category_head,
            category_tendon;

        /// <summary>
        /// Replaces the page's Resources with a new dictionary. The button and image-button styles
        /// are implicit, and the frame style is keyed "CategoryFrame".
        /// </summary>
        private void InitializeComponent()
        {
            var mainColor = (Color)Application.Current.Resources["MainColor"];
            string latoBold = (OnPlatform<string>)Application.Current.Resources["LatoBold"];
            bool isTablet = Device.Idiom == TargetIdiom.Tablet;
            string platform = Device.RuntimePlatform;

            var buttonStyle = new Style(typeof(Button));
            buttonStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 5 });
            buttonStyle.Setters.Add(new Setter { Property = Sizing.SizeProperty, Value = isTablet ? "81.57%, 6%" : "81.57%, 8.2%" });
            buttonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = isTablet ? 28d : Device.GetNamedSize(NamedSize.Large, typeof(Button)) });
            buttonStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Start });
            buttonStyle.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            buttonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = mainColor });
            buttonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });

            var categoryFrameStyle = new Style(typeof(Frame));
            categoryFrameStyle.Setters.Add(new Setter { Property = Frame.HasShadowProperty, Value = false });
            categoryFrameStyle.Setters.Add(new Setter { Property = Frame.CornerRadiusProperty, Value = 5f });
            categoryFrameStyle.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(0) });
            categoryFrameStyle.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.IsClippedToBoundsProperty, Value = true });
            categoryFrameStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });

            var imageButtonStyle = new Style(typeof(ImageButton));
            imageButtonStyle.Setters.Add(new Setter { Property = ImageButton.AspectProperty, Value = Aspect.AspectFill });

            Resources = new ResourceDictionary();
            Resources.Add(buttonStyle);
            Resources.Add("CategoryFrame", categoryFrameStyle);
            Resources.Add(imageButtonStyle);

            var rootGrid = new Grid { BackgroundColor = Color.White };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // Header
            var headerImage = new Image
            {
                Source = "start_top_bg",
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.Fill
            };
            headerImage.SetValue(Sizing.SizeProperty, "-1, 155");
            headerImage.SetBinding(VisualElement.IsVisibleProperty, "IsAfterLoginPage");
            var headerTap = new TapGestureRecognizer();
            headerTap.Tapped += TopHeader_Tapped;
            headerImage.GestureRecognizers.Add(headerTap);

            var titleGrid = new Grid { Padding = new Thickness(10, 0, 0, 10) };
            titleGrid.SetValue(Sizing.SizeProperty, "100%, -1");
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _titleLabel = new Label
            {
                Text = "What are you interested in learning about?",
                FontSize = 22,
                VerticalOptions = LayoutOptions.StartAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = latoBold,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.WordWrap,
                Padding = new Thickness(50, 0, 50, 0),
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.Transparent
            };
            _titleLabel.SetBinding(View.HorizontalOptionsProperty, "HeaderAlign");
            _titleLabel.SetBinding(Label.TextColorProperty, "HeaderColor");
            _titleLabel.SetValue(Sizing.SizeProperty, "-1, 100");
            titleGrid.Children.Add(_titleLabel);

            _backButton = new ImageButton
            {
                Source = "back",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = platform == Device.iOS ? 40 : 30,
                HeightRequest = platform == Device.iOS ? 40 : 30,
                Padding = platform == Device.Android ? new Thickness(0) : new Thickness(10),
                Margin = platform == Device.Android
                    ? new Thickness(8, 8, 0, 0)
                    : platform == Device.iOS ? new Thickness(0, -4, 0, 0) : default(Thickness),
                BackgroundColor = Color.Transparent,
                Aspect = Aspect.Fill
            };
            _backButton.SetBinding(VisualElement.IsVisibleProperty, "IsFromSettings");
            _backButton.Clicked += CloseButton_Clicked;
            titleGrid.Children.Add(_backButton);

            var subtitleLabel = new Label
            {
                Text = "Select at least one of the categories below so we can tailor the reviews to your interests",
                FontFamily = latoBold,
                FontSize = 16,
                LineBreakMode = LineBreakMode.WordWrap,
                Padding = new Thickness(20, 0, 30, 20)
            };
            subtitleLabel.SetBinding(Label.HorizontalTextAlignmentProperty, "SubtitleAlign");
            subtitleLabel.SetBinding(Label.TextColorProperty, "SubtitleColor");
            Grid.SetRow(subtitleLabel, 1);
            titleGrid.Children.Add(subtitleLabel);

            _header = new Grid();
            _header.Children.Add(headerImage);
            _header.Children.Add(titleGrid);
            rootGrid.Children.Add(_header);

            // Categories
            var categoriesLayout = new StackLayout
            {
                Spacing = 0,
                Margin = isTablet ? new Thickness(20, 0, 20, 0) : new Thickness(10, 0, 10, 0)
            };
            Grid.SetRow(categoriesLayout, 1);

            _row1 = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) };
            category_shoulder = new ImageButton();
            _frame1 = CreateCategoryFrame(categoryFrameStyle, category_shoulder, "category_shoulder", "Shoulder", "Categories_ShoulderButton");
            _row1.Children.Add(_frame1);
            category_neck = new ImageButton();
            _frame2 = CreateCategoryFrame(categoryFrameStyle, category_neck, "category_neck", "Neck", "Categories_NeckButton");
            _row1.Children.Add(_frame2);
            category_ankle_foot = new ImageButton();
            _frame3 = CreateCategoryFrame(categoryFrameStyle, category_ankle_foot, "category_ankle_foot", "Ankle/Foot", null);
            _row1.Children.Add(_frame3);
            categoriesLayout.Children.Add(_row1);

            _row2 = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            category_knee = new ImageButton();
            _frame4 = CreateCategoryFrame(categoryFrameStyle, category_knee, "category_knee", "Knee", "Categories_KneeButton");
            _row2.Children.Add(_frame4);
            category_low_back = new ImageButton();
            _frame5 = CreateCategoryFrame(categoryFrameStyle, category_low_back, "category_low_back", "Low Back", null);
            _row2.Children.Add(_frame5);
            category_pain = new ImageButton();
            _frame6 = CreateCategoryFrame(categoryFrameStyle, category_pain, "category_pain", "Pain", null);
            _row2.Children.Add(_frame6);
            categoriesLayout.Children.Add(_row2);

            _row3 = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            category_lower_leg = new ImageButton();
            _frame7 = CreateCategoryFrame(categoryFrameStyle, category_lower_leg, "category_lower_leg", "Lower leg", null);
            _row3.Children.Add(_frame7);
            category_thigh = new ImageButton();
            _frame8 = CreateCategoryFrame(categoryFrameStyle, category_thigh, "category_thigh", "Thigh", null);
            _row3.Children.Add(_frame8);
            category_hip_groin = new ImageButton();
            _frame9 = CreateCategoryFrame(categoryFrameStyle, category_hip_groin, "category_hip_groin", "Hip/Groin", null);
            _row3.Children.Add(_frame9);
            categoriesLayout.Children.Add(_row3);

            _row4 = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            category_pelvis_sij = new ImageButton();
            _frame10 = CreateCategoryFrame(categoryFrameStyle, category_pelvis_sij, "category_pelvis_sij", "Pelvis/SIJ", null);
            _row4.Children.Add(_frame10);
            category_thoracic = new ImageButton();
            _frame11 = CreateCategoryFrame(categoryFrameStyle, category_thoracic, "category_thoracic", "Thoracic", null);
            _row4.Children.Add(_frame11);
            category_elbow = new ImageButton();
            _frame12 = CreateCategoryFrame(categoryFrameStyle, category_elbow, "category_elbow", "Elbow", null);
            _row4.Children.Add(_frame12);
            categoriesLayout.Children.Add(_row4);

            _row5 = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            category_wrist_hand = new ImageButton();
            _frame13 = CreateCategoryFrame(categoryFrameStyle, category_wrist_hand, "category_wrist_hand", "Wrist/Hand", null);
            _row5.Children.Add(_frame13);
            category_head = new ImageButton();
            _frame14 = CreateCategoryFrame(categoryFrameStyle, category_head, "category_head", "Head", null);
            _row5.Children.Add(_frame14);
            category_tendon = new ImageButton();
            _frame15 = CreateCategoryFrame(categoryFrameStyle, category_tendon, "category_tendon", "Tendon", null);
            _row5.Children.Add(_frame15);
            categoriesLayout.Children.Add(_row5);

            rootGrid.Children.Add(categoriesLayout);

            // Footer buttons
            var buttonsGrid = new Grid
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetRow(buttonsGrid, 2);

            var continueButton = new Button
            {
                BackgroundColor = mainColor,
                Text = "Save and continue",
                TextColor = Color.White,
                Margin = new Thickness(35, 0, 35, 40),
                FontSize = 18,
                AutomationId = "Categories_SaveAndContiue"
            };
            continueButton.SetValue(Sizing.SizeProperty, "100%, 50");
            continueButton.SetBinding(VisualElement.OpacityProperty, "ButtonOpacity");
            continueButton.SetBinding(VisualElement.IsEnabledProperty, "IsButtonEnabled");
            continueButton.Clicked += SaveAndContinue_Clicked;
            continueButton.SetBinding(VisualElement.IsVisibleProperty, "IsAfterLoginPage");
            buttonsGrid.Children.Add(continueButton);

            var saveChangesButton = new Button
            {
                BackgroundColor = Color.White,
                BorderColor = mainColor,
                BorderWidth = 1.5,
                TextColor = mainColor,
                FontSize = 18,
                Text = "Save changes",
                Margin = new Thickness(35, 0, 35, 40),
                AutomationId = "Categories_SaveChanges"
            };
            saveChangesButton.SetBinding(VisualElement.OpacityProperty, "ButtonOpacity");
            saveChangesButton.SetBinding(VisualElement.IsEnabledProperty, "IsButtonEnabled");
            saveChangesButton.SetValue(Sizing.SizeProperty, "100%, 50");
            saveChangesButton.Clicked += SaveAndContinue_Clicked;
            saveChangesButton.SetBinding(VisualElement.IsVisibleProperty, "IsFromSettings");
            buttonsGrid.Children.Add(saveChangesButton);

            rootGrid.Children.Add(buttonsGrid);

            Content = new ScrollView { Content = rootGrid };
        }

        private Frame CreateCategoryFrame(Style frameStyle, ImageButton button, string image, string classId, string automationId)
        {
            button.Source = image;
            button.ClassId = classId;
            button.StyleClass = new List<string> { image };
            // Tiles passed null keep the default AutomationId.
            if (automationId != null)
            {
                button.AutomationId = automationId;
            }
            button.Clicked += CategoryButton_Clicked;

            return new Frame { Style = frameStyle, Content = button };
        }
    }
}
