/*
 * Handles account actions for the profile page. On appearing, it sends the user to login when no
 * user is stored; otherwise it refreshes the shared static view model. Membership changes go
 * through ChangeMembershipPlan, which turns a plan label into a monthly or yearly plan and a
 * regular or clinic user type, saves both on the stored user profile and then asks the library
 * views to refresh. ChangeMembershipPlanToPaid and ChangeMembershipPlanToFree also update the
 * stored user type and the push-notification segment. DoLogout clears caches and storage before
 * navigating away, and the avatar update always writes the current user record.
 */
using TalsaTia.Controls;
using TalsaTia.ViewModels;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.Views.Startup;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using SolvaVan.DAL;
namespace TalsaTia.Views
{
    public partial class ProfilePage : ContentPage, IBackButtonHandler
    {
        #region MembershipPlan

        
        /// <summary>
        /// Static so that the static membership and logout helpers reach the same view model
        /// instance the page binds to; it is created once, when the type is first used.
        /// </summary>
        public static ProfileViewModel ViewModel { get; set; } = new ProfileViewModel();
        /// <summary>
        /// Order matters: ChangeMembershipPlan compares against these entries by index, treating 1
        /// and 3 as monthly, 1 and 2 as regular, and 0 and 5 as plans it refuses to switch to.
        /// </summary>
        public static readonly string[] MembershipPlans = new string[6]
        {
            "Free",
            MembershipPlanMonthly,
            MembershipPlanYearly,
            "Clinic User - Monthly",
            "Clinic User - Yearly",
            "Expired/Canceled subscription"
        };

        #endregion

        #region Methods

        

        #endregion
        #region Events

        void OnAppearingCore()
        {
            base.OnAppearing();
            
            // Without a stored user there is no profile to show, so navigation to login is queued
            // on the main thread and the refresh is skipped.
            if(StorageUsers.Me == null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    AppShell.Goto<LoginPage>();
                });
                return;
            }

            ViewModel.RefreshState();
        }

        #endregion

        #region System API

        void OnSendFeedbackClicked(object sender, EventArgs e)
        {
            FeedbackPage.InitPage();
            AppShell.Goto<FeedbackPage>();
        }
        void OnDeleteAccountRequestClicked(object sender, EventArgs e)
        {
            FeedbackPage.InitPage(true);
            AppShell.Goto<FeedbackPage>();
        }

        async void OnShareAppClicked(object sender, EventArgs e)
        {
            var appLink = Device.RuntimePlatform == Device.iOS ?
                    "https://www.app.example/ios" : 
                    "https://www.app.example/android";

            await Share.RequestAsync(new ShareTextRequest
            {
                Title = "Try new SoltaTix mobile application for free",
                Uri = appLink
            });
        }
        /// <summary>
        /// goToHome first resets the shell to home and the library to its first view; goToLogin
        /// chooses the login page instead of the welcome page as the final destination.
        /// </summary>
        public static async Task DoLogout(bool goToHome,bool goToLogin = false)
        {
            // A failure is only logged, so every step after the failing call is skipped and the
            // caller never sees the exception.
            try
            {
                StorageHighlights.ResetCache();
                StoragePodcasts.ResetCache();
                StorageUsers.Logout();
                StorageLibrary.Logout();
                

                if (goToHome)
                {
                    await AppShell.GotoToHome();
                    LibraryRootPage.ViewModel.SwitchToFirst();
                }
                // Runs after the optional home navigation, whatever the flags are.
                CacheEngine.Instance.ClearCache(true);

                if(goToLogin)
                    AppShell.Goto<LoginPage>();
                else
                    AppShell.Goto<WelcomePage>();
            }
            catch (Exception ex)
            {
                Logger.Error("DoLOGOUT ERROR", ex);
            }
        }

        #endregion

        public static void ChangeMembershipPlanToPaid(bool isYearly,bool isTrial = false)
        {
            LocalPushNotificationsService.Instance.CancelScheduledNotifications("free_review");
            // isYearly only picks between the two regular plan labels, so this path always sets
            // user type "regular".
            ChangeMembershipPlan(isYearly ? MembershipPlanYearly : MembershipPlanMonthly);
            StorageUsers.UpdateUserType(true);
                    
            // isTrial changes only the notification segment; the stored plan is the same as for a
            // paid plan.
            StorageNotifications.UpdatePushNotificationSegment(isTrial ? "trial" : "paid");
        }
        /// <summary>
        /// Leaves membership_plan on the stored profile unchanged; only the UI, library state,
        /// stored user type and segment are updated.
        /// </summary>
        public static void ChangeMembershipPlanToFree()
        {
            ViewModel.UpdateUIForUserType();
            StorageLibrary.OnMembershipPlanUpdated();
            LibraryIssuesView.ViewModel.SetFreeOrPaidMembershipUI();
            StorageUsers.UpdateUserType(false);
            StorageNotifications.UpdatePushNotificationSegment("free");
        }
        private static void AddSubscriptionsWithoutLogin()
        {
            ChangeMembershipPlanToPaid(true, false);
        }

        private static void ChangeMembershipPlan(string membershipPlan)
        {
            if(membershipPlan == "Cancel")
                return;
            var membershipPlans = MembershipPlans;
            // Free (index 0) and expired (index 5) show an alert and leave the profile unchanged.
            if (membershipPlan == membershipPlans[0] || membershipPlan == membershipPlans[5])
            {
                App.Alert("Change membership plan to " + membershipPlan + " not implemented", "Information");
                return;
            }

            // Example: "Clinic User - Yearly" (index 4) matches neither 1 nor 3, so it becomes
            // "Yearly", and neither 1 nor 2, so it becomes "clinic"; any unlisted label also ends
            // up as Yearly and clinic.
            ViewModel.MembershipPlan = membershipPlan == membershipPlans[1] || membershipPlan == membershipPlans[3] ? "Monthly" : "Yearly";
            ViewModel.UserType = membershipPlan == membershipPlans[1] || membershipPlan == membershipPlans[2] ? "regular" : "clinic";
            MainRepository.LocalUserProfile me = StorageUsers.Me;
            me.membership_plan = ViewModel.MembershipPlan;
            me.user_type = ViewModel.UserType;
            // The profile is saved before the UI and library refreshes below run.
            MainRepository._DB.Update(me);
            ViewModel.UpdateUIForUserType();

            StorageLibrary.OnMembershipPlanUpdated();
            LibraryIssuesView.ViewModel.SetFreeOrPaidMembershipUI();
            LibraryHighlightsView.ViewModel.RefreshUIProperties();
        }


        internal static void UpdateProfileAvatar(string pathToPhoto)
        {
            try
            {
                

                // A null path sets the view model back to the avatar file last stored on the page
                // instance, while image_path on the stored user becomes null.
                if (pathToPhoto == null)
                {
                    ViewModel.ImageFile = _instance._currentAvatarFile;
                    StorageUsers.Me.image_path = pathToPhoto;
                }
                else
                {
                    ViewModel.ImageFile = pathToPhoto;

                    _instance._currentAvatarFile = pathToPhoto;

                    StorageUsers.Me.image_path = pathToPhoto;
                }

            }
            finally
            {
                // Runs even if an assignment above throws, so the stored user record is written
                // either way; the exception still propagates afterwards.
                MainRepository._DB.Update(StorageUsers.Me);
            }
        }


        void OnCustomerSupport(object sender, EventArgs e)
        {
            AppShell.GotoMain();
        }


    }
}
