/*
 * Feedback and problem reports share one page whose mode lives in a static view model, so InitPage
 * sets the mode before the page is shown. On send, the typed text is checked, the app returns to
 * the main screen, and the text is posted on a background thread. A success alert is raised back
 * on the main thread, and AC.SendErrorLogs is then called with the current mode.
 */
using TalsaTia.APIClient;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public class FeedbackViewModel : ViewModelBase
    {
        private bool _isReportProblem;
        public bool IsFeedback => !IsReportProblem;
        /// <summary>
        /// Header, placeholder and IsFeedback all derive from this flag, so the setter notifies
        /// each of them.
        /// </summary>
        public bool IsReportProblem
        {
            get => _isReportProblem;
            set
            {
                // Skips notifications when the value is unchanged.
                if (_isReportProblem == value)
                    return;

                _isReportProblem = value;
                OnPropertyChanged(nameof(IsFeedback));
                OnPropertyChanged(nameof(PlaceholderText));
                OnPropertyChanged(nameof(Header));
                OnPropertyChanged(nameof(IsReportProblem));
            }
        }

        public string PlaceholderText => IsFeedback ? "Start typing your feedback here..." : "Please describe in detail the error you encountered...";
        public string Header => IsFeedback ? "Give Feedback" : "Report a problem";
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FeedbackPage : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Static, so every page instance and InitPage read and write the same mode.
        /// </summary>
        public static FeedbackViewModel ViewModel { set; get; } = new FeedbackViewModel();
        public FeedbackPage()
        {
            InitializeComponent();
            BindingContext = ViewModel;
            Appearing += FeedbackPage_Appearing;

            // Only devices that are not iPhone X or later get a 40-unit top margin on the header.
            if (!Utils.IsIPhoneXorLater())
            {
                _header.Margin = new Thickness(0, 40, 0, 0);
            }
        }

        public static void InitPage(bool isReportProblem = false)
        {
            ViewModel.IsReportProblem = isReportProblem;
        }


        private void FeedbackPage_Appearing(object sender, EventArgs e)
        {
            // Clears any earlier draft each time the page appears.
            _editor.Text = "";
        }

        void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.GotoMain();
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            // The system back action takes the same route as the on-screen back button.
            BackButton_Clicked(null, null);
        }

        private string AttachLog()
        {
            try
            {
                // Wraps recent logs plus the current user's email and account id between marker
                // lines; any exception yields an empty string.
                StringBuilder s = new StringBuilder().AppendLine("\r\n\r\n-------------RECENT LOGS (<5KB)----------");
                var logs = Logger.GetLogs(1000 * 5);
                logs += "\r\n\r\nUSER: " + StorageUsers.Me.email + " (" + StorageUsers.Me.account_id + ")";
                s.AppendLine(logs).AppendLine("\r\n--------------------------END LOGS ---------------");

                return s.ToString();
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private async void SendFeedback_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Empty or whitespace-only text sends nothing.
                if (string.IsNullOrWhiteSpace(_editor.Text))
                    return;

                if (!OfflinePopup.CheckInternet(true))
                    return;

                AppShell.GotoMain();

                // Copies the text for the background task after navigating away.
                string feedback = _editor.Text;
                await Task.Run(() =>
                {
                    var success = Api.Instance.SendFeedback(feedback);
                    if (success)
                    {
                        // The alert must run on the UI thread; failure shows nothing.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            App.AlertAsync("Your feedback has been sent!", "Information", "OK");
                        });
                    }
                });
                // Runs only after the send task finishes; the catch swallows every error.
                AC.SendErrorLogs(ViewModel.IsReportProblem);
            }
            catch
            {
                //ignore;
            }
        }
    }
}
