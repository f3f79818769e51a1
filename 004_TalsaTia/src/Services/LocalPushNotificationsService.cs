/*
 * Schedules, tracks and cancels local device notifications, keeping a database row for each one so
 * it can later be found by type and cancelled. Each public setup method (free review, trial start,
 * new issue) first returns if a future notification of that type already exists. Otherwise it
 * cancels rows of related types and calls SchedulePushNotificationInDB, which saves a row to get a
 * local id and hands a request with that id to the notification center. Cancelling deletes the row
 * and cancels the device notification by that same id. A test mode flag, cached here and stored on
 * the current user, shortens the delays from days to seconds.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using SolvaVan.DAL;
using Plugin.LocalNotification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TalsaTia.Services
{
    public class LocalPushNotificationsService
    {
        /// <summary>
        /// Single shared instance; the private constructor below keeps other code from creating
        /// more.
        /// </summary>
        public static LocalPushNotificationsService Instance { get; } = new LocalPushNotificationsService();

        private int _debugPushNotificationInterval = 0;

        /// <summary>
        /// These strings are stored in each row's type column and are the keys used to check for
        /// and cancel notifications of one kind.
        /// </summary>
        public const string TypeFreeReview = "free_review";
        public const string TypeNewIssue = "new_issue";
        public const string TypeTrialStarted = "trial_started";

        /// <summary>
        /// Null means the flag has not yet been read from the user record; IsTestMode fills it on
        /// first use.
        /// </summary>
        private bool? _isTestMode = null;
        #region Public methods

        private LocalPushNotificationsService() { }

        /// <summary>
        /// Wrapper that puts the exception-handling aspect around the inlined implementation.
        /// </summary>
        [HandleExceptions]
        private void SchedulePushNotificationInDB(string title, string text, string freeReviewOrIssueId, DateTime scheduledTime, string type)
        {
            SchedulePushNotificationInDB_Impl(title, text, freeReviewOrIssueId, scheduledTime, type);
        }




        /// <summary>
        /// Only rows scheduled after the current time count, so past rows never block a new setup.
        /// </summary>
        private bool IsNotificationScheduled(string type)
        {
            try
            {
                DateTime now = DateTime.Now;
                return MainRepository.LocalPushNotifications
                .Where(lpn => lpn.type == type
                         && lpn.scheduled_time > now).Any();
            }
            catch(Exception e)
            {
                Logger.Error("Unable to check IsNotificationScheduled", e);
                // On failure this reports "scheduled", so callers return early and schedule
                // nothing rather than risk duplicates.
                return true;
            }
        }

        /// <summary>
        /// Setup in-app notification for expired ("on-hold") push notifications
        /// </summary>
        [System.Obsolete()]
        [HandleExceptions]
        public void ShowExpiredNotificationInUI()
        {
            bool free = StorageUsers.IsFreeUser;
            DateTime now = DateTime.Now;
            // Gathers past rows not yet shown; paid users then drop free-review rows, so those are
            // neither marked nor listed.
            var lpnExpired = MainRepository.LocalPushNotifications
                .Where(lpn => lpn.scheduled_time < now && lpn.is_shown == false)
                .ToList();
            if (!free)
            {
                lpnExpired.RemoveAll(lpn => lpn.type == TypeFreeReview);
            }
            foreach (var lpn in lpnExpired)
            {
                try
                {
                    // The row is marked and saved before it is added to the list, so if adding
                    // fails it stays marked shown and is not picked up again.
                    lpn.is_shown = true;
                    MainRepository._DB.Update(lpn);

                    string text = lpn.text;
                    if (lpn.type == TypeFreeReview)
                    {
                        // Free-review rows show the review title stored in free_review_title
                        // instead of their saved text.
                        text = "Free review out now! - " + lpn.free_review_title;
                    }

                    StorageNotifications.Instance.AddLocalPushNotification(text, lpn.free_review_title, lpn.new_issue_id, lpn.scheduled_time);
                }
                catch (Exception ex)
                {
                    Logger.Error("LocalPushNotificationsService.ShowExpiredNotificationInUI", ex);
                }

            }
        }

        /// <summary>
        /// A null or empty type cancels every stored row of all types; a failure on one row is
        /// logged and the loop continues.
        /// </summary>
        [HandleExceptions]
        public void CancelScheduledNotifications(string type = null)
        {
            List<MainRepository.LocalPushNotification> lpns = new List<MainRepository.LocalPushNotification>();
            if (string.IsNullOrEmpty(type))
            {
                lpns = MainRepository.LocalPushNotifications.ToList();
            }
            else
            {
                lpns = MainRepository.LocalPushNotifications
                .Where(lpn => lpn.type == type)
                .ToList();
            }

            int affectedRows = 0;
            foreach (var lpn in lpns)
            {
                try
                {
                    MainRepository._DB.Delete(lpn);
                    // local_id is the NotificationId given when the notification was scheduled, so
                    // this cancels the matching device notification.
                    Plugin.LocalNotification.NotificationCenter.Current.Cancel(new[] { lpn.local_id });
                    Logger.Log($"LOCAL PUSH NOTIFICATION for {type} successfully canceled: " +
                        $"\r\n\tscheduled for {lpn.scheduled_time}," +
                        $"\r\n\tcreated at {lpn.created_time}",
                        null, Logger.LogLevel.INFO);
                    affectedRows++;
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to cancel/delete local push notification - ", e);
                }
            }
        }

        /// <summary>
        /// Cancels new-issue notifications only when the opened issue's month and year match the
        /// current date; a bad month name or year string is silently ignored.
        /// </summary>
        public void CancelNewIssueNotificationIfOpened(string month, string year)
        {
            try
            {
                int monthNum = Utils.GetMonthNumber(month);
                int yearNum = Int32.Parse(year);

                DateTime now = DateTime.Now;
                if (monthNum == now.Month && yearNum == now.Year)
                {
                    CancelScheduledNotifications(TypeNewIssue);
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Schedules one reminder six days out (twenty seconds in test mode) for a randomly picked
        /// free review.
        /// </summary>
        [HandleExceptions]
        public void OnNextFreeReview_SetupLocalNotification()
        {
            if (IsNotificationScheduled(TypeFreeReview))
            {
                return;
            }

            var review = StorageLibrary.PickupRandomOrDefaultFreeReview();
            if (review == null)
            {
                // Nothing is cancelled or scheduled when no review is available.
                throw new InvalidOperationException("Unable to SetupLocalNotificationForNextFreeReview");
            }

            // The study title is kept on the user record, which is saved only after scheduling at
            // the end of the method.
            StorageUsers.Me.next_free_review_study_title = review.StudyTitle;
            // Removes past free-review rows as well, since the check above only looked at future
            // ones.
            CancelScheduledNotifications(TypeFreeReview);

            DateTime scheduledTime = IsTestMode() ? DateTime.Now.AddSeconds(20) : DateTime.Now.AddDays(6);

            // The review title is passed as both text and id; being non-numeric, it leaves
            // new_issue_id null and is stored as free_review_title.
            SchedulePushNotificationInDB("Free review out now!", review.Title, review.Title, scheduledTime, TypeFreeReview);

            MainRepository._DB.Update(StorageUsers.Me);
        }

        /// <summary>
        /// Schedules three trial tips at 2, 4 and 6 days (10, 20 and 30 seconds in test mode) and
        /// removes any free-review reminders.
        /// </summary>
        [HandleExceptions]
        public void OnTrialStarted_SetupLocalNotification()
        {
            if (IsNotificationScheduled(TypeTrialStarted))
            {
                return;
            }
            CancelScheduledNotifications(TypeFreeReview);
            CancelScheduledNotifications(TypeTrialStarted);


            DateTime scheduledTime = IsTestMode() ? DateTime.Now.AddSeconds(10) : DateTime.Now.AddDays(2);
            // Fallback count used in the message when the library's review list cannot be read.
            int reviewCount = 575;
            try
            {
                reviewCount = StorageLibrary.Reviews.Count;
            }
            catch { }
            // The "search:" and "quizzes:" values end up in free_review_title and are returned
            // with the row when it is shown.
            SchedulePushNotificationInDB(
                "Find reviews on any topic 🎤", $"Search our entire library of over {reviewCount} reviews in the explore section", 
                "search:", scheduledTime, TypeTrialStarted);

            scheduledTime = IsTestMode() ? DateTime.Now.AddSeconds(20) : DateTime.Now.AddDays(4);
            SchedulePushNotificationInDB(
                "Learn on the go 🎧", "Listen to the audio recording of any review by clicking the headphones in the top right corner", 
                "", scheduledTime, TypeTrialStarted);

            scheduledTime = IsTestMode() ? DateTime.Now.AddSeconds(30) : DateTime.Now.AddDays(6);
            SchedulePushNotificationInDB(
                "Get official CPD/CEU points ✅", "Complete the quiz for each issue and get a certificate of completion to use for CPD/CEUs", 
                "quizzes:", scheduledTime, TypeTrialStarted);
        }


        /// <summary>
        /// Schedules reminders for the 3rd and 7th of this month (if still ahead) and of next
        /// month, clearing older issue and free-review rows first.
        /// </summary>
        [HandleExceptions]
        public void OnNewIssue_SetupLocalNotification(int issueNumber)
        {
            if (IsNotificationScheduled(TypeNewIssue))
            {
                return;
            }
            CancelScheduledNotifications(TypeNewIssue);
            CancelScheduledNotifications(TypeFreeReview);
            var now = DateTime.Now;
            string monthOne = now.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture);

            // The issue number is numeric, so SaveLocalPushNotification also stores it in
            // new_issue_id.
            string issueNumberStr = issueNumber.ToString() ?? "";
            // Both times keep the current time of day; only the day of the month is fixed.
            DateTime scheduledTime1 = new DateTime(now.Year, now.Month, 3, now.Hour, now.Minute, now.Second);
            DateTime scheduledTime2 = new DateTime(now.Year, now.Month, 7, now.Hour, now.Minute, now.Second);

            var title1 = $"The {monthOne} issue is waiting for you 👀";
            var title2 = $"Don't miss the pearls from our {monthOne} issue 🤓";
            var text1 = $"Click here to read the key takeaways from 12 great new studies";
            var text2 = $"It contains 12 reviews that will make you a better clinician!";

            // Only reminders still ahead are scheduled this month: on day 5, for example, the
            // day-3 one is skipped and only day 7 is set.
            if (now.Day < 3)
                SchedulePushNotificationInDB(title1, text1, issueNumberStr, scheduledTime1, TypeNewIssue);
            if (now.Day < 7)
                SchedulePushNotificationInDB(title2, text2, issueNumberStr, scheduledTime2, TypeNewIssue);

            now = DateTime.Now.AddMonths(1);
            string monthTwo = now.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture);

            // AddMonths moves both to the 3rd and 7th of next month, and these are always
            // scheduled.
            scheduledTime1 = scheduledTime1.AddMonths(1);
            scheduledTime2 = scheduledTime2.AddMonths(1);

            title1 = $"The {monthTwo} issue is waiting for you 👀";
            SchedulePushNotificationInDB(title1, text1, issueNumberStr, scheduledTime1, TypeNewIssue);

            title2 = $"Don't miss the pearls from our {monthTwo} issue 🤓";
            SchedulePushNotificationInDB(title2, text2, issueNumberStr, scheduledTime2, TypeNewIssue);

            if(IsTestMode())
            {
                // In test mode all issue rows just created are replaced by two reminders at 15 and
                // 30 seconds, using next month's titles.
                CancelScheduledNotifications(TypeNewIssue);
                SchedulePushNotificationInDB(title1, text1, issueNumberStr, DateTime.Now.AddSeconds(15), TypeNewIssue);
                SchedulePushNotificationInDB(title2, text2, issueNumberStr, DateTime.Now.AddSeconds(30), TypeNewIssue);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Stores the row and returns the id to use for the device notification.
        /// </summary>
        [HandleExceptions]
        private int SaveLocalPushNotification(string title, string text, string freeReviewOrIssueId, DateTime scheduledTime, string type)
        {
            int local_id = 1;
            // The new id is the largest row id plus one, or 1 for an empty table; with row ids 4
            // and 9 it is 10.
            local_id = !MainRepository.LocalPushNotifications.Any() ? 1
                : MainRepository.LocalPushNotifications.Max(lpn => lpn.id) + 1;

            int? idIss = null;
            int issueId;
            // A numeric id fills new_issue_id; the raw string always goes into free_review_title.
            if (int.TryParse(freeReviewOrIssueId, out issueId))
            {
                idIss = issueId;
            }

            MainRepository.LocalPushNotification lpn = new MainRepository.LocalPushNotification()
            {
                title = title,
                text = text,
                type = type,
                local_id = local_id,
                free_review_title = freeReviewOrIssueId,
                new_issue_id = idIss,
                created_time = DateTime.Now,
                scheduled_time = scheduledTime
            };
            MainRepository._DB.Insert(lpn);
            return local_id;
        }

        /// <summary>
        /// Saving first supplies the id used as NotificationId and ReturningData, which is what
        /// CancelScheduledNotifications later cancels by.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SchedulePushNotificationInDB_Impl(string title, string text, string freeReviewOrIssueId, DateTime scheduledTime, string type)
        {
            int local_id = SaveLocalPushNotification(title, text, freeReviewOrIssueId, scheduledTime, type);
            NotificationRequest notification = new NotificationRequest
            {
                NotificationId = local_id,
                Title = title,
                Description = text,
                ReturningData = local_id.ToString(),
                Schedule = new NotificationRequestSchedule
                {
                    NotifyTime = scheduledTime
                }
            };
            // Because Schedule is set, the notification is delivered at NotifyTime rather than
            // right away.
            NotificationCenter.Current.Show(notification);
            Logger.Log($"LOCAL PUSH NOTIFICATION successfully SCHEDULED for {scheduledTime}" +
                        $"\r\n\ttitle: {title}" +
                        $"\r\n\ttext: {text}" +
                        $"\r\n\ttype: {type}",
                        null, Logger.LogLevel.INFO);
        }

        #endregion

        /// <summary>
        /// Updates the cache and persists the flag so it survives restarts.
        /// </summary>
        [HandleExceptionsAlert(false)]
        public void SetTestMode(bool isTest)
        {
            _isTestMode = isTest;
            StorageUsers.Me.is_auto_notification_test = isTest;
            MainRepository._DB.Update(StorageUsers.Me);
        }

        /// <summary>
        /// Returns the cached flag, loading it from the user record on first call; on error it
        /// returns false without caching, so the next call tries again.
        /// </summary>
        public bool IsTestMode()
        {
            try
            {
                if(_isTestMode != null)
                {
                    return _isTestMode ?? false;
                }
                _isTestMode = StorageUsers.Me.is_auto_notification_test;
                return _isTestMode == true;
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}
