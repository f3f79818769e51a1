/*
 * Shows achievement badges when the number of read reviews reaches set milestones, and marks
 * listened reviews as read. A single shared instance is reached through Instance. Reading counts
 * every read review in StorageLibrary rather than keeping its own counter, so it depends on the
 * read flags already being set. The audio badge is shown only while the stored user record does
 * not have its audio-popup flag set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;

using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using SolvaVan.DAL;
using TalsaTia.Views;
using System.Runtime.CompilerServices;

namespace TalsaTia.Services
{
    public class AchievementsReviewTracker
    {
        public static AchievementsReviewTracker Instance { get; } = new AchievementsReviewTracker();
        private AchievementsReviewTracker()
        {
        }

        [HandleExceptionsAlert(true)]
        public void TrackRead(ReviewModel reviewModel)
        {
            if (reviewModel == null)
                return;

            int read_reviews_count = StorageLibrary.Reviews.Count(r => r.IsRead);
            // Only milestone counts act: a count of 5 shows the Five badge and then refreshes the
            // achievements tab and this review's issue page. Any other count returns without doing
            // anything.
            switch (read_reviews_count)
            {
                // The first finished review returns straight after the popup, so unlike the other
                // milestones it skips the view refresh below.
                case 1: PopupBadgeEarned.Show(BadgeType.FirstFinished); return;
                case 5: PopupBadgeEarned.Show(BadgeType.Five); break;
                case 10: PopupBadgeEarned.Show(BadgeType.Bronze); break;
                case 20: PopupBadgeEarned.Show(BadgeType.Silver); break;
                case 50: PopupBadgeEarned.Show(BadgeType.Gold); break;
                case 100: PopupBadgeEarned.Show(BadgeType.Platinum); break;
                case 250: PopupBadgeEarned.Show(BadgeType.Diamond); break;
                default: return;
            }

            AchievementsTabView.InitView();
            IssuePage.InitPage(StorageLibrary.GetIssue(reviewModel));
        }

        [HandleExceptionsAlert(true)] async
        public Task TrackListenAsRead(ReviewModel reviewModel)
        {
            // Reviews that are already read are skipped, so replaying a listened review does not
            // mark it again.
            if (reviewModel != null && reviewModel.IsRead == false)
                await SharedRoutines.MarkAsRead(reviewModel);
        }

        [HandleExceptionsAlert(true)]
        internal void ShowListenReviewPopupOptional()
        {
            ShowOptionalQuestionPage();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ShowOptionalQuestionPage()
        {
            var row = StorageUsers.Me;
            // A missing user record counts as not shown, so the badge still appears.
            if (row?.is_audio_achievements_popup_shown == true)
                return;

            PopupBadgeEarned.Show(BadgeType.Audio);
            // All arguments are null except the sixth, which is true.
            StorageUsers.SaveTrackingFlags(null, null, null, null, null, true, null);
        }
    }
}
