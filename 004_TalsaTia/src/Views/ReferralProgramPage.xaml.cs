/*
 * Shows a referral link and lets the user either share it through the system share sheet or copy
 * it to the clipboard. The constructor creates the view model as the binding context and fills in
 * the link straight away. Both tap handlers read the link back from that view model.
 */
using TalsaTia.Helpers;
using TalsaTia.ViewModels;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public partial class ReferralProgramPage : ContentPage
    {
        private ReferralProgramPageViewModel ViewModelInstance
            => ((ReferralProgramPageViewModel)BindingContext);

        public ReferralProgramPage()
        {
            InitializeComponent();
            BindingContext = new ReferralProgramPageViewModel();
            // This must run after BindingContext is assigned, because ViewModelInstance casts
            // BindingContext and would be null before then.
            LoadReferralData();
        }

        private void LoadReferralData()
        {
            ViewModelInstance.IsBusy = true;

            ViewModelInstance.ReferralURL = "https://referrals.example/referral/REFERRAL_ID/REFERRAL_CODE";
            ViewModelInstance.IsBusy = false;
        }

        private async void InviteLinkBtn_Tapped(object sender, System.EventArgs e)
        {
            await Share.RequestAsync(new ShareTextRequest()
            {
                Uri = ViewModelInstance.ReferralURL
            });
        }

        private async void CopyLinkBtn_Tapped(object sender, System.EventArgs e)
        {
            await Clipboard.SetTextAsync(ViewModelInstance.ReferralURL);
        }
    }
}
