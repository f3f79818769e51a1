/*
 * Request body that lists a user's quiz answers; each UserAnswer names the question by int id and
 * the chosen answer by string id, and carries a bool answer_status.
 */
using System.Collections.Generic;

namespace TalsaTia.APIClient
{
    public class UserQuizAnswersBody
    {
        public List<UserAnswer> user_answers { get; set; } = new List<UserAnswer>();

        public class UserAnswer
        {
            /// <summary>
            /// The parameterless constructor lets serializers create instances.
            /// </summary>
            public UserAnswer() { }
            public UserAnswer(int question_id, string answer_id, bool answer_status)
            {
                this.question_id = question_id;
                this.answer_id = answer_id;
                this.answer_status = answer_status;
            }

            public int question_id { get; set; }
            public string answer_id { get; set; }
            public bool answer_status { get; set; }
        }
    }
}
