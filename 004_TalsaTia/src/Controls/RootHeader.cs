using TalsaTia.Views;
using Xamarin.Forms;

namespace TalsaTia.Controls {
	/// <summary>
	/// Header of the Home root page: the title, the profile button and the notifications bell, which shows the inbox
	/// (NotificationsView) below it; the bell is active while unread notifications exist.
	/// </summary>
	public class RootHeader : ContentView
	{
		public RootHeader()
		{
			BindingContext = NotificationViewModel.Instance;

			var title = new Label { Text = "Library", FontSize = 32, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
			title.SetDynamicResource(Label.FontFamilyProperty, "LatoBold");

			var bell = new ImageButton { Source = "bell", BackgroundColor = Color.Transparent, WidthRequest = 30, HeightRequest = 30,
				HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
			bell.Triggers.Add(new DataTrigger(typeof(ImageButton))
			{
				Binding = new Binding(nameof(NotificationViewModel.HasNewNotifications)),
				Value = true,
				Setters = { new Setter { Property = ImageButton.SourceProperty, Value = "bell_active" } }
			});
			bell.Clicked += (s, e) => NotificationViewModel.Instance.IsNotificationsVisible = !NotificationViewModel.Instance.IsNotificationsVisible;

			// The profile page (routed as //profile) opens from here.
			var profile = new Button { Text = "Profile", BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.Center };
			profile.Clicked += (s, e) => AppShell.Goto<ProfilePage>();

			var inbox = new NotificationsView();
			inbox.SetBinding(IsVisibleProperty, new Binding(nameof(NotificationViewModel.IsNotificationsVisible), source: NotificationViewModel.Instance));

			var grid = new Grid { RowSpacing = 10 };
			grid.Children.Add(title, 0, 0);
			grid.Children.Add(bell, 1, 0);
			grid.Children.Add(profile, 2, 0);
			grid.Children.Add(inbox, 0, 1);
			Grid.SetColumnSpan(inbox, 3);
			Content = grid;
		}
	}
}
