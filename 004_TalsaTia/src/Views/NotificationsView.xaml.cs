/*
 * Shows notifications bound to the shared notification view model singleton, and forwards each
 * tapped list item to that model's tap command.
 */
using TalsaTia.Services;
using TalsaTia.ViewModels;
using MethodBoundaryAspect.Fody.Attributes;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationsView : ContentView
    {
		public static NotificationViewModel ViewModel => NotificationViewModel.Instance;

		public NotificationsView()
        {
            InitializeComponent();
            // Every instance of this view binds to the same model, so they all show the same
            // state.
            BindingContext = ViewModel;
        }
		public static void InitView()
		{
	
		}

        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
			// The tapped item is the command parameter; if no command is set, the tap does
			// nothing.
			NotificationViewModel.Instance.NotificationTapped?.Execute(e.Item);
        }

        [HandleExceptions]
        private void ListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            
        }
    }
}
