using FFImageLoading.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalsaTia.Models;
using TalsaTia.Services;
using Xamarin.Essentials;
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

		// Item template of the issues list: cover image, title, author and lock icon.
		internal object LoadIssueTemplate()
		{
			var item = new StackLayout();
			item.Style = FindStyle("CollectionViewItem");
			item.SetBinding(Element.AutomationIdProperty, new Binding("AutomationId"));

			// Each tile gets its own recognizer, so a tap anywhere on the tile raises
			// ReviewOfTheDayTapped.
			var tap = new TapGestureRecognizer();
			tap.Tapped += ReviewOfTheDayTapped;
			item.GestureRecognizers.Add(tap);

			var imageFrame = new Frame();
			imageFrame.Style = FindStyle("ImageFrame");
			var image = new CachedImage();
			image.SetBinding(CachedImage.SourceProperty, new Binding("ImageUrl"));
			image.Style = FindStyle("ReviewImage");
			imageFrame.Content = image;
			item.Children.Add(imageFrame);

			var title = new Label();
			title.SetBinding(Label.TextProperty, new Binding("Title"));
			title.Style = FindStyle("ReviewTitle");
			item.Children.Add(title);

			var authorGrid = new Grid();
			authorGrid.SetValue(Sizing.SizeProperty, "100%, -1");

			var author = new Label();
			author.SetBinding(Label.TextProperty, new Binding("Author"));
			author.Style = FindStyle("Author");
			author.HorizontalOptions = LayoutOptions.Start;
			authorGrid.Children.Add(author);

			// The negative top margin pulls the icon up by 20 units so it sits beside the title,
			// not below the author.
			var lockImage = new Image
			{
				Source = ImageSource.FromFile("lock"),
				WidthRequest = 22d,
				HeightRequest = 22d,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Start,
				Margin = new Thickness(0d, -20d, 0d, 0d)
			};
			// The lock icon is shown only while the bound item's IsLockedContent is true.
			lockImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLockedContent"));
			authorGrid.Children.Add(lockImage);

			item.Children.Add(authorGrid);
			return item;
		}

		/// <summary>
		/// Looks up a style by key in this view's own resources first, then the application's, so a
		/// local style overrides an app-wide one with the same key. Returns null when neither has
		/// the key or the value is not a Style.
		/// </summary>
		private Style FindStyle(string key)
		{
			object value;
			if (Resources != null && Resources.TryGetValue(key, out value))
				return value as Style;
			if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return value as Style;
			return null;
		}
	}
}
