/*
 * Welcome screen that creates its own view model and calls
 * StorageSubscriptions.ResetSubscriptionChecked each time it appears. On tablets it changes logo
 * and slogan margins and slogan font sizes when the orientation changes. Its buttons open login,
 * show the trial popup, or start registration, but only if no local profile is already marked as
 * registered on this device.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using SolvaVan.DAL;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [DesignTimeVisible(true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : ContentPage
    {
        int tempBadgeNum = 1;
        /// <summary>
        /// The cast holds only while BindingContext is still the WelcomePageViewModel set in the
        /// constructor; any other object there makes this throw.
        /// </summary>
        private WelcomePageViewModel ViewModel => (WelcomePageViewModel)BindingContext;
        /// <summary>
        /// The last laid-out size is cached so tablet margins are recomputed only when the size
        /// changes; the zero start lets the first real allocation through.
        /// </summary>
        double _width = 0;
        double _height = 0;

        public WelcomePage()
        {
            InitializeComponent();
            BindingContext = new WelcomePageViewModel();
        }

        [HandleExceptions]
        protected override void OnAppearing()
        {
            base.OnAppearing();
            StorageSubscriptions.ResetSubscriptionChecked();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                if (_width != width || _height != height)
                    {
                    _width = width;
                    _height = height;

                    // Landscape, such as 1024×768, gets 25% side margins and 30-point slogans; a
                    // square size goes to the portrait branch.
                    if (width > height)
                    {
                        Sizing.SetMargin(_logo, "25%, 20%, 25%,0");
                        Sizing.SetMargin(_slogan, "25%, 3%, 25%,0");
                        _labelSlogan1.FontSize = _labelSlogan2.FontSize = 30;
                    }
                    else
                    {
                        Sizing.SetMargin(_logo, "20%, 23%, 20%, 0");
                        Sizing.SetMargin(_slogan, "20%,3%,20%,0");
                        _labelSlogan1.FontSize = _labelSlogan2.FontSize = 40;
                    }
                }
            }
        }

        public void LoginButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Goto<Startup.LoginPage>();
        }

        public async void JoinViaWebsiteButton_Clicked(object sender, EventArgs e)
        {
            PayTrialPopup.Show(false);
        }

        #region TRIAL

        [HandleExceptionsAlert(showAlert: false)]
        private void RegisterButton_Clicked(object sender, EventArgs e)
        {
            // Any one profile flagged as registered on the device blocks registration; with none,
            // FirstOrDefault returns null.
            var existingUser = MainRepository.LocalUserProfiles.FirstOrDefault(u => u.is_registered_on_device);
            if (existingUser != null)
            {
                App.Error($"You already registered on this device with email {existingUser.email}.");
                return;
            }

            AppShell.Goto<Startup.RegisterPage1>();
        }

        #endregion

    }
}
