/*
 * Runs a quiz for one issue through a static view model that is shared by every page instance.
 * InitPage loads the quiz before the page is shown, and the handlers then move between questions.
 * On the last question the handlers score the quiz and store the result. The most recently built
 * page is kept in a static field, so static code can pass it to storage as an IUIBridge and can
 * scroll it. The IUIBridge methods lock and unlock the page on the main thread. The back button
 * goes through the same close confirmation as the close button.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalsaTia.ViewModels;
using Plugin.InAppBilling;
using Xamarin.Forms;
using TalsaTia.Models;
using TalsaTia.Services;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuizQuestionsPage : ContentPage, IUIBridge, IBackButtonHandler
    {
       /// <summary>
       /// This is static so InitPage can fill it before any page exists. Every instance binds to
       /// this same object, so quiz state carries over when the page is created again.
       /// </summary>
       public static QuizQuestionsPageViewModel ViewModel { get; set; } = new QuizQuestionsPageViewModel();
       /// <summary>
       /// The constructor sets this field, so it stays null until the first page is built.
       /// </summary>
       private static QuizQuestionsPage _instance;

       public QuizQuestionsPage()
       {
          InitializeComponent();

          BindingContext = ViewModel;

          _instance = this;
       }

       /// <summary>
       /// Возвращает false в случае невозможности инициализации данных
       /// </summary>
       public static async Task<bool> InitPage(IssueModel issue)
       {
          // The finally block hides this popup on every path, including the early return of false.
          await LoadingContentPopup.Show("Loading...");

          ViewModel.Title = issue.QuizPageTitle;
          ViewModel.Issue = issue;

          try
          {
             try
             {
                // The current page is passed here; it implements IUIBridge.
                ViewModel.Quizz = StorageQuizzes.GetQuizzForIssue(issue, _instance);

                // Обнуляем ответы, на случай если уже проходили этот квиз
                foreach (var quest in ViewModel.Quizz.Questions)
                   quest.UserAnswer = null;

                App.Assert(ViewModel.Quizz != null, $"Quzz not found for Issue #{issue.Id}");
             }
             catch (System.Exception ex)
             {
                // Any failure while loading is shown to the user and becomes false, so the caller
                // should not navigate.
                App.Error($"Unable to initialize quiz questions - {ex.Message}", "Oops!");
                return false;
             }
          }
          finally
          {
             LoadingContentPopup.Hide();
          }

          // Start runs only after a successful load and sits outside the try, so its exceptions
          // reach the caller.
          ViewModel.Start();

          return true;
       }

       public async void CloseButton_Clicked(object s, EventArgs e)
       {
          try
          {
             // If the user declines, the quiz state is left as it is.
             var result = await App.AskAsync("Do you want to close quiz?");

             if(result)
                AppShell.GotoMain();
          }
          catch (Exception ex)
          {
             Logger.Error("Unable to close quiz dialog", ex);
          }
       }

       [HandleExceptionsAlert(showAlert: false)]
       public void ReviewTtile_Clicked(object s, EventArgs e)
       {
          // The page navigates only when the review page accepts the current question's review.
          if (!ReadReviewPage.InitPage(ViewModel.CurrentQuestion.Review))
             return;

          AppShell.Goto<ReadReviewPage>("//quizQuestions");
       }

       [HandleExceptionsAlert(showAlert: false)]
       private void Answer_Tapped(object sender, EventArgs e)
       {
          // Each answer view binds to a QuizAnswer item, so the tapped view's BindingContext
          // identifies the chosen answer.
          var answer = (sender as BindableObject).BindingContext as QuizQuestionsPageViewModel.QuizAnswer;
          ViewModel.OnAnswerSelected(answer);
       }

       [HandleExceptionsAlert(showAlert: false)]
       private void NextButton_Clicked(object sender, EventArgs e)
       {
          // A null UserAnswer means the question has not been answered; InitPage resets every
          // answer to null.
          if (!ViewModel.CurrentQuestion.UserAnswer.HasValue)
          {
             #region Show message and exit
             App.Alert("Please choose an answer", "Information");
             return;
             #endregion
          }

          // The quiz passes only when every answer is right. For example, 5 of 5 passes, but 4 of
          // 5 fails.
          if (ViewModel.IsLastQuestion)
          {
             #region Check the results

             // Если все ответы правильные - квиз считается пройденным
             ViewModel.Issue.IsQuizzPassed = ViewModel.Quizz.CorrectAnswers == ViewModel.Quizz.TotalQuestions;

             // Сохранять сразу надо! Т.к. страница результатов не всегда показывается
             StorageLibrary.UpdateJsonLibraryInDB();

             // Это делать также нужно сразу
             AC.TrackQuizResult(ViewModel.Issue.IssueNumber.ToString(), ViewModel.Quizz.CorrectAnswers, ViewModel.Issue.IsQuizzPassed);

             // Save Quizess info to DB
             Task.Run(() => StorageQuizzes.SaveQuizResult(ViewModel.Quizz));

             // Если квиз пройден, обновить плитки на QuizzesTabView
             if (ViewModel.Issue.IsQuizzPassed)
                QuizzesTabView.RefreshView();

             #endregion

             // Saving and tracking are already done at this point, so they still happen even if
             // the summary cannot be initialized.
             if(QuizResultsSummary.InitPage(ViewModel.Issue, ViewModel.Issue.IsQuizzPassed))
                PopupQuizEnd.Show(ViewModel.Quizz.CorrectAnswers, ViewModel.Issue);
          }
          else
             ViewModel.Next();
       }

       [HandleExceptionsAlert(showAlert: false)]
       private void PreviousButton_Clicked(object sender, EventArgs e)
       {
          ViewModel.Previous();
       }

       void IUIBridge.BlockContent()
       {
          // The page state is changed on the main thread.
          Device.BeginInvokeOnMainThread(() =>
          {
             this.IsBusy = true;
             this.IsEnabled = false;
          });
       }

       void IUIBridge.UnblockContent()
       {
          Device.BeginInvokeOnMainThread(() =>
          {
             this.IsBusy = false;
             this.IsEnabled = true;
          });
       }

       #region IBackButtonHandler
       [HandleExceptions]
       void IBackButtonHandler.Back()
       {
          // The hardware back button reuses the close-confirmation flow, and the handler ignores
          // the null sender and arguments.
          CloseButton_Clicked(null, null);
       }
       #endregion

       /// <summary>
       /// When isCorrect is true, this selects the answer whose Number equals CorrectAnswer; when
       /// it is false, it selects the first answer.
       /// </summary>
       public static void Backdoor_ChooseAnswer(bool isCorrect)
       {
          var correct = ViewModel.CurrentQuestion.CorrectAnswer;
          var correctAnswer = ViewModel.CurrentQuestionAnswers.FirstOrDefault(a => a.Number == correct);
          
          if (correctAnswer == null || !isCorrect) // Если правильного не нашли, то берем первый
             correctAnswer = ViewModel.CurrentQuestionAnswers.FirstOrDefault();

          ViewModel.OnAnswerSelected(correctAnswer);

          // This scrolls to the Next button without animation, and the returned task is not
          // awaited.
          _instance._scrollView.ScrollToAsync(_instance._nextButton, ScrollToPosition.Start, false);
       }
    }
}
