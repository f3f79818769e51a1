/*
 * Presents a finished quiz's score and its per-question results for binding on a results summary
 * screen. Every score property is computed from the Quiz property's correct and total counts. The
 * Quiz setter and BuildSummary raise change notifications for those properties. BuildSummary also
 * turns the questions of the quiz it is given into AnswerResult rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalsaTia.Models;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class QuizResultsSummaryViewModel : ViewModels.ViewModelBase
    {
        private QuizModel _quiz;
        public QuizModel Quiz { 
            get => _quiz; 
            set 
            {
                if (Equals(_quiz, value))
                    return;
                // The derived properties have no backing fields, so each one is announced again
                // after the quiz changes.
                _quiz = value;
                OnPropertyChanged(nameof(CorrectAnswers));
                OnPropertyChanged(nameof(IsQuizPassed));
                OnPropertyChanged(nameof(PassedHeaderImage));
                OnPropertyChanged(nameof(PassedFirstSentence));
                OnPropertyChanged(nameof(IsQuizNotPassed));
                OnPropertyChanged(nameof(CorrectPercents));
                OnPropertyChanged(nameof(CorrectPercentsString));
                OnPropertyChanged(nameof(TotalQuestions));
                OnPropertyChanged(nameof(DateString));
                OnPropertyChanged(nameof(Quiz));
            }
        }

        private List<AnswerResult> _quizAnswers = new List<AnswerResult>();
        public List<AnswerResult> QuizAnswers { 
            get => _quizAnswers;
            set
            {
                if (Equals(_quizAnswers, value))
                    return;
                _quizAnswers = value;
                OnPropertyChanged(nameof(QuizAnswers));
            }
        }

        public ImageSource PassedHeaderImage =>
            IsQuizPassed ? "passed" : "";

        public int CorrectAnswers =>
            Quiz?.CorrectAnswers ?? 0;

        /// <summary>
        /// With no quiz, the total falls back to 12 while the correct count is 0, so the screen
        /// shows a failed quiz at 0%.
        /// </summary>
        public int TotalQuestions => 
            Quiz?.TotalQuestions ?? 12;

        /// <summary>
        /// Passing needs every question right: 11 of 12 counts as failed.
        /// </summary>
        public bool IsQuizPassed => 
            CorrectAnswers == TotalQuestions;
        public bool IsQuizNotPassed => 
            CorrectAnswers != TotalQuestions;

        public string PassedFirstSentence =>
            IsQuizPassed ? "You passed this quiz and scored " : "You failed this quiz and scored ";

        /// <summary>
        /// Divides in float before scaling, then truncates: 11 of 12 gives 91.66…, shown as 91.
        /// </summary>
        public int CorrectPercents => 
            (int)((float)CorrectAnswers / TotalQuestions * 100);

        public string CorrectPercentsString => 
            $"({CorrectPercents}%)";

        public string DateString => 
            Utils.GetReadbleDate(Quiz?.LastPassDate ?? DateTime.Now);

        public void BuildSummary(QuizModel quiz)
        {
            // A null quiz or question list gives an empty list; the 12 is only its starting
            // capacity.
            QuizAnswers = quiz?.Questions?
                .Select(q => new AnswerResult
                {
                    Question = q,
                    IsCorrect = q.UserAnswer == q.CorrectAnswer,
                    QuestionNumberText = $"Question {q.Number}"
                })
                .ToList() ?? new List<AnswerResult>(12);

            // These notifications make the view read the current Quiz property again, not the quiz
            // argument.
            OnPropertyChanged(nameof(IsQuizPassed));
            OnPropertyChanged(nameof(IsQuizNotPassed));
            OnPropertyChanged(nameof(PassedFirstSentence));
            OnPropertyChanged(nameof(CorrectPercents));
            OnPropertyChanged(nameof(CorrectPercentsString));
            OnPropertyChanged(nameof(TotalQuestions));
            OnPropertyChanged(nameof(CorrectAnswers));
        }

        public class AnswerResult
        {
            public bool IsCorrect { get; set; }
            public ImageSource PassedIcon => IsCorrect ? "check_green" : "cross_red";
            public string QuestionNumberText { get; set; } = "";
            /// <summary>
            /// False when Question is null.
            /// </summary>
            public bool IsFirstQuestion => Question?.Number == 1;
            public QuizQuestion Question { get; set; }
        }
    }
}
