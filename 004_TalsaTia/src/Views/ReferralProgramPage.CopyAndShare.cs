/*
 * Shows a page for the user's referral link. InitPage builds the link from the signed-in user's
 * account id and stores it in a static view model that every page instance binds to. Copy puts the
 * link on the clipboard and then shows a "copied" indicator. Share opens the system share sheet
 * with a message containing the link. Both copy and share read whatever ReferralURL InitPage last
 * set.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using TalsaTia.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [DesignTimeVisible(false)]
    public partial class ReferralProgramPage : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Being static, one view model is shared by InitPage and all page instances, so its state
        /// outlives any single page.
        /// </summary>
        public static ReferralProgramPageViewModel ViewModel { get; set; } = new ReferralProgramPageViewModel();
        public ReferralProgramPage()
        {
            InitializeComponent();
            BindingContext = ViewModel;
            On<iOS>().SetUseSafeArea(true);
        }

        [HandleExceptionsAlert(false)]
        public static void InitPage()
        {
            // With no signed-in user, accountId is null and the PNID value in the URL comes out
            // empty.
            string accountId = StorageUsers.Me?.account_id;
            ViewModel.ReferralURL = $"https://referrals.example/app-free-access/?PNID={accountId}";
            // Resets the indicator so it appears only after a copy made on this visit.
            ViewModel.IsLinkCopiedVisible = false;
        }

        async void CopyButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Clipboard.SetTextAsync(ViewModel.ReferralURL);
                // The bound property drives the UI, so it is set on the main thread.
                await Device.InvokeOnMainThreadAsync(() => ViewModel.IsLinkCopiedVisible = true);
                AC.TrackCopyOfReferralLink();
            }
            catch (Exception ex)
            {
                Services.Logger.Error("Unable to copy shared link", ex);
            }
        }

        async void ShareButton_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Tracking runs before the share, so it is recorded even if sharing then fails.
                AC.TrackShareReferralLink();
                await DoShareReferralLink();
            }
            catch (Exception ex)
            {
                Services.Logger.Error("Unable to share", ex);
            }
        }

        async Task DoShareReferralLink()
        {
            string ReferralURL = ViewModel.ReferralURL;
            await Share.RequestAsync(new ShareTextRequest($"Get 2 weeks of FULL access to the TalsaTia here - {ReferralURL}"));
        }

        [HandleExceptions]
        void CloseButton_Clicked(object s, EventArgs e) => AppShell.GotoMain();

        [HandleExceptions]
        void IBackButtonHandler.Back() => CloseButton_Clicked(null, null);
    }
}
