/*
 * Code-behind for a XAML content page that builds its controls, enables the iOS safe area, and
 * defines empty close and share handlers.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace ReviewRenderer
{
    [DesignTimeVisible(false)]
    public partial class HighlightPage : ContentPage
    {
        public HighlightPage()
        {
            // Builds the controls declared in the page's XAML; the safe-area setting below takes
            // effect only on iOS.
            InitializeComponent();

            // Add padding to top of content for safe area
            this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }

        // MARK: Control Logic

        void CloseButton_Clicked(object s, EventArgs e)
        {
        }

        void ShareButton_Tapped(object sender, EventArgs e)
        {
        }
    }
}
