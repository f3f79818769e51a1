/*
 * Fills one shared static view model from the stored current user and binds every page instance to
 * it. Buttons copy the referral link, go back, or initialize and open the requests page. The
 * platform back action is routed to the same back handler.
 */
using MethodBoundaryAspect.Fody.Attributes;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageConnectedAccountsPage : ContentPage, IBackButtonHandler
    {
        public ManageConnectedAccountsPage()
        {
            InitializeComponent();
            // All instances share the static ViewModel, so values set by Init carry over to every
            // page.
            BindingContext = ViewModel;
        }

        public static ManageConnectedAccountsViewModel ViewModel { get; } = new ManageConnectedAccountsViewModel();

        public static void Init()
        {
            ViewModel.AccountId = Models.StorageUsers.Me.account_id;
            ViewModel.ReferralLink = Models.StorageUsers.Me.referral_link;
            ViewModel.ConnectedAccountNumber = 8;
            // A fixed id is used when the stored account id is null or empty.
            if(string.IsNullOrEmpty(ViewModel.AccountId))
                ViewModel.AccountId = "PN-5B438D16";
        }

        #region events

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Back();
        }

        private async void CopyReferralLink_Clicked(object sender, EventArgs e)
        {
            await SharedRoutines.CopyToClipboard(ViewModel.ReferralLink);
        }

        private void ManageRequestsAndAccountButton_Clicked(object sender, EventArgs e)
        {
            // Init runs before Goto so the target page's state is set before it is shown.
            ManageRequestsAndAccountsPage.Init();
            AppShell.Goto<ManageRequestsAndAccountsPage>(null);
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            // Null sender and args are passed because the handler uses neither.
            BackButton_Clicked(null, null);
        }

        #endregion
    }
}
