/*
 * Holds a quiz result for a view to bind to, with every displayed text, image key and pass flag
 * derived from the correct-answer count against a fixed total of 12.
 */
using System;

using TalsaTia.ViewModels;

namespace TalsaTia.Views
{
    internal class PopupQuizEndViewModel : ViewModelBase
    {
        int correctAnswers;
        public int CorrectAnswers
        {
            get => correctAnswers;
            set
            {
                if (correctAnswers == value)
                    return;

                // The derived properties have no fields of their own, so each change notification
                // must be raised here for bound views to refresh.
                correctAnswers = value;
                OnPropertyChanged("IsPassed");
                OnPropertyChanged("IsNotPassed");
                OnPropertyChanged("ResultString");
                OnPropertyChanged("Image");
                OnPropertyChanged("PercentsCompleted");
                OnPropertyChanged("CorrectString");
                OnPropertyChanged("IncorrectString");
                OnPropertyChanged("CorrectAnswers");
            }
        }

        /// <summary>
        /// Only a perfect score of 12 passes, so 11 counts as failed.
        /// </summary>
        public bool IsPassed { get => CorrectAnswers == 12; }

        public bool IsNotPassed { get => !IsPassed; }

        string date;
        public string Date
        {
            get => date;
            set
            {
                if (string.Equals(date, value, StringComparison.Ordinal))
                    return;

                date = value;
                OnPropertyChanged("Date");
            }
        }

        public string ResultString { get => IsPassed ? "You Passed" : "You Failed"; }

        /// <summary>
        /// The cast truncates, so 7 correct gives 58.33 and shows "(58%)".
        /// </summary>
        public string PercentsCompleted { get => $"({(int) (CorrectAnswers/12.0 * 100)}%)"; }

        public string Image { get => IsPassed ? "quiz_passed" : "quiz_failed"; }

        public string CorrectString { get => $"{CorrectAnswers} Correct"; }

        /// <summary>
        /// For example, 5 correct shows "7 Incorrect".
        /// </summary>
        public string IncorrectString { get => $"{12 - CorrectAnswers} Incorrect"; }

    }
}
