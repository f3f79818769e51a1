/*
 * Plain data classes whose snake_case property names match the API's JSON fields, so Json.NET
 * fills and writes them by name. Several ids carry DatabaseGenerated(None), which tells an Entity
 * Framework-style store not to generate the key and to keep the id it is given. Nullable types let
 * a missing field read as null instead of a default value.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalsaTia.APIClient
{
	/// <summary>
	/// Sent whole as the JSON body by the highlight create and update calls, which also build their
	/// URL from review_id.
	/// </summary>
	public class Highlight
	{
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int id { get; set; }
		public int review_id { get; set; }
		public string review_study_title { get; set; }
		public string text { get; set; }
		public int start_position { get; set; }
		public int end_position { get; set; }
		public string color { get; set; }
		public string category { get; set; }
		public string label_id { get; set; }
		public DateTime? created_at { get; set; }
    }



	/// <summary>
	/// Dates and issue_number are kept as strings, as received, not parsed.
	/// </summary>
	public class Issue
	{
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int id { get; set; }
		public string title { get; set; }
		public string issue_date { get; set; }
		public string issue_number { get; set; }
		public string published_date { get; set; }
		public string overview_content { get; set; }
		public string audio_id { get; set; }
		public string audio_title { get; set; }
		public string audio_url { get; set; }
		public bool? coming_soon { get; set; }
		public string small_image_url { get; set; }
		public string header_image_url { get; set; }
		public string connected_reviews { get; set; }

	}



	/// <summary>
	/// Per-user state for an issue; every flag is nullable, so null stays distinct from false.
	/// </summary>
	public class UserIssue
	{
		public int id { get; set; }
		public int? issue_id { get; set; }
		public int? user_id { get; set; }
		public bool? is_favorite { get; set; }
		public bool? is_text_downloaded { get; set; }
		public bool? is_audio_downloaded { get; set; }
		public bool? is_quiz_passed { get; set; }
	}

	/// <summary>
	/// published_date is parsed to DateTime by Json.NET; user_read is null when the server leaves
	/// it out.
	/// </summary>
	public class Notification
	{
        public int id { get; set; }
        public string type { get; set; }
        public string text { get; set; }
		public int? issue_id { get; set; }
        public string url { get; set; }
		public DateTime? published_date { get; set; }

		public int? notification_id { get; set; }

		public string category { get; set; }
		public string title { get; set; }
		public string en_description { get; set; }
		public bool? user_read { get; set; }
	}

	public class Podcast
	{
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int id { get; set; }
		public int number { get; set; }
		public string title { get; set; }
		public string image { get; set; }
		public string description { get; set; }
		public string file { get; set; }
		public int duration { get; set; }
		public string release_date { get; set; }
		public bool? is_downloaded { get; set; }
	}

	public class Quiz
	{
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int id { get; set; }
		public int issue_id { get; set; }
		public string issue_date { get; set; }
		public string quiz_title { get; set; }
	}

	public class QuizQuestion
	{
		/// <summary>
		/// The attribute applies to id below; the blank line in between does not change that.
		/// </summary>
		[DatabaseGenerated(DatabaseGeneratedOption.None)]

		public int id { get; set; }
		public int quiz_id { get; set; }
		public int review_id { get; set; }
		public string review_study_title { get; set; }
		public string review_author { get; set; }
		public string correct_answer { get; set; }
		public string question_title { get; set; }
	}

	public class QuizAnswer
	{		
		public int id { get; set; }
		public int quiz_question_id { get; set; }
		public string answer_title { get; set; }
	}

	/// <summary>
	/// quiz_answer_id is a string, so it is read and written as JSON text rather than a number.
	/// </summary>
	public class UserQuizAnswer
	{
		public int id { get; set; }
		public int quiz_question_id { get; set; }
		public string quiz_answer_id { get; set; }
		public int user_id { get; set; }
		public bool answer_status { get; set; }
	}

	/// <summary>
	/// issue_connected_id and review_number are plain ints, so a missing value reads as 0.
	/// </summary>
	public class Review
	{
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int id { get; set; }
		public string title { get; set; }
		public string author { get; set; }
		public string study_title { get; set; }
		public string categories { get; set; }
		public int review_number { get; set; }
		public string tags { get; set; }
		public int issue_connected_id { get; set; }
		public DateTime? published_date { get; set; }
		public string md_url { get; set; }
		public string audio_url { get; set; }
		public string small_image_url { get; set; }
		public string header_image_url { get; set; }
		public string audio_image_url { get; set; }
	}
}
