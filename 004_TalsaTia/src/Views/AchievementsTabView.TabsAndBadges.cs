/*
 * Computes the achievements tab's yearly statistics, switches its tabs and FAQ expanders, and
 * builds the template used to render each badge. Every handler reads and writes the one static
 * ViewModel, so all instances of this view share the same state. RefreshStatistics updates the
 * collected badges and counts quizzes passed this year. The tap handlers only flip flags on that
 * model and leave the layout to the bindings.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TalsaTia.Models;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public partial class AchievementsTabView : ContentView
    {
        /// <summary>
        /// Static and created once, so the values it holds outlive any single view instance.
        /// </summary>
        public static AchievementsTabViewModel ViewModel { get; set; } = new AchievementsTabViewModel();
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void RefreshStatistics()
        {
            // The issue count below matches years as strings, so the current year is formatted
            // with ToString to compare against issues.Year.
            ViewModel.CalculateCollectedBadges();
            var year = DateTime.Now.Year.ToString();
            // Counts the issues whose quiz is passed and whose Year equals the current year; an
            // issue from another year, or one not passed, adds nothing.
            ViewModel.PointsAttainedDuringYear = StorageLibrary.Issues
                .Count(issues => issues.IsQuizzPassed && year == issues.Year);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void Tab_Tapped(object sender, EventArgs e)
        {
            // Any sender other than _labelBadges sets this to false, so every other tab label
            // shows the non-badge content.
            ViewModel.IsBadgesVisible = sender == _labelBadges;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ExpandQuestion_Tapped(object sender, EventArgs e)
        {
            // Each check toggles only its own flag, and a sender that matches none of the three
            // leaves all of them unchanged.
            if (sender == _expandQuestion1)
                ViewModel.IsQuestionExpanded1 = !ViewModel.IsQuestionExpanded1;
            
            if (sender == _expandQuestion2)
                ViewModel.IsQuestionExpanded2 = !ViewModel.IsQuestionExpanded2;
            
            if (sender == _expandQuestion3)
                ViewModel.IsQuestionExpanded3 = !ViewModel.IsQuestionExpanded3;
        }

        DataTemplate CreateBadgeTemplate()
        {
            return new DataTemplate(() =>
            {
                var layout = new StackLayout();

                var tapGesture = new TapGestureRecognizer();
                // Each templated item gets its own recognizer, so a tap reaches Badge_Tapped with
                // that item's layout as the sender.
                tapGesture.Tapped += Badge_Tapped;
                layout.GestureRecognizers.Add(tapGesture);

                var image = new Image
                {
                    HeightRequest = 90,
                    WidthRequest = 90
                };
                // These paths resolve against each item's binding context, so the badge objects
                // need ActiveImage, Name and ReviewsText properties.
                image.SetBinding(Image.SourceProperty, "ActiveImage");
                layout.Children.Add(image);

                var nameLabel = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 0),
                    FontAttributes = FontAttributes.Bold
                };
                nameLabel.SetBinding(Label.TextProperty, "Name");
                // The view's own resources are searched first and the application's second; if
                // neither holds LatoBold, the label keeps its default font.
                if (Resources.TryGetValue("LatoBold", out var latoBold)
                    || (Application.Current != null && Application.Current.Resources.TryGetValue("LatoBold", out latoBold)))
                    nameLabel.FontFamily = (OnPlatform<string>)latoBold;
                layout.Children.Add(nameLabel);

                var reviewsLabel = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center
                };
                reviewsLabel.SetBinding(Label.TextProperty, "ReviewsText");
                layout.Children.Add(reviewsLabel);

                return layout;
            });
        }
    }
}
