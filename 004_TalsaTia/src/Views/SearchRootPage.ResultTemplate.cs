/*
 * Builds, in code, the row template for the search results list and resolves its styling
 * resources. CreateSearchResultTemplate returns a DataTemplate whose factory lays out each row: a
 * rounded cover image, then title, author and issue labels beside it, an optional lock icon, and a
 * full-width separator. All content comes from bindings to ImageUrl, Title, Author, IssueTitle and
 * IsLockedContent on each item. Fonts and colours are looked up through FindResource, which checks
 * the page's resources before the application's.
 */
using FFImageLoading.Forms;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public partial class SearchRootPage
    {
        private DataTemplate CreateSearchResultTemplate()
        {
            // The factory runs once per realized row, so each row gets fresh views and its own tap
            // recognizer. Bindings resolve against that row's item.
            return new DataTemplate(() =>
            {
                var itemLayout = new StackLayout
                {
                    Margin = new Thickness(0, 25, 0, 0)
                };

                // The recognizer is attached to the outer layout, so a tap anywhere in the row,
                // separator included, raises ReviewClicked with that layout as sender.
                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += ReviewClicked;
                itemLayout.GestureRecognizers.Add(tapGesture);

                var rowLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                var coverImage = new CachedImage
                {
                    WidthRequest = 65,
                    HeightRequest = 65,
                    Aspect = Aspect.Fill,
                    LoadingPlaceholder = "empty"
                };
                coverImage.SetBinding(CachedImage.SourceProperty, "ImageUrl");

                // Zero padding plus IsClippedToBounds makes the frame clip the image to its 5-unit
                // rounded corners.
                var coverFrame = new Frame
                {
                    HasShadow = false,
                    Padding = new Thickness(0),
                    CornerRadius = 5,
                    IsClippedToBounds = true,
                    VerticalOptions = LayoutOptions.Start,
                    Content = coverImage
                };
                rowLayout.Children.Add(coverFrame);

                var textLayout = new StackLayout
                {
                    Margin = new Thickness(15, 0, 0, 0)
                };

                var titleLabel = new Label
                {
                    FontFamily = (OnPlatform<string>)FindResource("LatoBold")
                };
                titleLabel.SetBinding(Label.TextProperty, "Title");
                textLayout.Children.Add(titleLabel);

                var authorLabel = new Label
                {
                    TextColor = (Color)FindResource("Black")
                };
                authorLabel.SetBinding(Label.TextProperty, "Author");
                textLayout.Children.Add(authorLabel);

                var issueLayout = new StackLayout
                {
                    Spacing = 0
                };

                var issueLabel = new Label
                {
                    TextColor = (Color)FindResource("Black")
                };
                issueLabel.SetBinding(Label.TextProperty, "IssueTitle");
                issueLayout.Children.Add(issueLabel);

                // The -20 top margin, together with issueLayout's zero spacing, lifts the 22-unit
                // icon up beside the issue text rather than below it.
                var lockImage = new Image
                {
                    Source = "lock",
                    WidthRequest = 22,
                    HeightRequest = 22,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(20, -20, 0, 0)
                };
                lockImage.SetBinding(VisualElement.IsVisibleProperty, "IsLockedContent");
                issueLayout.Children.Add(lockImage);

                textLayout.Children.Add(issueLayout);
                rowLayout.Children.Add(textLayout);
                itemLayout.Children.Add(rowLayout);

                var separator = new BoxView
                {
                    BackgroundColor = Color.FromHex("#CAD0DB"),
                    Margin = new Thickness(0, 25, 0, 0)
                };
                separator.SetValue(Sizing.SizeProperty, "100%, 1");
                itemLayout.Children.Add(separator);

                return itemLayout;
            });
        }

        private object FindResource(string key)
        {
            // Page-level entries win over application entries with the same key. The null check
            // covers a page without its own dictionary.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            // The application dictionary is read without a check, so a key missing from both
            // dictionaries fails here rather than returning null.
            return Application.Current.Resources[key];
        }
    }
}
