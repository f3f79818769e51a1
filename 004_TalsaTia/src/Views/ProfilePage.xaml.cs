using System;
using Acr.UserDialogs;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Services;
using TalsaTia.Models;
using TalsaTia.Views.Startup;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Device = Xamarin.Forms.Device;
using Page = Xamarin.Forms.Page;

namespace TalsaTia.Views
{
    [System.ComponentModel.DesignTimeVisible(true)]
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class ProfilePage : ContentPage, IBackButtonHandler
    {
        private static ProfilePage _instance;
        /// <summary>
        /// Each construction overwrites the shared reference, so the static members that use it
        /// (such as Backdoor_ScrollDown) always act on the most recently built page.
        /// </summary>
        public ProfilePage()
        {
            InitializeComponent();
            _instance = this;

            // The view model is read through a member named ViewModel that the static handlers
            // also use, so the page and those handlers work on one shared view model.
            BindingContext = ViewModel;

            // On screens wider than 375 points the occupation label drops its fixed width; -1
            // restores the default automatic sizing.
            if (Sizing.WidthInPoints > 375)
            {
                this._occupationLabel.WidthRequest = -1;
            }

            // Keeps content inside the iOS safe area so it is not hidden under the notch or the
            // home indicator.
            this.On<iOS>().SetUseSafeArea(true);
        }

        [HandleExceptions]
        protected override void OnAppearing()
        {
            this.OnAppearingCore();
        }

        private void LogsButton_Clicked(object sender, EventArgs e)
        {
            LogsPage.InitPage();
            AppShell.Goto<LogsPage>();
        }

        private static async void Logout_Clicked(object sender, EventArgs e)
        {
            await DoLogout(false);
        }

        private async void UpgradeButton_Clicked(object sender, EventArgs e)
        {
            await PayAllPlansPopup.Show();
        }

        private void MemberOnlyGroup_Tapped(object sender, EventArgs e)
        {
            if (StorageUsers.IsFreeUser)
            {
                PayTrialPopup.Show();
                return;
            }

            WebPage.Show("https://www.facebook.com/groups/000000000000000/", "Members Only Group");
        }

        private void NotificationsItem_Tapped(object sender, EventArgs e)
        {
            EnableNotificationsPage.EnableNotifications();

            // Reads the notification state again after the enable flow so the row shows the
            // current permission.
            ViewModel.UpdateNotificationsState();
        }

        [HandleExceptionsAlert(false)]
        private void Feedback_Tapped(object sender, EventArgs e)
        {
        }

        [HandleExceptionsAlert(false)]
        private void ReportProblem_Tapped(object sender, EventArgs e)
        {
        }

        private void TermsAndConditions_Tapped(object sender, EventArgs e)
        {
            WebPage.Show("https://www.soltatix.example/terms-and-conditions/", "Terms & Conditions");
        }

        public static async void CopyReferralLink_Clicked(object sender, EventArgs e)
        {
            await SharedRoutines.CopyToClipboard(ViewModel.ReferralLink);
        }

        private void VisitOurWebsite_Tapped(object sender, EventArgs e)
        {
            WebPage.Show("https://www.soltatix.example/", "SoltaTix");
        }

        private async void Occupation_Clicked(object sender, EventArgs e)
        {
            // The cancel text is passed as "Cancel", so the check below compares against that same
            // string.
            string action = await DisplayActionSheet("Occupation", "Cancel", null,
                "Physiotherapist / Physical Therapist",
                "Exercise Physiologist",
                "Sports Therapist",
                "Athletic Trainer",
                "S&C Coach / Personal Trainer",
                "Chiropractor",
                "Osteopath",
                "Massage Therapist",
                "Other");

            // A null result (the sheet dismissed without a choice) keeps the saved occupation too.
            if (action != null && action != "Cancel")
            {
                ViewModel.Occupation = action;
                StorageUsers.SaveUserOccupation(action);
            }
        }

        private void ConnectedAccounts_Tapped(object sender, EventArgs e)
        {
            ManageConnectedAccountsPage.Init();
            AppShell.Goto<ManageConnectedAccountsPage>();
        }

        public const string MembershipPlanYearly = "Regular User - Yearly";
        public const string MembershipPlanMonthly = "Regular User - Monthly";
        public const string MembershipFree = "Free";

#if REPEATED_PIECE // kept out: the copies built are ProfilePage.Account.cs's, which do the work
        [HandleExceptionsAlert(true)]
        public static void ChangeMembershipPlanToPaid(bool isYearly, bool isTrial = false)
        {
            ChangeMembershipPlan(isYearly ? MembershipPlanYearly : MembershipPlanMonthly);
        }

        [HandleExceptionsAlert(true)]
        public static void ChangeMembershipPlanToFree()
        {
            ChangeMembershipPlan(MembershipFree);
        }
#endif

        [HandleExceptionsAlert(true)]
        public static void ChangeMembershipPlanToReferral()
        {
            ChangeMembershipPlan("Referral");
        }

#if REPEATED_PIECE // kept out: the copy built is ProfilePage.Account.cs's, which does the work
        [HandleExceptionsAlert(false)]
        private static void ChangeMembershipPlan(string membershipPlan)
        {
        }
#endif

        private string _currentAvatarFile;

        private void MembershipPlan_Clicked(object sender, EventArgs e)
        {
        }

        private void JoinOrganization_Tapped(object sender, EventArgs e)
        {
            AppShell.Goto<JoinOrganizationPage>();
        }

        private void CEU_CPD_Button_Clicked(object sender, EventArgs e)
        {
            WebPage.Show("https://www.soltatix.example/faqs/", "CEUs/CPD info");
        }

        public static async void RequestName(string message, string placeholder = "Your Name")
        {
            try
            {
                var name = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync(
                "Update profile",
                message,
                placeholder: placeholder,
                cancel: "Cancel",
                initialValue: ViewModel.Name);

                // Null means the prompt was cancelled; the stored name stays unchanged.
                if (name == null)
                {
                    return;
                }

                // Requires at least two non-empty words, for example "Ann Lee" passes and "Ann" or
                // "  Ann  " fails.
                if (name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < 2)
                {
                    App.Error("Please enter your first and last name");
                    return;
                }

                StorageUsers.SaveUserName(name);
                // The label is rebuilt from the stored first and last names rather than the raw
                // input, so it shows whatever SaveUserName stored.
                ViewModel.Name = StorageUsers.Me.first_name + " " + StorageUsers.Me.last_name;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
        }

        public static void EditNameButton_Clicked(object sender, EventArgs e)
        {
            RequestName("Enter your full name");
        }

        public static async void EditLocationButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                var location = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync(
                    "Update profile",
                    "Enter your location",
                    placeholder: "Your location",
                    cancel: "Cancel",
                    initialValue: ViewModel.Location);

                // Cancel returns null and blank input is also ignored, so a location can never be
                // cleared through this prompt.
                if (string.IsNullOrWhiteSpace(location))
                {
                    return;
                }

                StorageUsers.SaveLocation(location);
                ViewModel.Location = location;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        private async void CopyPNID_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Nothing is copied while the view model or the account ID is missing or blank.
                if (string.IsNullOrWhiteSpace(ViewModel?.AccountID)) return;
                await SharedRoutines.CopyToClipboard(ViewModel.AccountID);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ReactivateButton_Clicked(object sender, EventArgs e)
        {
            WebPage.Show("https://www.soltatix.example/research-reviews/", "Reactivate subscription");
        }

        private void DebugBlock_Tapped2Times(object sender, EventArgs e)
        {
            LogsPage.InitPage();
            AppShell.Goto<LogsPage>();
        }

        [HandleExceptionsAlert(true)]
        internal static void OnAvatarUpdated(string pathToPhoto)
        {
            // The image is loaded from a local file path, so the file must still exist when the
            // avatar is bound.
            ViewModel.ImageFile = ImageSource.FromFile(pathToPhoto);
        }

        private async void Avatar_Tapped(object sender, EventArgs e)
        {
            try
            {
                string action = await DisplayActionSheet("Profile Photo", "Cancel", null,
                    "Camera",
                    "Gallery");

                // A null action means the sheet was dismissed without pressing a button.
                if (action == null || action == "Cancel")
                {
                    return;
                }

                if (action == "Camera")
                {
                    await AvatarUploader.Instance.TakePhoto();
                }

                if (action == "Gallery")
                {
                    await AvatarUploader.Instance.PickPhoto();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to take or pick photo", ex);
            }
        }

        [HandleExceptionsAlert(false)]
        private void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.GotoMain();
        }

        void IBackButtonHandler.Back()
        {
            BackButton_Clicked(null, null);
        }



        public static void CustomizeCategoriez_Tapped(object sender, EventArgs e)
        {
            CustomizeCategoriesPage.Init(true);
            AppShell.Goto<CustomizeCategoriesPage>();
        }

        public static async void Backdoor_ScrollDown(double percents)
        {
            // Jumps to the top first so that the ContentSize read below belongs to a settled
            // layout.
            await _instance._scroll.ScrollToAsync(0, 0, false);
            // Converts a percentage into a vertical offset, for example 50 on 2000-point content
            // gives y = 1000.
            double y = _instance._scroll.ContentSize.Height * (percents/100f);
            // Above 90 percent the view scrolls to the logout button so that it lands fully in
            // view, not to a computed offset.
            if (percents > 90)
            {
                await _instance._scroll.ScrollToAsync(_instance._buttonLogout, ScrollToPosition.End, false);
            }
            else
            {
                await _instance._scroll.ScrollToAsync(0, y, false);
            }
        }
    }
}
