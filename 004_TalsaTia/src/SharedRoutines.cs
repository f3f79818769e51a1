/*
 * Shared helpers used across the app's screens to download reviews, toggle favorite and read
 * flags, copy text, prompt for a trial, and share badge images. Review actions follow one pattern:
 * change the model locally, refresh the caller's UI, push the full review state through
 * Api.Instance.UpdateReviewState when online, and record an offline event when the server update
 * did not happen. The local library is saved through StorageLibrary.UpdateJsonLibraryInDB once the
 * change has been stored on the server or queued. Analytics calls go through AC after a change is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;
using TalsaTia.APIClient;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.Views;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Drawing;

namespace TalsaTia
{
    public static class SharedRoutines
    {
        /// <summary>
        /// Returns a pair of nullable flags: both stay null when offline or when Cancel or no
        /// choice is picked, and only the chosen part is set to true. Callers read an all-null pair
        /// as "do nothing".
        /// </summary>
        public static async Task<(bool? downloadText, bool? downloadAudio)>
            ShowDownloadMenu(LibraryItem libraryItem)
        {
            bool? downloadText = null;
            bool? downloadAudio = null;
            if (!OfflinePopup.CheckInternet(true)) return (downloadText, downloadAudio);
            // Only parts not yet on the device are offered, and "Both" only when neither is. If
            // both are downloaded, the sheet shows just Cancel.
            var listDownloadActions = new List<string>();
            if (!libraryItem.IsTextDownloaded)
                listDownloadActions.Add("Written only");
            if (!libraryItem.IsAudioDownloaded)
                listDownloadActions.Add("Audio only");
            if (!libraryItem.IsAudioDownloaded && !libraryItem.IsTextDownloaded)
                listDownloadActions.Add("Both");
            var action = await Application.Current.MainPage.DisplayActionSheet(
                "Download", "Cancel", null,
                listDownloadActions.ToArray());
            if (action == "Written only")
                downloadText = true;
            else if (action == "Audio only")
                downloadAudio = true;
            else if (action == "Both")
                (downloadText, downloadAudio) = (true, true);
            return (downloadText, downloadAudio);
        }

        /// <summary>
        /// Counts the months from the start month through the current month, inclusive, and
        /// multiplies by 12 reviews per month. For example, one year after the start year in month
        /// 3, the count is (12 + 3 + 2 - 12 - 1) * 12 = 4 * 12 = 48.
        /// </summary>
        internal static int GetReviewsReleasedSinceStart()
        {
            var today = DateTime.Now;
            var daysLeftInMonth = (new DateTime(today.Year, today.Month, 1).AddMonths(1) - today).TotalDays;
            var firstAuthorDate = new DateTime(2017, 12, 1);
            var putativeReviewCount =
                ((today.Year - firstAuthorDate.Year) * 12 
                 + today.Month + 2 - firstAuthorDate.Month - 1) * 12;
            return putativeReviewCount;
        }

        private static async void InThread(Action Do)
        {
            await Task.Run(() =>
            {
                Do();
            });
        }

        public static async Task DownloadReview(
            ReviewModel reviewModel, Action<ReviewModel> UpdateUI,
            bool showMenu = false, bool isText = false, bool isAudio = false, bool isFromButton = false)
        {
            // A list's download button always asks what to download.
            if (showMenu || isFromButton)
            {
                // An all-null result means the user cancelled or was offline, so nothing is
                // downloaded. Otherwise the menu's choice replaces the isText and isAudio
                // arguments.
                var (downLoadText, downLoadAudio) = await ShowDownloadMenu(reviewModel);
                if (downLoadText != null || downLoadAudio != null)
                {
                    isText = (downLoadText == true);
                    isAudio = (downLoadAudio == true);
                }
                else return;
            }
                App.AlertAsync("Download started. You can read or listen to reviews while you wait.", "Information", "OK");
            if (isText)
            {
                // Each download runs on a worker thread. The downloaded flag and the tracking call
                // come only after the download call returns, and audio starts only after the text
                // download finishes.
                await Task.Run(() =>
                {
                    reviewModel.DownloadReviewText();
                    reviewModel.IsTextDownloaded = true;
                    AC.TrackReviewDownload(reviewModel.Title, reviewModel.IssueNumber);
                });
            }

            if (isAudio)
            {
                await Task.Run(() =>
                {
                    reviewModel.DownloadReviewAudio();
                    reviewModel.IsAudioDownloaded = true;
                    AC.TrackAudioDownload(reviewModel.Title, reviewModel.IssueNumber);
                });
            }
            // The server is told the new download flags first, then the caller's UI callback runs,
            // and last the library is saved locally.
            await UpdateDownloadReviewState(reviewModel);
            UpdateUI(reviewModel);
            StorageLibrary.UpdateJsonLibraryInDB();
        }

        public static async Task MarkFavorite(ReviewModel reviewModel,
            Action<ReviewModel> UpdateUI = null)
        {
            try
            {
                bool updated = false;
                // The flag is flipped and shown in the UI before any server call. If the server
                // call throws, the error is logged and the flipped flag is not restored.
                reviewModel.IsFavorite = !reviewModel.IsFavorite;
                UpdateUI?.Invoke(reviewModel);
                if (OfflinePopup.CheckInternet(false))
                    if (await Api.Instance.UpdateReviewState(
                        reviewId: reviewModel.Id,
                        isFavorite: reviewModel.IsFavorite,
                        isTextDownloaded: reviewModel.IsTextDownloaded,
                        isAudioDownloaded: reviewModel.IsAudioDownloaded,
                        isRead: reviewModel.IsRead))
                    {
                        updated = true;
                    }

                // Because of short-circuit evaluation, an offline event is queued only when the
                // server update did not succeed. The library is saved only when the change reached
                // the server or the queue.
                if ((updated) || (OfflineEventsService.AddFavoriteEvent(reviewModel.StudyTitle, reviewModel.IsFavorite)))
                {
                    StorageLibrary.UpdateJsonLibraryInDB();
                    // Tracked only when the review becomes a favorite, not when it is removed.
                    if (reviewModel.IsFavorite)
                        AC.TrackFavorite(reviewModel.Title, reviewModel.IssueNumber);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public static async Task MarkAsRead(ReviewModel reviewModel)
        {
            try
            {
                // The read flag is flipped and the achievements tracker updated on the main
                // thread, because both may drive bound UI.
                await Device.InvokeOnMainThreadAsync(() => { reviewModel.IsRead = !reviewModel.IsRead; });
                await Device.InvokeOnMainThreadAsync(() => { AchievementsReviewTracker.Instance.TrackRead(reviewModel); });
                var updated = false;
                if (OfflinePopup.CheckInternet(false))
                    if (await Api.Instance.UpdateReviewState(
                        reviewModel.Id,
                        reviewModel.IsFavorite,
                        reviewModel.IsTextDownloaded,
                        reviewModel.IsAudioDownloaded,
                        reviewModel.IsRead))
                    {
                        updated = true;
                    }
                // The achievements view is rebuilt whether or not the server update worked.
                await Device.InvokeOnMainThreadAsync(() => { AchievementsTabView.InitView(); });
                // Works like MarkFavorite: an offline read event is queued only when the server
                // did not accept the update, and tracking fires only when the review becomes read.
                if ((updated) || (OfflineEventsService.AddMarkAsReadEvent(reviewModel.StudyTitle, reviewModel.IsRead)))
                {
                    StorageLibrary.UpdateJsonLibraryInDB();
                    if (reviewModel.IsRead)
                        AC.TrackMarkAsRead(reviewModel.Title, reviewModel.IssueNumber);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public static async Task UpdateDownloadReviewState(ReviewModel reviewModel)
        {
            if (!OfflinePopup.CheckInternet(true))
                return;
            try
            {
                    // The boolean result is ignored here, and no offline event is queued, so a
                    // rejected update is not retried by this method.
                    await Api.Instance.UpdateReviewState(
                        reviewModel.Id,
                        reviewModel.IsFavorite,
                        reviewModel.IsTextDownloaded,
                        reviewModel.IsAudioDownloaded,
                        reviewModel.IsRead);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public static async Task CopyToClipboard(string text)
        {
            try
            {
                await Clipboard.SetTextAsync(text);
                // The alert shows the text read back from the clipboard rather than the argument.
                App.Alert(await Clipboard.GetTextAsync(), "Copied to clipboard", "OK");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public static async void ShowStartTrialPopupForAndroid()
        {
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                // DisplayAlert returns true when the first button, which starts the trial, is
                // tapped.
                bool startTrial = await Application.Current.MainPage.DisplayAlert("Upgrade now to unlock all content",
                    "\r\n" + "How to get started:" + "\r\n\r\n" +
                    "1. " + "Start your 7-day free trial on our website " + "\r\n\r\n" +
                    "2. " + "Log out of the app and back in" + "\r\n\r\n" +
                    "3. " + "Explore the reviews!" + " \r\n\r\n" +
                    "You can cancel anytime within 7 days on our website and you won’t be charged." + " \r\n", 
                    "Start 7-day free trial", "Later");
                if (startTrial)
                    WebPage.Show("https://www.soltatix.com/research-reviews/", "Join via website");
            });
        }
        /// <summary>
        /// Обертка для получения имени файла бэйджа, если существует, то возвращет имя, 
        /// если не существует, то создает файл и возвращает имя файла
        /// </summary>
        /// <param name="badgeName">имя файла без расширения</param>
        /// <returns></returns>
        private static String GetBadgeFileName(String badgeName)
        {
            // The cache file name uses badgeName as given, while the embedded resource name below
            // uses its lowercase form.
            var fileName =
                Path.Combine(FileSystem.CacheDirectory,
                    "SoltaTix" + badgeName + "Badge.png");
            // An existing cached file is reused, so the resource is written to disk only the first
            // time a badge is shared.
            if (File.Exists(fileName))
                return fileName;
            var   imageBytes = Utils.ImageDataFromResource
                    ("TalsaTia.images.badges_share_" + badgeName.ToLower() + ".png");
            File.WriteAllBytes(fileName, imageBytes);
            return fileName;
        }

        public static async Task ShareBadge(string badgeName)
        {
            try
            {
                // Каждый раз создаётся временный файл, если файла нет
                var fn = GetBadgeFileName(badgeName);

                // On iPad the share sheet needs an anchor, so a zero-size rectangle at (20, 20) is
                // passed. Other devices get Rectangle.Empty.
                await Share.RequestAsync(new ShareFileRequest
                {
                    Title = "My SoltaTix " + badgeName + " Badge",
                    File = new ShareFile(fn),
                    PresentationSourceBounds = DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet
                        ? new System.Drawing.Rectangle(20, 20, 0, 0)
                        : System.Drawing.Rectangle.Empty
                });
                // Tracked after the share request returns, so it counts attempts whatever the user
                // did in the sheet.
                AC.TrackShareBadgeAttempt(badgeName);

            }
            catch (Exception e)
            {
                // Any failure to build the file or open the share sheet is logged, and the user
                // gets no message.
                Logger.Error("Unable to handle click on badge", e);
            }
        }
    }
}
