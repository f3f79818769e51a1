/*
 * Quiz models: QuizResponse adds a question list to a copied Quiz, and each QuizQuestionResponse
 * keeps its answers as a JSON object keyed "a", "b" and so on, each entry holding answer_title and
 * an optional answer_status. AddAnswer regenerates that JSON from a private list,
 * GetAnswersFromJson reads it back in letter order, and GetCorrectAnswerNumber maps correct_answer
 * to a 1-based number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalsaTia.APIClient
{
    public class QuizResponse : Quiz
    {
        public QuizResponse() { }
        public QuizResponse(Quiz quiz)
        {
            ObjectHelpers.Map(this, quiz);
        }

        public List<QuizQuestionResponse> questions { get; set; } = new List<QuizQuestionResponse>();
    }

    public class QuizQuestionResponse
    {
        public int id { get; set; }
        public int quiz_id { get; set; }
        public int review_id { get; set; }
        public string review_study_title { get; set; }
        public string review_author { get; set; }
        public string correct_answer { get; set; }
        public string question_title { get; set; }        
        public JObject answers { get; set; } //list of answers for this question
        /// <summary>
        /// Only AddAnswer fills this list, and each call rebuilds answers from the list alone, so
        /// answers that were loaded from JSON are replaced rather than extended.
        /// </summary>
        private List<QuizAnswerResponse> _answersListObj = new List<QuizAnswerResponse>();

        public QuizQuestionResponse() { }

        public QuizQuestionResponse(QuizQuestion qq)
        {
            ObjectHelpers.Map(this, qq);
        }

        /// <summary>
        /// Get correct answer number from json. It should be a single lowercase letter or a digit.
        /// </summary>
        /// <returns></returns>
        public int GetCorrectAnswerNumber()
        {
            if (string.IsNullOrWhiteSpace(correct_answer) || correct_answer.Length<1)
                return -1;
            // Only the first character counts: '3' gives 3, 'c' gives 'c' - 'a' + 1 = 3, and "12"
            // gives 1; a null, empty or whitespace value returns -1.
            if (char.IsDigit(correct_answer[0]))
                return correct_answer[0] - '0';
            else
                return correct_answer[0] - 'a' + 1;
        }

        /// <summary>
        /// Add answer to JSON list of answers
        /// </summary>
        /// <param name="answer"></param>
        public void AddAnswer(QuizAnswerResponse answer)
        {
            _answersListObj.Add(answer);
            var answersJson = "{ ";
            var key = 'a';
            int i = 0;
            foreach (var item in _answersListObj)
            {
                // JsonConvert.ToString quotes and escapes the title, and a null title is sent as
                // an empty string. Only answer_title is written, so any answer_status is dropped.
                // For example, "Yes" and "No" produce { "a": { "answer_title": "Yes" } ,\r\n"b": {
                // "answer_title": "No" } }.
                answersJson += string.Format("\"{0}\": {{ \"answer_title\": {1} }} ", key++, JsonConvert.ToString(item.answer_title ?? string.Empty));
                if (++i == _answersListObj.Count)
                    answersJson += "}";  // last item
                else
                    answersJson += ",\r\n";  // not the last item
            }
            // The list always holds at least one item at this point, so the closing brace has been
            // written and the text parses.
            answers = JObject.Parse(answersJson);
        }

        /// <summary>
        /// Standardize JSON list of answers into QuizAnswerResponse
        /// </summary>
        /// <returns></returns>
        public List<QuizAnswerResponse> GetAnswersFromJson()
        {
            var list = new List<QuizAnswerResponse>();
            if (null == answers)
                return list;
            
            // Keys run from a to y, so at most 25 answers are read, and reading stops at the first
            // missing letter: keys a, b and d yield two answers.
            for (char key = 'a'; key < 'z'; key++)
            {
                var item = answers[key.ToString()];
                if (null == item) break;

                // A field that is missing from the entry comes through as null.
                QuizAnswerResponse qa = new QuizAnswerResponse()
                {
                    answer_title = item["answer_title"]?.ToString(),
                    answer_status = item["answer_status"]?.ToString()
                };
                list.Add(qa);
            }
            return list;
        }
    }

    /// <summary>
    /// Answer item model
    /// </summary>
    public class QuizAnswerResponse
    {
        public string answer_title { get; set; }
        public string answer_status { get; set; } //yes-no-answered

        public QuizAnswerResponse() { }
        public QuizAnswerResponse(string title, string status)
        {
            answer_title = title;
            answer_status = status;
        }
    }
}
