/*
 * Shows one issue and its reviews through a single static view model that every page instance
 * shares. Callers set the issue with InitPage before the page is shown and can reach the model
 * without a page reference. A download asks the user which parts to fetch, runs the text and then
 * the audio download on worker threads, and sends the new downloaded state to the server after
 * each part. Tapping a review opens the trial popup, the reading page or the listening page,
 * depending on lock state and the active tab. Both the close button and the back handler call
 * AppShell.Back.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;

using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.Controls;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IssuePage : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Static, so InitPage and OnDownloadStateChanged work without a page instance; every
        /// IssuePage binds to this same object.
        /// </summary>
        public static IssuePageViewModel ViewModel { get; set; } = new IssuePageViewModel();

        public IssuePage()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }

        [HandleExceptions]
        public static void InitPage(IssueModel issue)
        {
            InitPageInternal(issue);
        }
        public static void OnDownloadStateChanged()
        {
            ViewModel.OnDownloadStateChanged();
        }

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Back();
        }

        private async void DownloadButton_Clicked(object sender, EventArgs e)
        {
          // When both parts are already present, the download menu is never shown.
          if (ViewModel.IssueModel.IsAudioDownloaded && ViewModel.IssueModel.IsTextDownloaded)
          {
            App.AlertAsync("Issue already downloaded", "", "OK");
            return;
          }

          // Item1 is the text choice and Item2 the audio choice, as the branches below use them;
          // when both are null, nothing was chosen.
          var result = await SharedRoutines.ShowDownloadMenu(ViewModel.IssueModel);
            if (result.Item1 == null && result.Item2 == null)
                return;
            try
            {
              // Disabled for the whole run so a second download cannot overlap; finally turns it
              // back on even if a download or server update throws.
              ViewModel.IsDownloadEnabled = false;

              // Records whether the text branch already showed an alert, so choosing both parts
              // gives the user one message, not two.
              var isAlertShown = false;

              var issueNumber = ViewModel.IssueModel.IssueNumber;
              AC.TrackIssueDownload(issueNumber.ToString(), result.Item1, result.Item2);
              if (result.Item1 == true)
              {
                if (ViewModel.IssueModel.IsTextDownloaded)
                {
                  App.AlertAsync("Text already downloaded", "", "OK");
                  isAlertShown = true;
                }
                else
                {
                  App.AlertAsync("Download started. You can read or listen to reviews while you wait.", "Information", "OK");
                  isAlertShown = true;
                  // The download runs on a worker thread and is awaited, so the server update
                  // below sees the finished text; it reports text as true and keeps the current
                  // audio and quiz flags.
                  await Task.Run(() =>
                  {
                    ViewModel.IssueModel.DownloadIssueText();
                  });

                  await APIClient.Api.Instance.UpdateIssueState(ViewModel.IssueModel.Id, true, ViewModel.IssueModel.IsAudioDownloaded, ViewModel.IssueModel.IsQuizzPassed);
                }
              }
              if (result.Item2 == true)
              {
                if (ViewModel.IssueModel.IsAudioDownloaded)
                {
                  if (isAlertShown == false)
                  {
                    App.AlertAsync("Audio already downloaded", "", "OK");
                  }
                }
                else
                {
                  if (isAlertShown == false)
                  {
                    App.AlertAsync("Download started. You can read or listen to reviews while you wait.", "Information", "OK");
                  }
                  // The audio download starts only after the text branch above has finished, so
                  // the two parts download one after the other.
                  await Task.Run(() =>
                  {
                        ViewModel.IssueModel.DownloadIssueAudio();
                  });

                  await APIClient.Api.Instance.UpdateIssueState(ViewModel.IssueModel.Id, ViewModel.IssueModel.IsTextDownloaded, true, ViewModel.IssueModel.IsQuizzPassed);
                }
              }
            }
            catch(Exception ex)
            {
                // Failures are only logged, and the user gets no alert from this handler.
                Services.Logger.Error(ex);
            }
            finally
            {
                ViewModel.IsDownloadEnabled = true;
            }  
        }

        private async void Review_Tapped(object sender, EventArgs e)
        {
            try
            {
                var review = (sender as BindableObject).BindingContext as ReviewModel;
                // If the binding context is not a ReviewModel, review is null and is not treated
                // as locked, so it falls through to the tab branches.
                if (review?.IsLockedContent == true)
                {
                    PayTrialPopup.Show(false, null);
                }
                else if (ViewModel.IsReadActive)
                {
                    // A false result from InitPage cancels navigation.
                    if (!ReadReviewPage.InitPage(review, true, true, false, true))
                        return;

                    AppShell.Goto<ReadReviewPage>("//issue");
                }
                else
                {
                    await ListenReviewPage.InitPageAndGo(review, true, false);
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error("IssuePage.Review_Tapped", ex);
            }
        }

        [HandleExceptionsAlert(true)]
        private void MarkAsRead_Tapped(object sender, EventArgs e)
        {
            MarkAsReadInternal(sender, e);
        }

        private void ReadTab_Tapped(object sender, EventArgs e)
        {
            ViewModel.IsReadActive = true;
        }
        private void ListenTab_Tapped(object sender, EventArgs e)
        {
            ViewModel.IsReadActive = false;
        }

        #region IBackButtonHandler

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            BackInternal();
        }

        #endregion

        #region Aggressive Coding

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitPageInternal(IssueModel issue)
        {
            ViewModel.Title = issue.IssuePageTitle;
            ViewModel.IssueModel = issue;

            // Runs after the new issue is assigned; when there are no reviews, the next call
            // receives null from FirstOrDefault.
            StorageLibrary.SetLockedStateForReviews(ViewModel.Reviews); //-V3080
            StorageLibrary.OnMarkAsReadChanged(ViewModel.Reviews?.FirstOrDefault());
            // Opening the issue cancels any pending new-issue notification for its month and year.
            LocalPushNotificationsService.Instance.CancelNewIssueNotificationIfOpened(issue.Month, issue.Year);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void MarkAsReadInternal(object sender, EventArgs e)
        {
            var review = (sender as BindableObject).BindingContext as ReviewModel;
            if (review == null)
                return;
            // Locked reviews reuse the tap handler, which shows the trial popup instead of marking
            // the review read.
            if (review.IsLockedContent)
            {
                Review_Tapped(sender, e);
            }
            else
            {
                // Not awaited, so the tap returns at once; OnMarkAsReadChanged runs on the worker
                // thread only after MarkAsRead completes.
                Task.Run(async() =>
                {
                    await SharedRoutines.MarkAsRead(review);
                    StorageLibrary.OnMarkAsReadChanged(review);
                });

               
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void BackInternal()
        {
            // Passes null sender and args, which CloseButton_Clicked does not use.
            CloseButton_Clicked(null, null);
        }

        #endregion
    }
}
