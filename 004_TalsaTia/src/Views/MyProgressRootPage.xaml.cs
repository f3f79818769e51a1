/*
 * Sets up a page whose binding context is one static view model shared by every instance, and
 * refreshes notification state each time the page appears. A static flag lets other code ask the
 * page to return to the first tab on its next appearance. A helper shows a one-time quiz alert and
 * then records that it was shown.
 */
using TalsaTia.Controls;
using TalsaTia.Models;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MyProgressRootPage
	{
        /// <summary>
        /// Read and cleared in OnAppearing, so a request to switch tabs applies to one appearance
        /// only.
        /// </summary>
        public static bool IsNaviagteFromPopup { get; set; } = false;

        public MyProgressRootPage()
		{
			InitializeComponent();
            BindingContext = ViewModel;
            this.On<iOS>().SetUseSafeArea(true);
        }

        public static MyProgressRootPageViewModel ViewModel { get; set; } = new MyProgressRootPageViewModel();

        private bool _isInit = false;
        protected override void OnAppearing()
        {
            base.OnAppearing();
            NotificationViewModel.Instance.RaiseNotificationsOnPropertyChanged();
            NotificationViewModel.Instance.IsNotificationsVisible = false;

            LoadingContentPopup.Hide();
            // Per-instance guard, so the achievements view is built on the first appearance only
            // and not again when the user navigates back.
            if (!_isInit)
            {
                AchievementsTabView.InitView();
                _isInit = true;
            }

            if (IsNaviagteFromPopup)
            {
                IsNaviagteFromPopup = false;
                ViewModel.SwitchTab(0);
            }
        }

        [HandleExceptionsAlert(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ShowPopupOnFirstOpenning()
        {
            // The method returns at once when the flag is true, so the alert is shown at most
            // once.
            if (StorageUsers.Me.is_quiz_section_opened == true)
                return;
            string messag = $"Complete quizzes and download certificates for CPD/CEU points.{Environment.NewLine}{Environment.NewLine}" +
                $"Learn more about how to claim your points.";
            Device.BeginInvokeOnMainThread(async () =>
            {
                // DisplayAlert returns true for the accept button ("No, thanks"), so the browser
                // opens only when the user taps "Learn more".
                if (!await App.Current.MainPage.DisplayAlert("", messag, "No, thanks", "Learn more"))
                {
                    if (!(await Launcher.TryOpenAsync("https://www.learning-hub.example/faqs/")))
                        App.Error("Unable to open browser", "Oops!", "OK");                            
                }
            });
            // Runs right after the alert is queued, not after the user answers it, so the flag is
            // saved whichever button is chosen.
            StorageUsers.SaveTrackingFlags(isQuizSectionOpened: true, null, null, null, null, null, null);
        }
    }
}
