/*
 * Shows the app's log text in an editor and gives testers one action sheet that runs debug tasks.
 * These tasks clear or send the logs, toggle debug mode, open the coming-soon issue, schedule test
 * local notifications, open the achievements popup, simulate a critical build number and pick the
 * push-notification segment. All page instances bind to one static view model. InitPage can
 * therefore set the title without a page instance. The editor is refilled from the logger each
 * time the page appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalsaTia.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogsPage : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Static, so InitPage and every LogsPage instance share one view model, and state such as
        /// IsDebugMode outlives any single page.
        /// </summary>
        public static LogsViewModel ViewModel { get; set; } = new LogsViewModel();

        public LogsPage()
        {
            InitializeComponent();
            BindingContext = ViewModel;
            // Subscribed once, but the handler runs on every appearance, so the editor picks up
            // log entries written since the last visit.
            Appearing += LogsPage_Appearing;
        }

        private void LogsPage_Appearing(object sender, EventArgs e)
        {
            // On UWP the editor gets a fixed message and the log text is never loaded.
            if (Device.RuntimePlatform != Device.UWP)
                _editor.Text = Services.Logger.GetLogs();
            else
                _editor.Text = "No logs for performance issues";

            // Takes the flag from the logger so the toggle label matches the logger's real state.
            ViewModel.IsDebugMode = Services.Logger.IsDebugMode;
        }

        [HandleExceptions]
        public static void InitPage()
        {
            // For a build string of 123 the title becomes "Build #123".
            ViewModel.Title = $"Build #{AppInfo.BuildString}";
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.GotoMain();
        }
        
        private async void Clear_Clicked(object sender, EventArgs e)
        {
            // Nothing is cleared unless the user confirms.
            if (await App.AskAsync("Are you sure?"))
            {
                Services.Logger.Clear();
                // The editor is emptied by hand because the log text is only reloaded on the next
                // appearance.
                _editor.Text = "";
            }
        }

        private void ResetQuiz()
        {
            // FirstOrDefault gives null when the library holds no issue numbered 33, which the
            // next check handles.
            var issue = StorageLibrary.Issues.FirstOrDefault(i => i.IssueNumber == 33);
            if (issue == null)
            {
                App.Alert("No issue", "Information");
                return;
            }

            // Calling InitPage fills QuizResultsSummary.ViewModel.Quiz, which is then saved; the
            // confirmation shows only when saving returns true.
            QuizResultsSummary.InitPage(issue, true, true);
            if (StorageQuizzes.SaveQuizResult(QuizResultsSummary.ViewModel.Quiz))
                App.Alert("Done reset quiz #33. Restart app.", "Information");
        }

        private void DebugButton_Clicked(object sender, EventArgs e)
        {
            ResetQuiz();
        }

        [HandleExceptionsAlert(showAlert: false)]
        void EnableDisableDebugButton_Clicked(object sender, EventArgs e)
        {
            // Does nothing while no user is signed in.
            if(StorageUsers.Me == null) return;
            
            // Flips the shared flag, logs the new state, then passes it on to the logger.
            ViewModel.IsDebugMode = !ViewModel.IsDebugMode;
            Services.Logger.Log("Debug Mode: " + (ViewModel.IsDebugMode ? "ENABLED" : "DISABLED"));
            Services.Logger.UpdateDebugMode(ViewModel.IsDebugMode);
        }

        private void SendLogsButton_Clicked(object sender, EventArgs e)
        {
            AC.SendErrorLogs(false);
            App.Alert("Logs successfully sent and available in AppCenter");
        }

        [HandleExceptionsAlert(showAlert: false)]
        void ViewNewIssueContent()
        {
            // Takes the first issue flagged IsCommingSoon; the alert covers the case where none is
            // flagged.
            var issue = StorageLibrary.Issues.FirstOrDefault(x => x.IsCommingSoon);
            if (issue == null)
            {
                App.Alert("No issue found with 'Coming Soon' state. Try logout to reload library.");
                return;
            }
            
            // The issue must be set on IssuePage before navigating, so the page opens with that
            // issue.
            IssuePage.InitPage(issue);
            AppShell.Goto<IssuePage>();
        }

        async Task TestAutomaticPushNotifications()
        {
            try
            {              
                // Cancelled on every call, so both stopping and restarting the test begin with an
                // empty schedule.
                Services.LocalPushNotificationsService.Instance.CancelScheduledNotifications();
                    
                // A second run while test mode is on works as a stop switch and schedules nothing.
                if (Services.LocalPushNotificationsService.Instance.IsTestMode())
                {
                    Services.LocalPushNotificationsService.Instance.SetTestMode(false);
                    App.Alert("Automatic Push Notifications Test - Stopped");
                    return;
                }

                // Only iOS checks notification permission here; other platforms go straight on.
                if (Device.RuntimePlatform == Device.iOS && !Services.PlatformDelegates.CheckNotifications(silent: false))
                {
                    App.Error("Notifications not enabled");
                    return;
                }

                Services.LocalPushNotificationsService.Instance.SetTestMode(true);

                // Free users skip the trial-or-paid question.
                if (StorageUsers.IsFreeUser)
                {
                    Services.LocalPushNotificationsService.Instance.OnNextFreeReview_SetupLocalNotification();
                    await App.Current.MainPage.DisplayAlert("Information", "Push notification will appear in 20 seconds",
                        "Close application");

                    return;
                }

                // DisplayAlert returns true for the accept button ("Trial") and false for "Paid".
                bool isTrialStarted = await App.Current.MainPage.DisplayAlert("Choose user type", "Trial or paid?", "Trial", "Paid");

                if (isTrialStarted)
                {
                    Services.LocalPushNotificationsService.Instance.OnTrialStarted_SetupLocalNotification();
                    await App.Current.MainPage.DisplayAlert("Information", "Push notifications will appear in 10 seconds each one",
                        "Close application");

                    return;
                }
                
                Services.LocalPushNotificationsService.Instance.OnNewIssue_SetupLocalNotification(40);
                await App.Current.MainPage.DisplayAlert("Information", "Push notifications will appear in 15 and 30 seconds",
                    "Close application");

            }
            catch (Exception ex)
            {
                // Every failure is reported with the full exception text.
                App.Error("Unable to start Test Automatic Push-Notifications - " + ex.ToString());
            }
        }

        [HandleExceptionsAlert(showAlert: false)]
        private async Task SetupAchievementsTest()
        {
            await PopupAchievementsSetupTest.Show();
        }

        private async Task SetBuildNumber()
        {
            try
            {
                // DisplayPromptAsync returns null when cancelled, and TryParse then fails, so
                // nothing changes. An entry of 250 passes a profile with both critical versions
                // set to "250".
                var buildNumberString = await DisplayPromptAsync("Test update popup", $"Please set build number. Current one {AppInfo.BuildString}");
                if (int.TryParse(buildNumberString, out int buildNumber))
                    StorageUsers.EnsureCriticalVersionUpdated(new SolvaVan.DAL.MainRepository.LocalUserProfile() { critical_version_android = buildNumber.ToString(), critical_version_ios = buildNumber.ToString() });
            }
            catch { }
        }

        private async void DebugActionsButton_Clicked(object sender, EventArgs e)
        {
            // The label follows the current test mode, so the same entry starts or ends the test.
            var pushNotificationsToggleLabel = Services.LocalPushNotificationsService.Instance.IsTestMode() ? "END TEST of Automatic Push Notifications" : "Start Test of Automatic Push Notifications";
            var items = new List<string>
            {
                "Clear Logs",
                "Send Logs To AppCenter",
                ViewModel.DebugModeLabel,
                "View New Issue Content",
                pushNotificationsToggleLabel,
                "Setup Achievements/Credentials Test ->",
                "Set build number ->",
                "Push-notifications user segments test ->"
            };

            // The sheet returns the text of the tapped button, or null when dismissed. Each check
            // below compares that text with the list, so the list order must match the indices
            // used.
            string action = await DisplayActionSheet("Choose Action", "Cancel", null, items.ToArray());
            if (action == items[0])
                Clear_Clicked(null, null);

            if (action == items[1])
                SendLogsButton_Clicked(null, null);

            if (action == items[2])
                EnableDisableDebugButton_Clicked(null, null);

            if (action == items[3])
                ViewNewIssueContent();

            // Awaited, unlike the synchronous handlers above, so the sheet handler waits for these
            // dialogs to finish.
            if (action == items[4])
                await TestAutomaticPushNotifications();

            if (action == items[5])
                await SetupAchievementsTest();

            if (action == items[6])
                await SetBuildNumber();

            if (action == items[7])
                await ChangeUserTypeForPushNotifications();

            if (action == "Debug Call")
                DebugButton_Clicked(null, null);
        }

        async Task ChangeUserTypeForPushNotifications()
        {
            // Each entry's index maps to a segment string in the checks below, so reordering the
            // list changes which segment is stored.
            var items = new List<string>
                            {
                                "Paid",
                                "Free",
                                "Trial",
                                "Test Paid",
                                "Test Free",
                                "Test Trial",
                                "All Push Notifications"
                            };
            
            // "Reset to Default" is passed as the destructive button, and its text comes back as
            // the result when tapped.
            string action = await DisplayActionSheet("Choose User Segment to recieve push-notifications for", "Cancel", "Reset to Default", items.ToArray());
            if (action == items[0])
                StorageNotifications.UpdatePushNotificationSegment("paid");

            if (action == items[1])
                StorageNotifications.UpdatePushNotificationSegment("free");

            if (action == items[2])
                StorageNotifications.UpdatePushNotificationSegment("trial");

            if (action == items[3])
                StorageNotifications.UpdatePushNotificationSegment("test_paid");

            if (action == items[4])
                StorageNotifications.UpdatePushNotificationSegment("test_free");

            if (action == items[5])
                StorageNotifications.UpdatePushNotificationSegment("test_trial");

            // Both "All Push Notifications" and the reset button store the same empty segment. The
            // null-conditional check keeps a dismissed sheet from throwing.
            if (action == items[6] || action?.Contains("Reset") == true)
                StorageNotifications.UpdatePushNotificationSegment("");
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            // The hardware or system back action takes the same route to the main page as the
            // on-screen back button.
            BackButton_Clicked(null, null);
        }
    }
}
