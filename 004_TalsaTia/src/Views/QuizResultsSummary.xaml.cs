/*
 * Shows a summary of quiz results for one issue. InitPage loads the issue's quiz from
 * StorageQuizzes into a static view model that every page instance binds to. It can optionally
 * prefill the answers for testing, then builds the summary and stamps LastPassDate. From the page,
 * the user can return to main, retake the quiz through QuizStartPage, or request an emailed
 * certificate, which is sent on a background task. The page also serves as an IUIBridge, blocking
 * and unblocking itself on the main thread.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using TalsaTia.Models;
using TalsaTia.APIClient;
using MethodBoundaryAspect.Fody.Attributes;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuizResultsSummary : ContentPage, IUIBridge, IBackButtonHandler
    {
        /// <summary>
        /// Static and shared, so results that InitPage builds show on whichever page instance binds
        /// to it.
        /// </summary>
        public static QuizResultsSummaryViewModel ViewModel { get; set; } = new QuizResultsSummaryViewModel();

        /// <summary>
        /// Set by the constructor and passed to StorageQuizzes.GetQuizzForIssue; it stays null
        /// until a page has been constructed.
        /// </summary>
        static QuizResultsSummary _instance;

        public QuizResultsSummary()
        {
            InitializeComponent();

            On<iOS>().SetUseSafeArea(true);

            _instance = this;

            BindingContext = ViewModel;
        }

        /// <summary>
        /// Sets each question's answer to its correct one; with hasIncorrectAnswer, the last
        /// question's answer is then overwritten with 10.
        /// </summary>
        static void FillAsPassedForTesting(QuizModel quiz, bool hasIncorrectAnswer)
        {
            foreach (var question in ViewModel.Quiz.Questions)
            {
                question.UserAnswer = question.CorrectAnswer;
            }

            if (hasIncorrectAnswer)
            {
                ViewModel.Quiz.Questions.Last().UserAnswer = 10;
            }
        }

        /// <summary>
        /// Returns false when storage has no quiz for the issue or when any step throws, with the
        /// exception message reported through App.Error. Returns true once the summary is built and
        /// LastPassDate is set.
        /// </summary>
        internal static bool InitPage(IssueModel issue, bool isFillAllAsPassed = false, bool hasIncorrectAnswer = false)
        {
            try
            {
                ViewModel.Quiz = StorageQuizzes.GetQuizzForIssue(issue, _instance);

                if (ViewModel.Quiz == null) return false;

                if (isFillAllAsPassed)
                {
                    FillAsPassedForTesting(ViewModel.Quiz, hasIncorrectAnswer);
                }

                ViewModel.BuildSummary(ViewModel.Quiz);

                App.Assert(ViewModel.Quiz != null, $"Quiz for Issue #{issue.Id} not found");

                // Stamped with local time on every successful build, whatever the score.
                ViewModel.Quiz.LastPassDate = DateTime.Now;

                return true;
            }
            catch(Exception e)
            {
                App.Error("Unable to build quiz results - " + e.Message);
                return false;
            }
        }

        void QuizAnswer_Tapped(object sender, EventArgs e)
        {
            // The tapped view's binding context is expected to be an AnswerResult; any other
            // context reaches PopupQuizAnswer.Show as null.
            var answer = (sender as BindableObject).BindingContext as QuizResultsSummaryViewModel.AnswerResult;

            PopupQuizAnswer.Show(answer);
        }

        void Done_Clicked(object sender, EventArgs e)
        {
            AppShell.GotoMain();
        }

        void RetakeQuiz_Clicked(object sender, EventArgs e)
        {
            try
            {
                // QuizStartPage is prepared for the same issue before navigating; on failure the
                // error is shown and logged, and the user stays here.
                QuizStartPage.InitPage(ViewModel.Quiz.Issue);

                AppShell.Goto<QuizStartPage>();
            }
            catch(Exception ex)
            {
                App.Error("Unable to retake quiz - " + ex.Message);
                TalsaTia.Services.Logger.Error("Unable to retake quiz", ex);
            }
        }

        [HandleExceptionsAlert(false)]
        public static void SendCertificate()
        {
            // Null-conditional chain yields null if the view model, quiz or issue is missing; an
            // id of 0 is rejected the same way.
            var quizId = ViewModel ?.Quiz ?.Issue ?.Id;

            if(quizId == null || quizId == 0)
            {
                App.Error("Quiz not found. Can't send certificate.");
                return;
            }

            var firstName = StorageUsers.Me.first_name;
            var lastName = StorageUsers.Me.last_name;
            var email = StorageUsers.Me.email;

            var id = StorageUsers.Me.account_id;

            // Empty profile names get placeholders, so a profile with neither name sends "Your"
            // and "Name".
            if (string.IsNullOrEmpty(firstName))
                firstName = "Your";

            if (string.IsNullOrEmpty(lastName))
                lastName = "Name";

            // The API call runs off the UI thread, so only the success popup is marshalled back to
            // the main thread; tracking records both outcomes.
            Task.Run(() =>
            {
                if (Api.Instance.SendQuizCertificate((int)quizId, firstName, lastName, email, id))
                {
                    Device.BeginInvokeOnMainThread(() => PopupQuizCertificateSent.Show());
                    AC.TrackSendCertificate(firstName, lastName, email, true);
                }
                else
                {
                    AC.TrackSendCertificate(firstName, lastName, email, false);
                }
            });
        }

        void SendCerificateByMailLabel_Tapped(object sender, EventArgs e)
        {
            App.Ask("Do you want to receive certificate to your email?", SendCertificate);
        }

        void IUIBridge.BlockContent()
        {
            // Marshalled to the main thread so background callers can block the page safely.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = true;
                IsEnabled = false;

            });
        }

        void IUIBridge.UnblockContent()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                IsEnabled = true;
            });
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            Done_Clicked(null, null);
        }
    }
}
