using FFImageLoading.Forms;
using TalsaTia.Models;
using TalsaTia.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public partial class LibraryIssuesView : ContentView
    {
#if REPEATED_PIECE // repeat of the constructor kept in LibraryIssuesView.xaml.cs
        public LibraryIssuesView()
        {
            InitializeComponent();
        }
#endif

        private DataTemplate CreateIssueItemTemplate()
        {
            return new DataTemplate(() =>
            {
                // One tap recognizer goes on the whole tile, so a tap on the cover, title or month
                // all reach IssueTapped.
                var item = new StackLayout { Style = FindStyle("CollectionViewItem") };
                var tap = new TapGestureRecognizer();
                tap.Tapped += IssueTapped;
                item.GestureRecognizers.Add(tap);

                var imageGrid = new Grid { WidthRequest = 130, HeightRequest = 180 };

                var image = new CachedImage { Style = FindStyle("IssueImage") };
                image.SetBinding(CachedImage.SourceProperty, "ImageUrl");
                imageGrid.Children.Add(image);

                // The overlay grid and its label are added after the image, and in a Grid later
                // children draw on top, so the overlay covers the cover. Both bind to the same
                // flag, so they show and hide together.
                var comingSoonGrid = new Grid { Style = FindStyle("ComingSoonGrid") };
                comingSoonGrid.SetBinding(VisualElement.IsVisibleProperty, "IsCommingSoon");
                imageGrid.Children.Add(comingSoonGrid);

                var comingSoonLabel = new Label
                {
                    Text = "COMING SOON",
                    Style = FindStyle("ComingSoonLabel")
                };
                comingSoonLabel.SetBinding(VisualElement.IsVisibleProperty, "IsCommingSoon");
                imageGrid.Children.Add(comingSoonLabel);

                var imageFrame = new Frame
                {
                    Style = FindStyle("ImageFrame"),
                    Content = imageGrid
                };
                item.Children.Add(imageFrame);

                var title = new Label { Style = FindStyle("ReviewTitle") };
                title.SetBinding(Label.TextProperty, "Title");
                item.Children.Add(title);

                var footer = new Grid();

                var month = new Label { Style = FindStyle("Author") };
                month.SetBinding(Label.TextProperty, "Month");
                footer.Children.Add(month);

                // With no row or column set, the month and the tick share the footer's single
                // cell; End alignment with a right margin of 30 keeps the tick clear of the edge.
                var readMark = new Image
                {
                    Source = "mark_checkbox_checked",
                    Aspect = Aspect.Fill,
                    WidthRequest = 20,
                    HeightRequest = 20,
                    HorizontalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 30, 0)
                };
                readMark.SetBinding(VisualElement.IsVisibleProperty, "IsReadAndPaid");
                footer.Children.Add(readMark);

                item.Children.Add(footer);

                return item;
            });
        }

#if REPEATED_PIECE // repeat of FindStyle kept in LibraryIssuesView.cs
        /// <summary>
        /// Looks in this view's own resources first, then falls back to the application-wide
        /// resources. A key missing from both makes the application indexer throw, and a resource
        /// under the key that is not a Style fails the cast.
        /// </summary>
        private Style FindStyle(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (Style)value;
            return (Style)Application.Current.Resources[key];
        }
#endif
    }
}
