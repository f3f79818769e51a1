/*
 * Startup modal that offers to turn on notifications, with Okay and Close buttons that both
 * dismiss the modal and then go to the main shell. Okay first asks the platform for permission and
 * saves the setting only when permission is granted. On tablets the bell image is resized to suit
 * the orientation.
 */
using TalsaTia.Models;
using TalsaTia.Services;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views.Startup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnableNotificationsPage : ContentPage
    {
        public EnableNotificationsPage()
        {
            InitializeComponent();

            On<iOS>().SetUseSafeArea(true);
        }

        /// <summary>
        /// Last allocated size, cached so the bell is resized only when the dimensions actually
        /// change, since OnSizeAllocated can fire repeatedly.
        /// </summary>
        double _width;
        double _height;
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Device.Idiom != TargetIdiom.Tablet)
            {
                return;
            }

            if (_width != width || _height != height)
            {
                _width = width;
                _height = height;

                // Landscape, for example 1024x768, gives the bell 30%; portrait, 768x1024, gives
                // it 60%.
                if (width > height)
                {
                     Sizing.SetSize(_bellImage, "30%, -1");
                }
                else
                {
                     Sizing.SetSize(_bellImage, "60%, -1");
                }
            }
        }

        async void CloseButton_Clicked(object sender, System.EventArgs e)
        {
            await Navigation.PopModalAsync(animated: true);
            AppShell.GotoMain();
        }

        public static void EnableNotifications()
        {
            var enableNotifications = PlatformDelegates.AllowNotifications();

            Logger.Log($"Notifications {(enableNotifications ? "enabled" : "not enabled")}");

            // A refusal leaves the stored flag untouched rather than clearing it.
            if (enableNotifications)
            {
                StorageUsers.SaveNotificationsEnabled();
            }
        }

        async void OkayButton_Clicked(object sender, System.EventArgs e)
        {
            // Permission is requested before the modal is popped.
            EnableNotifications();
            await Navigation.PopModalAsync(animated: true);
            AppShell.GotoMain();
        }
    }
}
