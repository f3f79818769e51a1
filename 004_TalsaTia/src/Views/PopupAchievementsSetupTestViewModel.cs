/*
 * Lets a test popup set how many reviews are read and how many of the current year's issues have a
 * passed quiz, by rewriting the stored flags. The constructor seeds both counts from the stored
 * collections. Each public setter first clears every flag in its scope, then marks the last N
 * items as read or passed, where N is the bound property. Only the reviews path re-initialises the
 * achievements tab view afterwards.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class PopupAchievementsSetupTestViewModel : ViewModels.ViewModelBase
    {
        private int _reviewsRead;
        public int ReviewsRead { get => _reviewsRead;
            set { 
                if (_reviewsRead == value) return;
                _reviewsRead = value;
                OnPropertyChanged(nameof(ReviewsRead)); 
            }
        }

        private int _quizzesPassedThisYear;
        public int QuizzesPassedThisYear
        {   
            get => _quizzesPassedThisYear;
            set {
                if (_quizzesPassedThisYear == value) return;
                _quizzesPassedThisYear = value;
                OnPropertyChanged(nameof(QuizzesPassedThisYear)); 
            }
        }

        [HandleExceptionsAlert(false)]
        public PopupAchievementsSetupTestViewModel()
        {
            // Starts the editable count at the number of reviews already stored as read.
            this.ReviewsRead = Models.StorageLibrary.Reviews
                .Count(r => r.IsRead);

            // Issue years are compared as text against the current year formatted as a string.
            var thisYear = DateTime.Now.Year.ToString();
            this.QuizzesPassedThisYear = Models.StorageLibrary.Issues
                .Count(y => y.Year == thisYear && y.IsQuizzPassed);
        }

        [HandleExceptionsAlert(false)]
        public void SetReviewsRead()
        {
            PerformSetReviewsRead();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PerformSetReviewsRead()
        {
            foreach (var r in Models.StorageLibrary.Reviews)
            {
                r.IsRead = false;
            }
            // Walks backwards from the last review while counting up, so with 5 reviews and
            // ReviewsRead 3, indexes 4, 3 and 2 become read; a count above the list size marks
            // every review.
            for (int i = 0, ii = Models.StorageLibrary.Reviews.Count - 1; ii >= 0 && i < this.ReviewsRead; --ii, ++i)
            {
                Models.StorageLibrary.Reviews[ii].IsRead = true;
            }
            AchievementsTabView.InitView();
        }

        [HandleExceptionsAlert(false)]
        public void SetQuizzesPassed()
        {
            PerformQuizzesPassed();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PerformQuizzesPassed()
        {
            var thisYear = DateTime.Now.Year.ToString();
            // Copies this year's issues into a list so they can be indexed from the end.
            var issuesThisYear = Models.StorageLibrary.Issues.Where(y => y.Year == thisYear).ToList();
            foreach (var y in issuesThisYear)
            {
                y.IsQuizzPassed = false;
            }
            // Uses the same backward marking as the reviews path, limited to this year's issues;
            // issues from other years keep their flags.
            for (int i = 0, ii = issuesThisYear.Count() - 1; ii >= 0 && i < this.QuizzesPassedThisYear; --ii, ++i)
            {
                issuesThisYear[ii].IsQuizzPassed = true;
            }
        }
    }
}
