/*
 * Shows the end-of-quiz popup with the number of correct answers and today's readable date, and
 * offers four actions: return to main, view answers, retake the quiz, or request a certificate.
 * The static Show method builds the page, stores the quiz issue, binds a fresh view model and
 * pushes the page. The navigation handlers first close every open popup, then navigate.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupQuizEnd : PopupPage
    {
        /// <summary>
        /// Holds the page most recently created by Show; Close resets it to null.
        /// </summary>
        public static PopupQuizEnd _activePopup;

        private IssueModel _issue;
        private PopupQuizEndViewModel _viewModel;
        public PopupQuizEnd()
        {
            InitializeComponent();
        }
        public static void Show(int correstAnswers, IssueModel issue)
        {
            _activePopup = new PopupQuizEnd
            {
                _issue = issue
            };
            _activePopup._viewModel = new PopupQuizEndViewModel
            {
                CorrectAnswers = correstAnswers,
                Date = Utils.GetReadbleDate(DateTime.Now)
            };
            _activePopup.BindingContext = _activePopup._viewModel;
            // The push is not awaited, so Show returns before the popup appears.
            PopupNavigation.Instance.PushAsync(_activePopup);
        }

        private async Task Close()
        {
            _activePopup = null;
            // PopAllAsync removes every popup on the stack, not just this one; the count check
            // skips the call when the stack is empty.
            if (PopupNavigation.Instance.PopupStack.Count > 0) await PopupNavigation.Instance.PopAllAsync();
        }
        private async void OkButton_Tapped(object sender, EventArgs e)
        {
            await Close();
            AppShell.GotoMain();
        }
        private async void ViewAnswers_Tapped(object sender, EventArgs e)
        {
            await Close();
            // Navigation happens only when InitPage returns true.
            if (QuizResultsSummary.InitPage(_issue, false, false))
            {
                AppShell.Goto<QuizResultsSummary>("//main");
            }
        }
        private async void RetakeQuiz_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Any exception from closing or navigating is both shown to the user and logged.
                await Close();
                if (QuizStartPage.InitPage(_issue))
                    AppShell.Goto<QuizStartPage>("//main");
            }
            catch (Exception ex)
            {
                App.Error("Unable to retake quiz - " + ex.Message);
                Logger.Error("Unable to retake quiz", ex);
            }
        }

        [HandleExceptionsAlert(false)]
        private void SendCertificate_Tapped(object sender, EventArgs e)
        {
            // Passes QuizResultsSummary.SendCertificate as the callback for App.Ask.
            App.Ask("Do you want to receive certificate to your email?", QuizResultsSummary.SendCertificate);
        }

    }
}
