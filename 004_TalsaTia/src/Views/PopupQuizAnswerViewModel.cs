/*
 * View model for a popup that shows one quiz question after it has been answered, with the answer
 * choices numbered and the result marked. The constructor takes an answer result, stores its
 * question and builds the list of answer choices from it. Text properties for display are derived
 * from the stored question. A failure while building is reported through App.Error instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class PopupQuizAnswerViewModel : ViewModels.ViewModelBase
    {
      
        private TalsaTia.Models.QuizQuestion question = new TalsaTia.Models.QuizQuestion();
        public TalsaTia.Models.QuizQuestion Question
        {
            get
            {
                return this.question;
            }
            set
            {
                // Assigning the same question again returns early, so no change notifications are
                // raised for it.
                if (object.Equals(this.question, value))
                {
                    return;
                }
                this.question = value;          
                // The text properties are computed from the question, so each one is notified
                // whenever the question is replaced.
                this.OnPropertyChanged("QuestionNumberText");
                this.OnPropertyChanged("ReviewTitle");
                this.OnPropertyChanged("ReviewAuthor");
                this.OnPropertyChanged("QuestionText");
                this.OnPropertyChanged("Question");
                        
            }
        }
        public string QuestionNumberText
        {
            get
            {
                // For example, question Number 3 gives "Question 3 / 12".
                return "Question "+ Question.Number+" / 12";
            }
        }
        public string ReviewTitle
        {
            get
            {
                return Question.ReviewTitle;
            }
        }
        public string ReviewAuthor
        {
            get
            {
                return "by " + Question.ReviewAuthor;
            }
        }
        public string QuestionText
        {
            get
            {
                return Question.Question;
            }
        }
        private List<TalsaTia.Views.QuizQuestionsPageViewModel.QuizAnswer> answers = new List<TalsaTia.Views.QuizQuestionsPageViewModel.QuizAnswer>();
        public List<TalsaTia.Views.QuizQuestionsPageViewModel.QuizAnswer> Answers
        {
            get
            {
                return this.answers;
            }
            set
            {
                if (object.Equals(this.answers, value))
                {
                    return;
                }
                this.answers = value;             
                this.OnPropertyChanged("Answers");
            }
        }

        [HandleExceptionsAlert(false)]
        public PopupQuizAnswerViewModel(QuizResultsSummaryViewModel.AnswerResult answerResult)
        {
            try
            {
                Question = answerResult.Question;
                int number = 0;
                // The shared counter is pre-incremented, so the answer numbers start at 1: three
                // answers are numbered 1, 2 and 3.
                Answers = answerResult.Question.Answers.Select(a => new QuizQuestionsPageViewModel.QuizAnswer() { Answer = a, Number = ++number }).ToList();
                // If UserAnswer is null, this comparison is false and the else branch marks
                // nothing. If the answer is correct, with CorrectAnswer 2 the mark goes on
                // Answers[1].
                if (Question.UserAnswer == Question.CorrectAnswer)
                {  // user answered correct
                    Answers[Question.CorrectAnswer - 1].AnswerCorrectImage = "check_green";
                }
                else
                { // user answer was incorrect
                    if (Question.UserAnswer != null)
                    {
                        // For a wrong answer, only the user's choice is marked: UserAnswer 4 marks
                        // Answers[3].
                        Answers[(int)Question.UserAnswer - 1].AnswerCorrectImage = "cross_red";
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception here, such as an index outside the list, is caught and shown. The
                // view model then keeps whatever was set before the failure.
                App.Error("Unable to create popup with quiz answers. " + e.Message, "Oops!", "OK");
            }
        }

      

    }
}
