/*
 * Loads quizzes from the API, keeps them in an in-memory cache keyed by issue, and posts the
 * user's answers back. GetQuizzForIssue returns a cached quiz when one exists. Otherwise it
 * fetches the quiz, pairs each question with the issue's review at the same position, and caches
 * the result. SaveQuizResult turns the answered questions into the upload body and reports success
 * as a bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalsaTia.APIClient;
using TalsaTia.Services;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public static class StorageQuizzes
    {
        /// <summary>
        /// Process-wide cache with at most one quiz per issue id, filled only by GetQuizzForIssue
        /// and never cleared here.
        /// </summary>
        public static List<QuizModel> Quizzes { get; set; } = new List<QuizModel>();
        public static void Init() { }

        public static QuizModel GetQuizzForIssue(IssueModel issue, IUIBridge view)
        {
            var quiz = Quizzes.FirstOrDefault(q => q.Issue?.Id == issue.Id);

            if (quiz != null)
            {
                return quiz;
            }

            // The request needs an API token, so one is made sure of before calling GetQuiz.
            StorageLibrary.EnsureApiEngineHasToken();
            var response = Api.Instance.GetQuiz(issue.Id, view);
            if (response?.data == null) throw new ArgumentException($"Quiz not found for Issue #{issue.IssueNumber}");

            quiz = new QuizModel
            {
                Issue = issue,
                Title = issue.QuizPageTitle,
            };
            int idx = 0;
            foreach (var q in response.data.questions)
            {
                // Fallback used when the issue has fewer reviews than the quiz has questions: the
                // index lookup throws, the exception is swallowed and this placeholder review is
                // kept.
                ReviewModel rev = new ReviewModel(true);
                try
                {
                    rev = issue.Reviews[idx];
                }
                catch
                {
                    // ignored
                }


                var answersRaw = q.GetAnswersFromJson();
                var question = new QuizQuestion
                {
                    Id = q.id,
                    Review = rev,
                    Number = ++idx,
                    ReviewTitle = rev.StudyTitle,
                    ReviewAuthor = rev.Author,
                    Question = q.question_title,
                    CorrectAnswer = q.GetCorrectAnswerNumber(),
                    Answers = answersRaw.Select(a => a.answer_title).ToList()
                };
                quiz.Questions.Add(question);
                
            }
            Quizzes.Add(quiz);
            return quiz;
        }

        private static UserQuizAnswersBody CreateQuizResultPayload(QuizModel quiz)
        {
            UserQuizAnswersBody payload = new UserQuizAnswersBody();

            foreach (var q in quiz.Questions)
            {
                UserQuizAnswersBody.UserAnswer answerPayload = new UserQuizAnswersBody.UserAnswer
                {
                    question_id = q.Id,
                    answer_id = ((char)((q.UserAnswer - 1) + 97)).ToString(),
                    answer_status = q.CorrectAnswer == q.UserAnswer
                };

                payload.user_answers.Add(answerPayload);
            }

            return payload;
        }

        public static bool SaveQuizResult(QuizModel quiz)
        {
            try
            {
                // Any failure while building or posting, including in the payload conversion, is
                // shown to the user as an alert and reported as false.
                var upload = CreateQuizResultPayload(quiz);
                return Api.Instance.PostQuizResults(quiz.Issue.Id, upload);
            }
            catch (Exception ex)
            {
                App.Alert(ex.Message);
                return false;
            }
        }
    }
}
