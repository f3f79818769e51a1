/*
 * Keeps one lazily opened SQLite connection for the app's local data and declares the row types
 * that sqlite-net maps to its tables. InitDatabase must run first. It builds the connection
 * holder, creates or updates every table through CreateTables, and sets the busy timeout. Before
 * that, any use of _DB or the table properties fails because the holder is still null. Writes can
 * go through InsertRetry and UpdateRetry, which share DbActionRetry's backoff loop, while reads
 * start from the static TableQuery properties near the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalsaTia.APIClient;
using SQLite;

namespace SolvaVan.DAL
{
    /// <summary>
    /// Local Repository
    /// Must initialize Db first by calling <see cref="InitDatabase"/>
    /// </summary>
    public class MainRepository
    {
        #region variebles
        /// <summary>
        /// Holds the connection factory set by InitDatabase and stays null until then. Lazy in its
        /// default thread-safety mode makes concurrent first readers share one SQLiteConnection
        /// rather than open several.
        /// </summary>
        static Lazy<SQLiteConnection> _dbConnectionHolder;

        /// <summary>
        /// Shared connection for every table. The first read opens the database file. Reading it
        /// before InitDatabase throws a NullReferenceException because the holder is null.
        /// </summary>
        public static SQLiteConnection _DB
        {
            get
            {
                return _dbConnectionHolder.Value;
            }
        }

        /// <summary>
        /// Initializes Db file
        /// </summary>
        /// <param name="path">path to Db file</param>
        public static void InitDatabase(string path)
        {
            // Connection setup, table creation and the timeout sit in one try, so any failure
            // among them ends the process with exit code -1 after printing the exception. Callers
            // therefore never continue with a half-initialized repository.
            try
            {
                // Only the factory is stored here; the file is opened by the first _DB read inside
                // CreateTables. Create with ReadWrite makes the file if it is missing. The final
                // true has sqlite-net store DateTime columns as ticks, which fixes how every
                // DateTime and DateTime? field below is written and read back.
                _dbConnectionHolder = new Lazy<SQLiteConnection>(() => new SQLiteConnection(path, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite, true));
                CreateTables();
                // Set after CreateTables, when the connection is already open. From here on, a
                // locked database makes a statement wait up to 2 seconds before it fails, and such
                // failures can then be retried by DbActionRetry.
                _DB.BusyTimeout = TimeSpan.FromSeconds(2);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// sqlite-net's CreateTable creates a missing table and, for an existing one, adds columns
        /// for new properties, so a new property needs no manual migration. Removed or renamed
        /// columns keep their old data in place. A new row type must also be added here, or its
        /// table never exists.
        /// </summary>
        private static void CreateTables()
        {
            _DB.CreateTable<LocalUserProfile>();
            _DB.CreateTable<LocalReview>();
            _DB.CreateTable<LocalUserReview>();
            _DB.CreateTable<LocalIssue>();
            _DB.CreateTable<LocalUserIssue>();
            _DB.CreateTable<LocalQuiz>();
            _DB.CreateTable<LocalQuizQuestion>();
            _DB.CreateTable<LocalQuizAnswer>();
            _DB.CreateTable<LocalUserQuizAnswer>();
            _DB.CreateTable<LocalNotification>();
            _DB.CreateTable<LocalCacheFile>();
            _DB.CreateTable<LocalLibraryJson>();
            _DB.CreateTable<LocalOfflineEvent>();
            _DB.CreateTable<LocalPushNotification>();
            // LocalTrackReview is declared outside MainRepository but is still created here and
            // exposed by LocalTrackReviews.
            _DB.CreateTable<LocalTrackReview>();
        }

        /// <summary>
        /// Runs dbAction up to 5 times, sleeping on the calling thread after each failure with a
        /// delay that doubles from 1 second: 1, 2, 4, 8 and 16 seconds. Any exception counts as a
        /// failure, not only a busy database, and the exceptions are discarded. The last attempt
        /// also sleeps before the loop ends, so a lasting error blocks for about 31 seconds, plus
        /// any busy waits, before false is returned.
        /// </summary>
        private static bool DbActionRetry(Action dbAction)
        {
            int delay = 1000;
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    dbAction();
                    return true;
                }
                catch (Exception)
                {
                    Thread.Sleep(delay);
                    delay *= 2;
                }
            }

            return false;
        }

        /// <summary>
        /// Inserts object in db, retrying up to 5 times, otherwise returns false
        /// </summary>
        /// <param name="obj"></param>
        public static bool InsertRetry(object obj)
        {
            // Insert picks the table from obj's runtime type, so obj must be one of the mapped row
            // types. For AutoIncrement keys, sqlite-net writes the new id back into obj. For types
            // whose id is a plain PrimaryKey, an id that already exists fails on every attempt and
            // ends in false after the full backoff.
            return DbActionRetry(() => _DB.Insert(obj));
        }

        /// <summary>
        /// Updates object in Db, retrying up to 5 times, otherwise returns false
        /// </summary>
        /// <param name="obj"></param>
        public static bool UpdateRetry(object obj)
        {
            // Update finds the row by obj's primary key, so id must already be set. If no row has
            // that id, Update affects nothing without throwing, so this still returns true.
            return DbActionRetry(() => _DB.Update(obj));
        }
        #endregion variebles

        /// <summary>
        /// One row per stored profile, with its id generated by SQLite on insert. Columns are named
        /// by the Column attributes, so renaming a property keeps its stored column, while changing
        /// a Column name starts a new, empty column.
        /// </summary>
        [Table("[user-profile]")]
        public class LocalUserProfile
        {
            /// <summary>
            /// Names checked by IsLocalField. Nothing ties this set to the properties below, so
            /// adding a local column means adding its name here as well.
            /// </summary>
            private static readonly HashSet<string> localFields = new HashSet<string> { "id", "is_dark_theme", "is_notifications_enabled", "custom_font_size", "categories", "is_old_review_opened", "is_highlights_popup_shown", "is_listen_on_the_go_popup_shown","is_quiz_section_opened","is_for_you_opened","ios_subscription","ios_subscription_expired","ios_subscription_id","ios_subscription_started","critical_version_ios","critical_version_android", "is_debug_mode_enabled", "is_ipad_notification_shown", "free_review_study_title", "free_review_last_updated", "next_free_review_study_title", "last_issue_number_local", "is_mark_as_read_review_popup_shown", "is_audio_achievements_popup_shown", "profile_picture", "profile_picture_name", "reviews_read", "asked_for_feedback_time", "is_auto_notification_test", "highlights_categories_sorted_za", "highlights_list_sorted_oldest", "push_notifications_segment", "push_notifications_device_token", "latest_podcast", "remaining_free_reviews" };
            [PrimaryKey, AutoIncrement, Column("id")]
            public int id { get; set; }// key
            [Column("first_name")]
            public string first_name { get; set; }
            [Column("last_name")]
            public string last_name { get; set; }
            [Column("email")]
            public string email { get; set; }
            [Column("password")]
            public string password { get; set; }
            [Column("last_login")]
            public DateTime? last_login { get; set; }
            [Column("is_logged_in")]
            public bool is_logged_in { get; set; }
            [Column("is_library_loaded")]
            public bool is_library_loaded { get; set; }
            [Column("account_id")]
            public string account_id { get; set; }
            [Column("occupation")]
            public string occupation { get; set; }
            [Column("status")]
            public string status { get; set; }
            [Column("location")]
            public string location { get; set; }
            [Column("membership_plan")]
            public string membership_plan { get; set; }
            [Column("user_type")]
            public string user_type { get; set; }
            [Column("last_payment_date")]
            public string last_payment_date { get; set; }
            [Column("referral_link")]
            public string referral_link { get; set; }
            [Column("image_url")]
            public string image_url { get; set; }
            [Column("image_path")]
            public string image_path { get; set; } //local
            /// <summary>
            /// Stored in column notifications_enabled, while the property and the localFields entry
            /// are both named is_notifications_enabled.
            /// </summary>
            [Column("notifications_enabled")]
            public bool is_notifications_enabled { get; set; } //local
            [Column("token")]

            public string token { get; set; }

            [Column("token_expired")]
            public DateTime? token_expired { get; set; }
            [Column("custom_font_size")]
            public double? custom_font_size { get; set; }//local
            [Column("is_dark_theme")]
            public bool? is_dark_theme { get; set; }//local
            [Column("is_quiz_section_opened")]
            public bool? is_quiz_section_opened { get; set; }//local
            [Column("is_old_review_opened")]
            public bool? is_old_review_opened { get; set; }//local
            [Column("is_highlights_popup_shown")]
            public bool? is_highlights_popup_shown { get; set; }//local
            [Column("is_listen_on_the_go_popup_shown")]
            public bool? is_listen_on_the_go_popup_shown { get; set; }//local
            [Column("is_for_you_opened")]
            public bool? is_for_you_opened { get; set; }//local
            [Column("ios_subscription")]
            public string ios_subscription { get; set; }//local
            [Column("ios_subscription_expired")]
            public DateTime? ios_subscription_expired { get; set; }//local
            [Column("ios_subscription_id")]
            public string ios_subscription_id { get; set; }//local
            [Column("ios_subscription_started")]
            public bool ios_subscription_started { get; set; }//local
            [Column("critical_version_ios")]
            public string critical_version_ios { get; set; }//local
            [Column("critical_version_android")]
            public string critical_version_android { get; set; }//local
            [Column("is_debug_mode_enabled")]
            public bool is_debug_mode_enabled { get; set; }//local
            [Column("is_ipad_notification_shown")]
            public bool is_ipad_notification_shown { get; set; }//local
            [Column("free_review_study_title")]
            public string free_review_study_title { get; set; }//local
            [Column("free_review_last_updated")]
            public DateTime? free_review_last_updated { get; set; }//local
            [Column("next_free_review_study_title")]
            public string next_free_review_study_title { get; set; }//local
            [Column("last_issue_number")]
            public string last_issue_number { get; set; }
            [Column("last_issue_number_local")]
            public string last_issue_number_local { get; set; }//local
            [Column("is_registered_on_device")]
            public bool is_registered_on_device { get; set; }//local
            [Column("is_mark_as_read_review_popup_shown")]
            public bool? is_mark_as_read_review_popup_shown { get; set; }//local
            [Column("is_audio_achievements_popup_shown")]
            public bool? is_audio_achievements_popup_shown { get; set; }//local
            [Column("categories")]
            public string categories { get; set; } //local
            [Column("profile_picture")]
            public string profile_picture { get; set; } //local
            [Column("profile_picture_name")]
            public string profile_picture_name { get; set; } //local
            [Column("reviews_read")]
            public int reviews_read { get; set; } //local
            [Column("asked_for_feedback_time")]
            public DateTime? asked_for_feedback_time { get; set; } //local
            [Column("is_auto_notification_test")]
            public bool is_auto_notification_test { get; set; } //local
            [Column("highlights_categories_sorted_za")]
            public bool highlights_categories_sorted_za { get; set; } //local
            [Column("highlights_list_sorted_oldest")]
            public bool highlights_list_sorted_oldest { get; set; } //local
            [Column("push_notifications_segment")]
            public string push_notifications_segment { get; set; } //local
            [Column("push_notifications_device_token")]
            public string push_notifications_device_token { get; set; } //local
            [Column("latest_podcast")]
            public string latest_podcast { get; set; } //local
            [Column("remaining_free_reviews")]
            public int remaining_free_reviews { get; set; } //local

            [Column("referral_expiry")]
            public DateTime? referral_expiry { get; set; }

            /// <summary>
            /// True only for an exact, case-sensitive match against localFields, since the set uses
            /// the default string comparer. A null name returns false.
            /// </summary>
            public static bool IsLocalField(string name) { 
                return localFields.Contains(name);
            }

            /// <summary>
            /// Splits the comma-separated categories column and trims and lowercases each entry,
            /// and a null column gives an empty list. For example, " Art, Science " becomes [art,
            /// science]. An empty string gives a list with one empty entry, because Split always
            /// returns at least one element.
            /// </summary>
            public List<string> GetCategories()
            {
                return categories?.Split(',')
                    .Select(c => c.Trim().ToLower())
                    .ToList()
                    ?? new List<string>();
            }

            /// <summary>
            /// Copies only the fields that UserProfile carries here. occupation becomes job_title,
            /// and categories is lowercased as one string, with null sent as an empty string.
            /// Token, email, login and subscription fields are not copied.
            /// </summary>
            public UserProfile AsUserProfile()
            {
                return new UserProfile
                {
                    first_name = first_name,
                    last_name = last_name,
                    job_title = occupation,
                    location = location,
                    notifications_enabled = is_notifications_enabled,
                    interest_categories = categories?.ToLower() ?? "",
                    profile_picture = profile_picture,
                    profile_picture_name = profile_picture_name,
                };
            }
        }

        /// <summary>
        /// Review rows keep the id given by the caller, since there is no AutoIncrement. Inserting
        /// an id that already exists fails with a constraint error rather than replacing the row.
        /// </summary>
        [Table("review")]
        public class LocalReview
        {
            [PrimaryKey]
            public int id { get; set; }// key
            public string title { get; set; }
            public string author { get; set; }
            public string study_title { get; set; }
            public string categories { get; set; }
            public string tags { get; set; }
            public int issue_connected_id { get; set; }
            public DateTime? published_date { get; set; }
            public string md_url { get; set; } //path to file
            public string audio_url { get; set; } //path to file
            public string small_image_url { get; set; } //path to file
            public string header_image_url { get; set; } //path to file
            public string audio_image_url { get; set; } //path to file
        }

        /// <summary>
        /// Per-user state for one review. review_id and user_id match LocalReview.id and
        /// LocalUserProfile.id only through the values callers store, because no constraint is
        /// declared. The nullable flags let a never-set state (null) be told apart from false.
        /// </summary>
        [Table("user-review")]
        public class LocalUserReview
        {
            [PrimaryKey, AutoIncrement]
            public int id { get; set; }// key

            public int review_id { get; set; } // foreign key
            public int user_id { get; set; } // foreign key

            public bool? is_favorite { get; set; }
            public bool? is_text_downloaded { get; set; }
            public bool? is_audio_downloaded { get; set; }
        }

        /// <summary>
        /// Issue rows, like reviews, take their id from the caller. connected_reviews is a single
        /// text column rather than a separate link table.
        /// </summary>
        [Table("issue")]
        public class LocalIssue
        {
            [PrimaryKey]
            public int id { get; set; }// key
            public string title { get; set; }
            public string issue_date { get; set; }
            public int issue_number { get; set; }
            public DateTime? published_date { get; set; }
            public string overview_content { get; set; }

            public int audio_id { get; set; }
            public string audio_title { get; set; }
            public string audio_url { get; set; } //path to file

            public string small_image_url { get; set; } //path to file
            public string header_image_url { get; set; } //path to file
            public string connected_reviews { get; set; }
        }

        /// <summary>
        /// Per-user state for one issue, with the same layout as LocalUserReview plus
        /// is_quiz_passed. Null flags again mean never set.
        /// </summary>
        [Table("user-issue")]
        public class LocalUserIssue
        {
            [PrimaryKey, AutoIncrement]
            public int id { get; set; } // key

            public int issue_id { get; set; } // foreign key
            public int user_id { get; set; } // foreign key

            public bool? is_favorite { get; set; }
            public bool? is_text_downloaded { get; set; }
            public bool? is_audio_downloaded { get; set; }
            public bool? is_quiz_passed { get; set; }
        }

        /// <summary>
        /// Keyed by the id supplied by the caller and tied to an issue through issue_id, with
        /// issue_date copied onto the row.
        /// </summary>
        [Table("quiz")]
        public class LocalQuiz
        {
            [PrimaryKey]
            public int id { get; set; }// key

            public int issue_id { get; set; } // foreign key
            public string issue_date { get; set; }
            public string quiz_title { get; set; }
        }

        /// <summary>
        /// Each question points both to its quiz and to the review it asks about.
        /// review_study_title and review_author are copied onto the row, which lets a question be
        /// shown without reading the review.
        /// </summary>
        [Table("quiz-question")]
        public class LocalQuizQuestion
        {
            [PrimaryKey]
            public int id { get; set; }// key
            public int quiz_id { get; set; } // foreign key
            public int review_id { get; set; } // foreign key
            public string review_study_title { get; set; }
            public string review_author { get; set; }
            public int correct_answer { get; set; } // remote answer id
            public string question_title { get; set; }
        }

        /// <summary>
        /// Answer ids are generated on insert, and quiz_question_id ties each answer to
        /// LocalQuizQuestion.id.
        /// </summary>
        [Table("quiz-answer")]
        public class LocalQuizAnswer
        {
            [PrimaryKey, AutoIncrement]
            public int id { get; set; }// key
            public int quiz_question_id { get; set; } // foreign key
            public string answer_title { get; set; }
        }

        /// <summary>
        /// Records the answer a user picked for a question, joining question, answer and user by
        /// id. answer_status is free text whose values come from the callers.
        /// </summary>
        [Table("user-quiz-answer")]
        public class LocalUserQuizAnswer
        {
            [PrimaryKey, AutoIncrement]
            public int id { get; set; } // key
            public int quiz_question_id { get; set; } // foreign key
            public int quiz_answer_id { get; set; } // foreign key
            public int user_id { get; set; } // foreign key
            public string answer_status { get; set; }
        }

        /// <summary>
        /// id is generated locally, while remote_notification_id keeps the separate id the row was
        /// stored with. issue_id is nullable, so notifications without an issue leave it empty.
        /// </summary>
        [Table("notification")]
        public class LocalNotification
        {
            [PrimaryKey, AutoIncrement]
            public int id { get; set; }// key
            public int remote_notification_id { get; set; }
            public string type { get; set; }
            public string text { get; set; }
            public int? issue_id { get; set; }
            public string url { get; set; }
            public bool is_new { get; set; }
            public DateTime? published_date { get; set; }
        }

        /// <summary>
        /// Maps a url to a stored file_path. type holds strings such as the Image, Audio and Text
        /// constants, but the column itself accepts any string.
        /// </summary>
        [Table("[local-cache-file]")]
        public class LocalCacheFile
        {
            public const string Image = "image";
            public const string Audio = "audio";
            public const string Text = "text";

            [PrimaryKey, AutoIncrement]
            public int id { get; set; }// key
            public string type { get; set; }
            /// <summary>
            /// Indexed gives url its own index, so lookups by url avoid scanning the whole table.
            /// The index is not unique, so the same url can appear in more than one row.
            /// </summary>
            [Indexed]
            public string url { get; set; }
            public bool is_downloaded_by_user { get; set; }
            public int? related_content_id { get; set; }
            public string file_path { get; set; } //path to file
        }


        /// <summary>
        /// Keeps the library sections as raw JSON text, one column each, together with user_email
        /// and updated_time. updated_time is not nullable, so a row saved without setting it stores
        /// DateTime.MinValue.
        /// </summary>
        [Table("[local-library-json]")]
        public class LocalLibraryJson
        {
            [PrimaryKey, AutoIncrement]
            public int id { get; set; }// key
            public string issues_json { get; set; }
            public string reviews_json { get; set; }
            public string podcasts_json { get; set; }
            public string highlights_json { get; set; }
            public DateTime updated_time { get; set; }
            public string user_email { get; set; }
        }

        /// <summary>
        /// Each row records one action: type holds a string such as the constants below, and
        /// key_data holds the value it applies to. AutoIncrement ids only grow, so sorting by id
        /// gives the order in which rows were inserted.
        /// </summary>
        [Table("[offline-event]")]
        public class LocalOfflineEvent
        {
            public const string Favorite = "favorite";
            public const string Unfavorite = "unfavorite";
            public const string Read = "read";
            public const string Unread = "unread";

            public const string SubscribedYearly = "subscribed_yearly";
            public const string SubscribedMonthly = "subscribed_monthly";

            [PrimaryKey, AutoIncrement]
            public int id { get; set; }// key
            public string type { get; set; }
            public string key_data { get; set; }
        }

        /// <summary>
        /// type holds a string such as the constants below and decides which optional fields apply.
        /// free_review_title is noted for FreeReview rows and new_issue_id for NewIssue rows, and
        /// other rows can leave them null. local_id is a separate int from the generated id.
        /// </summary>
        [Table("[local-push-notification]")]
        public class LocalPushNotification
        {
            public const string FreeReview = "free_review";
            public const string NewIssue = "new_issue";
            public const string TrialStarted = "trial_started";

            [PrimaryKey, AutoIncrement]
            public int id { get; set; }// key
            public string title { get; set; }
            public string text { get; set; }
            public string type { get; set; }
            public int local_id { get; set; }
            public DateTime? created_time { get; set; }
            public DateTime? scheduled_time { get; set; }
            public bool is_shown { get; set; }

            //FreeReview fields
            public string free_review_title { get; set; }

            //NewIssue fields
            public int? new_issue_id { get; set; }
        }
        #region properties

        /// <summary>
        /// Each read returns a new TableQuery. sqlite-net runs no SQL until the query is enumerated
        /// or a method such as ToList, Count or FirstOrDefault is called, so chained Where filters
        /// become part of the SQL instead of running in memory.
        /// </summary>
        public static TableQuery<LocalUserProfile> LocalUserProfiles
        {
            get
            {
                return _DB.Table<LocalUserProfile>();
            }
        }

        public static TableQuery<LocalReview> LocalReviews
        {
            get
            {
                return _DB.Table<LocalReview>();
            }
        }

        public static TableQuery<LocalUserReview> LocalUserReviews
        {
            get
            {
                return _DB.Table<LocalUserReview>();
            }
        }

        public static TableQuery<LocalIssue> LocalIssues
        {
            get
            {
                return _DB.Table<LocalIssue>();
            }
        }

        public static TableQuery<LocalUserIssue> LocalUserIssues
        {
            get
            {
                return _DB.Table<LocalUserIssue>();
            }
        }

        public static TableQuery<LocalQuiz> LocalQuizzes
        {
            get
            {
                return _DB.Table<LocalQuiz>();
            }
        }

        public static TableQuery<LocalQuizQuestion> LocalQuizQuestions
        {
            get
            {
                return _DB.Table<LocalQuizQuestion>();
            }
        }

        public static TableQuery<LocalQuizAnswer> LocalQuizAnswers
        {
            get
            {
                return _DB.Table<LocalQuizAnswer>();
            }
        }

        public static TableQuery<LocalUserQuizAnswer> LocalUserQuizAnswers
        {
            get
            {
                return _DB.Table<LocalUserQuizAnswer>();
            }
        }

        public static TableQuery<LocalNotification> Notifications
        {
            get
            {
                return _DB.Table<LocalNotification>();
            }
        }

        public static TableQuery<LocalCacheFile> CacheFiles
        {
            get
            {
                return _DB.Table<LocalCacheFile>();
            }
        }

        public static TableQuery<LocalLibraryJson> LibraryAsJson
        {
            get
            {
                return _DB.Table<LocalLibraryJson>();
            }
        }

        public static TableQuery<LocalOfflineEvent> LocalOfflineEvents
        {
            get
            {
                return _DB.Table<LocalOfflineEvent>();
            }
        }

        public static TableQuery<LocalPushNotification> LocalPushNotifications
        {
            get
            {
                return _DB.Table<LocalPushNotification>();
            }
        }

        /// <summary>
        /// Exposes the namespace-level LocalTrackReview type through the same shared connection as
        /// the nested row types.
        /// </summary>
        public static TableQuery<LocalTrackReview> LocalTrackReviews
        {
            get
            {
                return _DB.Table<LocalTrackReview>();
            }
        }

        #endregion properties
    }

    /// <summary>
    /// One row per tracked review, holding review_id, a copy of review_title, read_count and
    /// date_time_read. It is declared at namespace level rather than inside MainRepository, so code
    /// refers to it without the MainRepository prefix, yet its table is created and queried through
    /// MainRepository.
    /// </summary>
    [Table("[local-track-review]")]
    public class LocalTrackReview
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }// key
        public string review_title { get; set; }
        public int review_id { get; set; }
        public DateTime? date_time_read { get; set; }
        public int read_count { get; set; }
    }
}
