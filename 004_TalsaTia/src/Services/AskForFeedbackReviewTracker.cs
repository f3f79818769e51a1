/*
 * Keeps a local row for each read review and decides when to ask for a store rating. A read looks
 * up the row by review id. The first read inserts a row with a count of 1, and later reads
 * increment the count and move its read time. The rating request goes through a chain of early
 * exits: store review unsupported, free user, active yearly trial, no user record, an ask less
 * than three months ago, or fewer than six reviews read since the last ask. The ask time is saved
 * before the prompt.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Services;

using Plugin.StoreReview;

using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Views;
using SolvaVan.DAL;
using System.Runtime.CompilerServices;

namespace TalsaTia.Services
{
    public class AskForFeedbackReviewTracker
    {
        public static AskForFeedbackReviewTracker Instance { get; } = new AskForFeedbackReviewTracker();
        private AskForFeedbackReviewTracker()
        {
        }

        [HandleExceptionsAlert(true)]
        public void TrackRead(ReviewModel reviewModel)
        {
            if (reviewModel == null)
                return;

            var db_record = MainRepository.LocalTrackReviews.FirstOrDefault(r => r.review_id == reviewModel.Id);

            if (db_record != null)
            {
                db_record.read_count++;
                db_record.date_time_read = DateTime.Now;
                MainRepository._DB.Update(db_record);
            }
            else
            {
                db_record = new LocalTrackReview
                {
                    review_title = reviewModel.Title,
                    review_id = reviewModel.Id,
                    date_time_read = DateTime.Now,
                    read_count = 1,
                };
                MainRepository._DB.Insert(db_record);
            }
            Logger.Log("!Review Tracked as Read: " + reviewModel.Title, null, "INFO");
        }

        [HandleExceptionsAlert(true)]
        public void RequestAppReviewIfNeeded()
        {
            RequestAppReviewIfNeededPrivate();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void RequestAppReviewIfNeededPrivate()
        {
            if (!CrossStoreReview.IsSupported)
                return;
            if (StorageUsers.IsFreeUser == true)
                return;
            if (StorageSubscriptions.Is_YearlyTrialActive())
                return;
            var user = StorageUsers.Me;
            if (user == null)
                return;

            // If the user has never been asked, DateTime.MinValue lets every tracked read count.
            // If they were asked on Jan 10, the Apr 10 deadline is still ahead on Mar 20, so the
            // method returns.
            var last_feedback_time = user?.asked_for_feedback_time;
            if (!last_feedback_time.HasValue)
                last_feedback_time = DateTime.MinValue;
            else if (last_feedback_time.Value.AddMonths(3) > DateTime.Now)
                return;

            // Each review has one row whose time is its latest read. Six different reviews read
            // since the last ask pass this check, but one review read six times counts once.
            int read_reviews_count = MainRepository.LocalTrackReviews.Count(r => r.date_time_read > last_feedback_time);
            if (read_reviews_count < 6)
                return;

            // The ask time is stored first. If saving fails, the method returns without prompting,
            // so no prompt goes unrecorded and repeats too soon.
            try
            {
                user.asked_for_feedback_time = DateTime.Now;
                MainRepository._DB.Update(user);
            }
            catch (System.Exception ex)
            {
                Logger.Error("Unable to update DB for feedback", ex);
                return;
            }

            CrossStoreReview.Current.RequestReview(false);
            Logger.Log("App review requested", null, "INFO");
            AC.TrackSubmitAppRating(); // analytics
        }
    }
}
