/*
 * Holds the data for one issue's quiz: its questions, the answers the user picked, earlier results
 * and the last pass date. QuizModel raises change notifications for its bindable properties, and
 * replacing Questions also refreshes the derived totals. QuizResult and QuizQuestion are plain
 * data holders filled in by the quiz storage code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalsaTia.ViewModels;
using static SolvaVan.DAL.MainRepository;

namespace TalsaTia.Models
{
    public class QuizModel : ViewModelBase
    {
        private IssueModel issue = new IssueModel();
        private List<QuizQuestion> questions = new List<QuizQuestion>();
        private List<QuizResult> results = new List<QuizResult>();
        private DateTime? lastPassDate = null;

        public IssueModel Issue
        {
            get => issue;
            set
            {
                if (Equals(issue, value))
                    return;
                issue = value;
                OnPropertyChanged(nameof(Issue));
            }
        }

        public List<QuizQuestion> Questions
        {
            get => questions;
            set
            {
                if (Equals(questions, value))
                    return;
                questions = value;
                // The counts are computed from Questions, so they must be re-announced whenever
                // the list itself is swapped; changing an item inside the list raises nothing.
                OnPropertyChanged(nameof(TotalQuestions));
                OnPropertyChanged(nameof(CorrectAnswers));
                OnPropertyChanged(nameof(Questions));
            }
        }

        public int TotalQuestions => Questions?.Count ?? 12;
        /// <summary>
        /// An unanswered question has a null UserAnswer, which never equals an int, so it counts as
        /// wrong.
        /// </summary>
        public int CorrectAnswers => Questions?.Where(q => q.UserAnswer == q.CorrectAnswer)?.Count() ?? 0;

        public List<QuizResult> Results
        {
            get => results;
            set
            {
                if (Equals(results, value))
                    return;
                results = value;
                OnPropertyChanged(nameof(Results));
            }
        }

        public  DateTime? LastPassDate
        {
            get => lastPassDate;
            set
            {
                if (Equals(lastPassDate, value))
                    return;
                lastPassDate = value;
                OnPropertyChanged(nameof(LastPassDate));
            }
        }
    }


    public class QuizResult
    {
        public LocalUserProfile User { get; set; } = new LocalUserProfile();
        public QuizModel Quizz { get; set; } = new QuizModel();
        public int QuizzCorerctAnswers { get; set; }
        /// <summary>
        /// Passed only when every question was answered correctly; a null Quizz or Questions
        /// compares against null and gives false.
        /// </summary>
        public bool IsQuizzPassed => QuizzCorerctAnswers == Quizz?.Questions?.Count;
    }

    public class QuizQuestion
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public ReviewModel Review { get; set; }
        public string ReviewTitle { get; set; }
        public string ReviewAuthor { get; set; }

        public string Question { get; set; }
        public List<string> Answers { get; set; } = new List<string>();
        /// <summary>
        /// One-based position in Answers, e.g. 2 means the second answer.
        /// </summary>
        public int CorrectAnswer { get; set; }
        /// <summary>
        /// Null until the user picks an answer, otherwise a one-based position like CorrectAnswer.
        /// </summary>
        public int? UserAnswer { get; set; }
    }
}
