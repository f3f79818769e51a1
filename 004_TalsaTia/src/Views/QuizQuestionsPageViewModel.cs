/*
 * View model that steps through a quiz one question at a time. Quizz holds the questions, and
 * Start, Next and Previous move the 1-based CurrentQuestionNumber and CurrentQuestion together,
 * then call UpdateProperties to rebuild the answer rows and raise change notifications for the
 * derived display values. OnAnswerSelected stores the chosen row's 1-based number in the current
 * question's UserAnswer, which Next expects to be set before it moves on. The nested QuizAnswer
 * wraps one answer string for display, with its selection state and a label height that all rows
 * of a question share.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class QuizQuestionsPageViewModel : ViewModelBase
    {
        public IssueModel Issue { get { return _Issue; } set { if (object.Equals(_Issue, value)) return; _Issue = value; OnPropertyChanged(); } }
        private IssueModel _Issue = new IssueModel();
        /// <summary>
        /// Besides Quizz itself, this notifies the display values that read TotalQuestions.
        /// </summary>
        public QuizModel Quizz { get => _Quizz; set { if (object.Equals(_Quizz, value)) return; _Quizz = value; OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(PercentsCompletedText)); OnPropertyChanged(nameof(QuestionNumberText)); OnPropertyChanged(nameof(IsLastQuestion)); OnPropertyChanged(); } }
        private QuizModel _Quizz = new QuizModel();

        /// <summary>
        /// This only raises notifications. The answer rows are rebuilt by UpdateProperties, so
        /// callers set this and then call that.
        /// </summary>
        public QuizQuestion CurrentQuestion { get => _CurrentQuestion; set { if (object.Equals(_CurrentQuestion, value)) return; _CurrentQuestion = value; OnPropertyChanged(nameof(HasUserAnswer)); OnPropertyChanged(nameof(NextButtonOpacity)); OnPropertyChanged(nameof(ReviewTitle)); OnPropertyChanged(nameof(ReviewAuthor)); OnPropertyChanged(nameof(Question)); OnPropertyChanged(); } }
        private QuizQuestion _CurrentQuestion = new QuizQuestion();

        public int CurrentQuestionNumber { get => _CurrentQuestionNumber; set { if (_CurrentQuestionNumber == value) return; _CurrentQuestionNumber = value; OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(PercentsCompletedText)); OnPropertyChanged(nameof(HasPreviousAnswer)); OnPropertyChanged(nameof(QuestionNumberText)); OnPropertyChanged(nameof(IsLastQuestion)); OnPropertyChanged(); } }
        private int _CurrentQuestionNumber;

        public List<QuizAnswer> CurrentQuestionAnswers { get => _CurrentQuestionAnswers; set { if (object.Equals(_CurrentQuestionAnswers, value)) return; _CurrentQuestionAnswers = value; OnPropertyChanged(); } }
        private List<QuizAnswer> _CurrentQuestionAnswers = new List<QuizAnswer>();

        /// <summary>
        /// Uses float division, so question 3 of 10 gives 0.3, and a zero TotalQuestions does not
        /// throw.
        /// </summary>
        public float Progress => (float)CurrentQuestionNumber / Quizz.TotalQuestions;
        /// <summary>
        /// The cast truncates, so a progress of 0.666 shows as "66% completed".
        /// </summary>
        public string PercentsCompletedText => $"{(int)(Progress * 100)}% completed";
        public bool HasUserAnswer => CurrentQuestion?.UserAnswer != null;
        public double NextButtonOpacity => HasUserAnswer ? 1 : 0.5;
        /// <summary>
        /// True from question 2 onward, which matches the point where Previous stops returning
        /// false.
        /// </summary>
        public bool HasPreviousAnswer => CurrentQuestionNumber > 1;
        public string QuestionNumberText => $"{CurrentQuestionNumber} / {Quizz.TotalQuestions}";
        public bool IsLastQuestion => CurrentQuestionNumber == Quizz.TotalQuestions;
        public string ReviewTitle => CurrentQuestion.ReviewTitle;
        public string ReviewAuthor => "by " + CurrentQuestion.ReviewAuthor;
        public string Question => CurrentQuestion.Question ?? "";

        /// <summary>
        /// Rebuilds CurrentQuestionAnswers from CurrentQuestion.Answers and reselects any stored
        /// UserAnswer. It also re-raises the derived notifications, because the setters skip them
        /// when the value has not changed.
        /// </summary>
        [HandleExceptions]
        void UpdateProperties()
        {
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(PercentsCompletedText));
            OnPropertyChanged(nameof(HasUserAnswer));
            OnPropertyChanged(nameof(HasPreviousAnswer));
            OnPropertyChanged(nameof(NextButtonOpacity));
            OnPropertyChanged(nameof(ReviewTitle));
            OnPropertyChanged(nameof(ReviewAuthor));
            OnPropertyChanged(nameof(Question));
            int number = 0;
            // The pre-increment numbers the rows 1, 2, 3 in list order. These are the same numbers
            // that UserAnswer stores.
            var answers = CurrentQuestion.Answers.Select(a => new QuizAnswer() { Answer = a, Number = ++number }).ToList();
            // If the question has no answers, the method returns here and CurrentQuestionAnswers
            // keeps its earlier rows.
            if (!answers.Any())
                return;
            // Every row gets the tallest measured height, with 55 as the floor. Measured heights
            // of 40 and 70 give 70 for all rows, and 40 and 30 give 55.
            var maxHeight = answers.Max(a => a.CalculateAnswerLabelHeight());
            maxHeight = Math.Max(maxHeight, 55);
            answers.ForEach(a => a.AnswerLabelHeight = maxHeight);
            CurrentQuestionAnswers = answers;
            if (CurrentQuestion.UserAnswer.HasValue)
            {
                // UserAnswer is 1-based, so answer 2 selects index 1. A value outside 1 to the row
                // count throws here.
                CurrentQuestionAnswers[CurrentQuestion.UserAnswer.Value - 1].IsSelected = true;
            }
        }

        public void Start()
        {
            // Questions[0] throws when the quiz has no questions.
            CurrentQuestionNumber = 1;
            CurrentQuestion = Quizz.Questions[0];
            UpdateProperties();
        }

        public bool Next()
        {
            // Returns false on the last question, so the caller can tell there is nothing further
            // to show.
            if (CurrentQuestionNumber == Quizz.TotalQuestions)
                return false;
            // Uses App.Assert to check that the question being left has an answer.
            if (CurrentQuestion != null)
                App.Assert(CurrentQuestion.UserAnswer != null, "No User Answer for question");
            CurrentQuestionNumber++;
            // The question number is 1-based and the list is 0-based, hence the minus one.
            CurrentQuestion = Quizz.Questions[CurrentQuestionNumber - 1];
            UpdateProperties();
            return true;
        }

        public bool Previous()
        {
            // Returns false on the first question and leaves the state unchanged.
            if (CurrentQuestionNumber <= 1)
                return false;
            CurrentQuestionNumber--;
            CurrentQuestion = Quizz.Questions[CurrentQuestionNumber - 1];
            UpdateProperties();
            return true;
        }

        /// <summary>
        /// Clears every row first so that at most one row stays selected. It then records the
        /// chosen row's Number on the question, so the choice survives moving between questions.
        /// </summary>
        public void OnAnswerSelected(QuizAnswer answer)
        {
            foreach (var a in CurrentQuestionAnswers)
            {
                a.IsSelected = false;
            }
            answer.IsSelected = true;
            CurrentQuestion.UserAnswer = answer.Number;
            OnPropertyChanged(nameof(QuizQuestionsPageViewModel.HasUserAnswer));
            OnPropertyChanged(nameof(QuizQuestionsPageViewModel.HasPreviousAnswer));
            OnPropertyChanged(nameof(NextButtonOpacity));
        }


        public class QuizAnswer : ViewModelBase
        {
            public string Answer { get { return _Answer; } set { if (string.Equals(_Answer, value, StringComparison.Ordinal)) return; _Answer = value; OnPropertyChanged(nameof(AnswerFullText)); OnPropertyChanged(); } }
            private string _Answer;

            /// <summary>
            /// Turns Number into a letter label: 1 gives "a) …" and 2 gives "b) …".
            /// </summary>
            public string AnswerFullText => $"{(char)(Number - 1 + 'a')}) {Answer}";

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value)
                        return;
                    // The background and circle image both depend on IsSelected, so they are
                    // notified after it changes.
                    SetProperty(ref _isSelected, value);
                    OnPropertyChanged(nameof(QuizQuestionsPageViewModel.QuizAnswer.AnswerBackground));
                    OnPropertyChanged(nameof(QuizQuestionsPageViewModel.QuizAnswer.AnswerCircleImage));
                }
            }
            bool _isSelected;

            /// <summary>
            /// Set by UpdateProperties to the value shared by all rows of the question.
            /// </summary>
            public double AnswerLabelHeight { get { return _AnswerLabelHeight; } set { if (_AnswerLabelHeight == value) return; _AnswerLabelHeight = value; OnPropertyChanged(); } }
            private double _AnswerLabelHeight;

            public int Number { get { return _Number; } set { if (_Number == value) return; _Number = value; OnPropertyChanged(nameof(AnswerFullText)); OnPropertyChanged(nameof(IsFirstAnswer)); OnPropertyChanged(); } }
            private int _Number;

            public Color AnswerBackground => IsSelected ? Color.FromHex("#5694AE") : Color.White;
            public ImageSource AnswerCircleImage => IsSelected ? "circle_check" : "circle";
            public ImageSource AnswerCorrectImage { get => _AnswerCorrectImage; set { if (object.Equals(_AnswerCorrectImage, value)) return; _AnswerCorrectImage = value; OnPropertyChanged(); } }
            public bool IsFirstAnswer => Number == 1;
            ImageSource _AnswerCorrectImage;

            /// <summary>
            /// Measures AnswerFullText with ITextMeter, using the default Label font size and a
            /// width of the screen width in points minus 90. A blank answer gives the 120 default.
            /// </summary>
            public double CalculateAnswerLabelHeight()
            {
                double defaultHeight = 120;
                try
                {
                    if (string.IsNullOrWhiteSpace(Answer))
                        return defaultHeight;
                    var fontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
                    double firstColumnWidth = Sizing.WidthInPoints - 90;
                    return DependencyService.Get<ITextMeter>()
                        .MeasureTextSize(AnswerFullText,
                        firstColumnWidth, fontSize);
                }
                catch
                {
                    // Any exception while measuring also falls back to 120.
                    return defaultHeight;
                }
            }
        }
    }
}
