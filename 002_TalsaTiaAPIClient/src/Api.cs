/*
 * Wraps a REST backend for reviews, issues, quizzes, podcasts and related data behind one shared
 * client that stores the base URL and the bearer token. Auth or Register sets Token, and later
 * calls copy it into an Authorization header, so a login must come before them. Most reads go
 * through DoApiCall, which blocks and unblocks an optional view and sends the request. On failure
 * DoApiCall either sends a 401 to GotoLogin or passes the parsed error body to ShowError, and most
 * writes build their requests directly but report failures the same way. The paged fetchers keep
 * requesting pages until one fails or comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using RestSharp;

namespace TalsaTia.APIClient
{
    public class Api: IApiEngine
    {
		/// <summary>
		/// Prefix written into a response's message when the JSON body cannot be parsed, followed
		/// by a newline and the exception text, so the message can be recognised as a parse
		/// failure.
		/// </summary>
		public static readonly string SerializationErrorMarker = "<serialization error>";

		/// <summary>
		/// Process-wide shared instance built with the environment-provided or default base URL.
		/// </summary>
		public static Api Instance { get; } = new Api();

        /// <summary>
        /// Bound to one base URL; SetBaseUrl replaces it.
        /// </summary>
        RestClient client = null;
        /// <summary>
        /// Assigning this directly does not rebuild client, so requests keep going to the old
        /// address; change the address through SetBaseUrl.
        /// </summary>
        public string BaseUrl { get; set; }
        /// <summary>
        /// Null until Auth or Register succeeds; both reset it to null before sending, so a failed
        /// login leaves no earlier token behind.
        /// </summary>
        public string Token { get; set; } = null;

		/// <summary>
		/// True only when the shared instance's base URL contains "azurewebsites"; a null instance
		/// or BaseUrl gives false through the null-conditional chain.
		/// </summary>
		public static bool IsAzureTestApi => Instance?.BaseUrl?.Contains("azurewebsites") == true;

		/// <summary>
		/// The UI hooks default to no-ops so the client can run before a host assigns real
		/// handlers; ShowError may receive null when an error body holds no response object.
		/// </summary>
		public Action BlockUI = () => {};
        public Action UnblockUI = () => {};
        public Action<IPNResponseObject> ShowError = (o) => {};
        public Action GotoLogin = () => {};

        public Api()
        {
			// The TALSATIA_API_URL environment variable, when set, overrides the built-in default
			// address.
			BaseUrl = Environment.GetEnvironmentVariable("TALSATIA_API_URL") ?? "https://www.clinicreviews.example/wp-json/clinicreviews/v1";
			client = new RestClient(BaseUrl);
		}

		public void SetBaseUrl(string baseUrl)
		{
			// The client is rebuilt so the next request uses the new address.
			client = new RestClient(baseUrl);
			BaseUrl = baseUrl;
		}

		#region inner helpers
		/// <summary>
		/// When parsing throws, the pre-built new T() is returned instead, and if it is an
		/// IPNResponseObject its message carries the error, so ShowError still has something to
		/// show. A JsonException gives SerializationErrorMarker, a newline and the exception text;
		/// any other exception gives errorMessage, " - " and the exception message, e.g. "Update
		/// review state error - ...".
		/// </summary>
		private T SafeDeserialize<T>(IRestResponse response, string errorMessage = "Unexpected serialization error")
		where T : class, new()
		{
			var result = new T();

			try
			{
				result = JsonConvert.DeserializeObject<T>(response.Content);
			}
			catch (JsonException ex)
			{
				if (result is IPNResponseObject responseObject)
				{
					responseObject.message = SerializationErrorMarker + Environment.NewLine + ex;
				}
			}
			catch (Exception ex)
			{
				if (result is IPNResponseObject responseObject)
				{
					responseObject.message = $"{errorMessage} - {ex.Message}";
				}
			}

			return result;
		}

		/// <summary>
		/// Returns true only for an HTTP 401, after calling GotoLogin; a null response and every
		/// other status return false with no side effect.
		/// </summary>
		private bool CheckUnauthorizedError(IRestResponse response)
		{
			if (response == null)
			{
				return false;
			}

			if (response.StatusCode == HttpStatusCode.Unauthorized)
			{
				GotoLogin();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Shared GET/POST path: adds the bearer token and query parameters, and returns null on
		/// any HTTP failure after reporting it. The view is unblocked on failure as well as on
		/// success.
		/// </summary>
		private T DoApiCall<T>(string endpoint, IUIBridge view = null, Method method = Method.GET
		                       , params (string name, object value)[] qparams)
		where T : class, new()
		{
			view?.BlockContent();

			var request = new RestRequest(endpoint, method);
			request.AddHeader("Authorization", "Bearer " + Token);

			if (qparams != null)
			{
				// Each value is turned into text with ToString, so no value may be null; e.g.
				// ("page", 2) becomes page=2 on the query string.
				foreach (var (name, value) in qparams)
				{
					request.AddQueryParameter(name, value.ToString());
				}
			}

			var response = client.Execute(request);

			if (!response.IsSuccessful)
			{
				// Released before error handling, so the view is not left blocked behind the error
				// popup or the login redirect.
				view?.UnblockContent();

				// The error body is parsed into the same type T that a successful call would
				// return.
				var responseObject = SafeDeserialize<T>(response, "Unable to serialize data from " + endpoint);

				var ipnResponse = responseObject as IPNResponseObject;
				
				if (ipnResponse == null)
				{
					// When T is a collection, its first element stands in as the error object; it
					// stays null if T is neither kind.
					ipnResponse = (responseObject as IEnumerable<IPNResponseObject>)?.FirstOrDefault();					
				}				
				
				// A 401 goes to login instead of the popup, so ShowError is skipped.
				if (CheckUnauthorizedError(response))
				{
					return null;
				}

				// Any other failure calls ShowError, possibly with null, and the caller gets null
				// rather than a partly filled object.
				ShowError(ipnResponse);
				return null;
			}

			var result = SafeDeserialize<T>(response, "Unable to serialize data from " + endpoint);

			view?.UnblockContent();

            return result;
		}
		#endregion

		#region login/logout/register/profile

		/// <summary>
		/// Posts the credentials with no Authorization header. On success it stores data.token for
		/// later calls and returns the parsed response; on failure it shows the parsed error and
		/// returns null. A 401 here shows the error rather than going to login.
		/// </summary>
		public async Task<LoginResponseObject> Auth(string email, string password, IUIBridge view = null)
		{
			view?.BlockContent();

			Token = null;

			var request = new RestRequest("auth/login", Method.POST);
			request.AddJsonBody(new LoginBody { email = email, password = password });

			var response = await client.ExecuteAsync(request);
					
			var result = SafeDeserialize<LoginResponseObject>(response, "Unexpected serialization error");

			// Released before the success check, so the view is unblocked on both paths.
			view?.UnblockContent();

            if (!response.IsSuccessful)
			{
				ShowError(result);
				return null;
			}

			// The token is stored only after a successful response, so later calls are sent as
			// this user.
			Token = result.data.token;

            return result;

		}

        /// <summary>
        /// Same flow as Auth against auth/register; email and password also fill the confirm
        /// fields, so the server's confirmation check always matches.
        /// </summary>
        public async Task<LoginResponseObject> Register(string email, string password, string firstName
		                                                , string lastName, IUIBridge view = null)
		{
            view?.BlockContent();

            Token = null;

			var request = new RestRequest("auth/register", Method.POST);
			request.AddJsonBody(new RegisterBody {
				email = email, confirm_email = email,
                password = password, confirm_password = password,
                first_name = firstName, last_name = lastName
			});

			var response = await client.ExecuteAsync(request);
						
			var result = SafeDeserialize<LoginResponseObject>(response, "Unexpected serialization error");

            view?.UnblockContent();

            if (!response.IsSuccessful)
			{
				ShowError(result);
				return null;
			}

			Token = result.data.token;

            return result;
        }

		/// <summary>
		/// DoApiCall reports HTTP failures itself and returns null, which is not checked here, so
		/// false comes only from an exception thrown while sending. Token is not cleared.
		/// </summary>
		public bool Logout()
		{
			try
            {
				DoApiCall<SingleResponseObject>("auth/logout", null, Method.POST);
			}
			catch (Exception ex)
			{
				return false;
			}

			return true;
        }

        /// <summary>
        /// Sends the certificate fields as query parameters on a POST, then sends the same data as
        /// feedback whether or not that request worked; the return value reflects only the
        /// certificate request.
        /// </summary>
        public bool SendQuizCertificate(int quiz_id, string first_name, string last_name
			, string email, string pnid)
		{
			// For quiz 7, user U with pnid P, this gives "#CERTIFICATE DATA for USER: U (P)"
			// followed by quiz_id=7, first_name=... and last_name=... lines.
			string BuildFeedback()
			{
				StringBuilder feedback = new StringBuilder();

				feedback.AppendLine($"#CERTIFICATE DATA for USER: {email} ({pnid})");
				feedback.AppendLine($"quiz_id={quiz_id}");
				feedback.AppendLine($"first_name={first_name}");
				feedback.AppendLine($"last_name={last_name}");

				return feedback.ToString();
			}

			// email and pnid are used only in the feedback text, not in this request.
			var result = DoApiCall<SingleResponseObject>("quizzes/send-certificate", null, Method.POST
			                                             , ("quiz_id", quiz_id), ("first_name", first_name)
			                                             , ("last_name", last_name));

			var feedback = BuildFeedback();
			SendFeedback(feedback);

            return result != null;
		}

		#endregion

        #region review / issue state
        /// <summary>
        /// Puts the four flags into the URL query; bool.ToString gives "True"/"False", hence the
        /// lowercasing to "true"/"false". With showPopupError false a failure is silent: neither
        /// ShowError nor the 401 redirect runs, and only false comes back.
        /// </summary>
        public async Task<bool> UpdateReviewState(int reviewId, bool isFavorite, bool isTextDownloaded
		                                          , bool isAudioDownloaded, bool isRead, bool showPopupError = true)
		{
			var favoritesString = isFavorite.ToString().ToLower();
			var textString = isTextDownloaded.ToString().ToLower();
			var audioString = isAudioDownloaded.ToString().ToLower();
			var readString = isRead.ToString().ToLower();

			var request = new RestRequest(string.Format("reviews/{0}?is_favorite={1}&is_text_downloaded={2}&is_audio_downloaded={3}&is_read={4}", reviewId
			                                            , favoritesString, textString, audioString, readString), Method.PUT);
			request.AddHeader("Authorization", "Bearer " + Token);
			request.AddHeader("Cache-Control", "no-cache");
			var response = await client.ExecuteAsync(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Update review state error");

			// Unlike DoApiCall, the popup comes before the 401 check, so an expired session shows
			// the error and then goes to login.
			if (!response.IsSuccessful && showPopupError)
			{
				ShowError(result);
				CheckUnauthorizedError(response);
			}

			return response.IsSuccessful;
        }

        /// <summary>
        /// Same pattern as UpdateReviewState for an issue's text and audio flags, except that
        /// failures are always reported.
        /// </summary>
        public async Task<bool> UpdateIssueState(int issueId, bool isTextDownloaded, bool isAudioDownloaded
		                                         , bool isQuizPassed = false)
		{
			var textString = isTextDownloaded.ToString().ToLower();
			var audioString = isAudioDownloaded.ToString().ToLower();

			var request = new RestRequest(String.Format("issues/{0}?is_text_downloaded={1}&is_audio_downloaded={2}"
			                                            , issueId, textString, audioString), Method.PUT);
			request.AddHeader("Authorization", "Bearer " + Token);
			var response = await client.ExecuteAsync(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");

			if (!response.IsSuccessful)
			{
				ShowError(result);
				CheckUnauthorizedError(response);
			}

			return response.IsSuccessful;
		}
        #endregion

        #region profile

		/// <summary>
		/// Fetches the signed-in user through the shared GET path; returns null on any HTTP
		/// failure.
		/// </summary>
		public LoginResponseObject GetProfile(IUIBridge view = null)
		{
			return DoApiCall<LoginResponseObject>("user/me", view);
		}

		/// <summary>
		/// Sends the profile as a PATCH and returns true on success. It returns false after an HTTP
		/// failure, once the error is shown and a 401 handled, and also on any exception, where
		/// nothing is shown.
		/// </summary>
		public bool UpdateProfile(UserProfile userProfile, IUIBridge view = null)
		{
			// Fills blank fields with placeholders ("Your", "Name", "NA") on the caller's own
			// object, so the caller sees the changed values afterwards.
			void EnsureProfileFilled()
			{
				if (string.IsNullOrWhiteSpace(userProfile.first_name))
				{
					userProfile.first_name = "Your";
				}

                if (string.IsNullOrWhiteSpace(userProfile.last_name))
				{
					userProfile.last_name = "Name";
				}

				if (string.IsNullOrWhiteSpace(userProfile.location))
				{
					userProfile.location = "NA";
				}

				if (string.IsNullOrWhiteSpace(userProfile.job_title))
				{
					userProfile.job_title = "NA";
				}

				if (string.IsNullOrWhiteSpace(userProfile.interest_categories))
				{
					userProfile.interest_categories = "NA";
				}
			}

			try
			{
				// A missing notifications setting is sent as false, and the value goes out as the
				// string "true" or "false", not a JSON boolean.
				var profileNotification = userProfile.notifications_enabled ?? default(bool);

				var request = new RestRequest("user/me", Method.PATCH);
				request.AddHeader("Authorization", "Bearer " + Token);
				EnsureProfileFilled();
				request.AddJsonBody(new
				{

					first_name = userProfile.first_name,
					last_name = userProfile.last_name,
					location = userProfile.location,
					job_title = userProfile.job_title,
					notifications_enabled = profileNotification.ToString().ToLower(),

					interest_categories = userProfile.interest_categories,
					profile_picture = userProfile.profile_picture,
					profile_picture_name = userProfile.profile_picture_name
				});

				var response = client.Execute(request);
				if (!response.IsSuccessful)
				{
					var responseObject = new SingleResponseObject();
					responseObject = SafeDeserialize<SingleResponseObject>(response
					                           , "Unexpected serialization error");
					ShowError(responseObject);
					CheckUnauthorizedError(response);
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}
		#endregion

		#region fetching reviews

        /// <summary>
        /// Any exception becomes an empty object rather than null, which GetReviews treats as an
        /// empty page and stops on.
        /// </summary>
        private ReviewResponseObject GetReviewPage(int page, IUIBridge view = null)
		{
			try
			{
				return DoApiCall<ReviewResponseObject>("reviews", view
				                                       , Method.GET, ("page", page));
			}
			catch (Exception ex)
			{
				return new ReviewResponseObject();
			}
		}

		/// <summary>
		/// Requests pages 1, 2, 3 and so on, appending their reviews until a page fails (null) or
		/// has none; two full pages and an empty third mean three requests. Each page blocks and
		/// unblocks the view separately.
		/// </summary>
		public ReviewResponseObject GetReviews(IUIBridge view = null)
		{
			ReviewResponseObject result = new ReviewResponseObject();
			
			var pageNumber = 1;


			while (true)
			{
				ReviewResponseObject response = GetReviewPage(pageNumber++, view);
				if(response == null)
				{
					break;
				}

				if(!(response.data?.reviews?.Count > 0))
				{
					break;
				}

				result.data.reviews.AddRange(response.data.reviews);
			}

			return result;
		}
        #endregion

        #region fetching issues

		/// <summary>
		/// UnauthorizedAccessException is rethrown to the caller; other exceptions give an empty
		/// object, which ends the loop in GetIssues.
		/// </summary>
		private IssueResponseObject GetIssuePage(int page, IUIBridge view = null)
		{
			try
			{			
				return DoApiCall<IssueResponseObject>("issues", view, Method.GET
				                                      , ("page", page));
			}
			catch (UnauthorizedAccessException ex)
			{
				throw;
			}
			catch (Exception ex)
			{
				return new IssueResponseObject();
			}
		}

		/// <summary>
		/// Same paging loop as GetReviews, over the issues endpoint.
		/// </summary>
		public IssueResponseObject GetIssues(IUIBridge view = null)
		{
			IssueResponseObject result = new IssueResponseObject();

			var pageNumber = 1;
			while (true)
			{
				IssueResponseObject response = GetIssuePage(pageNumber++, view);
				if (response == null)
				{
					break;
				}
				if (!(response.data?.issues?.Count > 0))
				{
					break;
				}

				result.data.issues.AddRange(response.data.issues);
			}

            return result;
		}

		/// <summary>
		/// Asks for the issue one past the given number, e.g. 41 queries ids=42; true only when at
		/// least one issue comes back, false on failure or an empty list.
		/// </summary>
		public bool IsNewIssueAvailable(int lastIssueNumber)
		{
			var result = DoApiCall<IssueResponseObject>("issues", null, Method.GET
			                                            , ("ids", lastIssueNumber + 1));

			return result?.data?.issues?.Any() == true;
		}
        #endregion

        #region quiz
        /// <summary>
        /// Silences errors by swapping ShowError for a no-op during the call, and finally restores
        /// the original handler even if the call throws. While swapped, other callers of this
        /// shared instance get no popups either. A 401 still goes to login, since that path never
        /// calls ShowError.
        /// </summary>
        public QuizResponseObject GetQuiz(int quizId, IUIBridge view = null)
		{
			var tmp = ShowError;

			try
			{
				ShowError = (o) => {};
				var result = DoApiCall<QuizResponseObject>(string.Format("quizzes/{0}", quizId), view);

				return result;
			}
			catch
			{
				return null;
			}
			finally
			{
				ShowError = tmp;
			}
		}

		/// <summary>
		/// Serialises the answers with Json.NET and sends the text as the raw body; on failure it
		/// shows the error, handles 401 and returns false.
		/// </summary>
		public bool PostQuizResults(int quizId, UserQuizAnswersBody payload)
		{
			var request = new RestRequest(String.Format("quizzes/{0}", quizId), Method.POST);
			request.AddHeader("Authorization", "Bearer " + Token);

			var stringPayload = JsonConvert.SerializeObject(payload, Formatting.Indented);
			request.AddParameter("application/json", stringPayload, ParameterType.RequestBody);

			var response = client.Execute(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");

			if (!response.IsSuccessful)
			{
				ShowError(result);
				CheckUnauthorizedError(response);

				return false;
			}

			return true;
		}
        #endregion

        #region notifications
		/// <summary>
		/// Each given date becomes a yyyy-MM-dd query parameter and is left out when null. A failed
		/// call returns an empty list; a successful one returns data.notifications, which is null
		/// if the body has no data.
		/// </summary>
		public List<Notification> GetNotifications(IUIBridge view = null, DateTime? fromDate = null
		                                            , DateTime? toDate = null)
		{
			var parameters = new List<(string name, object value)>();
			if (fromDate != null)
			{
				parameters.Add(("from_date", fromDate.Value.ToString("yyyy-MM-dd")));
			}
			if (toDate != null)
			{
				parameters.Add(("to_date", toDate.Value.ToString("yyyy-MM-dd")));
			}

			var result = DoApiCall<NotificationsResponseObject>("notifications", view
			                                                    , Method.GET, parameters.ToArray());
			if (result == null)
			{
				return new List<Notification>();
			}

			return result.data?.notifications;
		}

		/// <summary>
		/// Sends the id and the read flag as strings in the JSON body; a failure is neither shown
		/// nor sent to login, only reported as false.
		/// </summary>
		public bool MarkNotificationRead(int notificationId)
		{
			var request = new RestRequest("notifications/read", Method.POST);
			request.AddHeader("Authorization", "Bearer " + Token);
			request.AddJsonBody(new NotificationBody
								{ 
									notification_id = notificationId.ToString(),
									read = "true",
                                 });

			var response = client.Execute(request);

			return response.IsSuccessful;
		}

		#endregion

        #region search
		/// <summary>
		/// Fetches one page of results; exceptions other than UnauthorizedAccessException become an
		/// empty result.
		/// </summary>
		public SearchResultsResponseObject SearchPage(string term, int page)
		{			
			try
			{
				var parameters = new List<(string name, object value)>();
				parameters.Add(("term", term));
				parameters.Add(("page", page));

				var result = DoApiCall<SearchResultsResponseObject>("search", null
				                                                    , Method.GET, parameters.ToArray());
				return result;
			}
			catch (UnauthorizedAccessException)
			{
				throw;
			}
			catch (Exception)
			{
				return new SearchResultsResponseObject();
			}
		}

		/// <summary>
		/// Collects at most nine pages (1 to 9). It stops early on a failed or empty page, or once
		/// the collected count reaches the server's found total; found 25 with 10 per page stops
		/// after page 3.
		/// </summary>
		public SearchResultsResponseObject SearchAll(string term)
		{
			var result = new SearchResultsResponseObject();

			for (var index = 1; index < 10; index++)
			{
				SearchResultsResponseObject response = SearchPage(term, index);
				if (response == null)
				{
					break;
				}
				if (!(response.data?.reviews?.Count > 0))
				{
					break;
				}

				result.data.reviews.AddRange(response.data.reviews);

				if (result.data.reviews.Count >= response.data.found) // number of items found for the term
				{
					break;
				}
			}

			return result;
		}
		#endregion

		/// <summary>
		/// The feedback text travels as a query parameter of the POST; true means the call
		/// succeeded.
		/// </summary>
		public bool SendFeedback(string feedback)
		{
			var result = DoApiCall<SingleResponseObject>("user/feedback", null, Method.POST
			                                             , ("feedback", feedback));

			return result != null;
        }

        #region subscription

		/// <summary>
		/// Posts to subscriptions/create, or to subscriptions/update/{subscription_id} when
		/// isUpdate is set. isShowError only controls the popup, and no 401 redirect happens here.
		/// </summary>
		bool CreateSubscription(NewSubscriptionBody subscription, bool isUpdate = false, bool isShowError = true)
		{
			var endpoint = isUpdate
				? "subscriptions/update/" + subscription.subscription_id
				: "subscriptions/create";
			
			var request = new RestRequest(endpoint, Method.POST);
			request.AddHeader("Authorization", "Bearer " + Token);

			var stringPayload = JsonConvert.SerializeObject(subscription, Formatting.Indented);
			request.AddParameter("application/json", stringPayload, ParameterType.RequestBody);

			var response = client.Execute(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");
			if (!response.IsSuccessful)
			{
				if (isShowError)
				{
					ShowError(result);
				}
				return false;
			}

			return true;
		}

		public bool UpdateSubscription(NewSubscriptionBody subscription, bool isShowError = true)
		{
			return CreateSubscription(subscription, true, isShowError);
		}

		/// <summary>
		/// Each attempt tries a silent create, then an update whose error shows only on the last
		/// attempt. After a failed attempt the calling thread sleeps two seconds, the last one
		/// included, so a full failure costs four requests and about four seconds.
		/// </summary>
		public bool CreateOrUpdateSubscription(NewSubscriptionBody subscription)
		{
			const int MAX_ATTEMPTS = 2;
			int delay = 2000; // 2 sec

			for (int attempt = 0; attempt < MAX_ATTEMPTS; attempt++)
			{
				if (CreateSubscription(subscription, false, false)) // try to create, just silently
				{
					return true;
				}

				if (UpdateSubscription(subscription, attempt == MAX_ATTEMPTS - 1)) // try to update, error shown on last attempt
				{
					return true;
				}

				Thread.Sleep(delay); // wait before next call
			}

			return false;
        }
        #endregion
	
        #region podcasts

		/// <summary>
		/// Same error handling as GetIssuePage, over the podcasts endpoint.
		/// </summary>
		private PodcastsResponseObject GetPodcastsPage(int page, IUIBridge view = null)
		{
			try
			{
				var result = DoApiCall<PodcastsResponseObject>("podcasts", view, Method.GET
				                                               , ("page", page));
				
				return result;
			}
			catch (UnauthorizedAccessException ex)
			{
				throw;
			}
			catch (Exception ex)
			{
				return new PodcastsResponseObject();
			}
		}

		/// <summary>
		/// Also stops on the server's pagination total: with total_pages 3 it asks for pages 1, 2
		/// and 3. A failed or empty page ends the loop earlier, before pagination is read.
		/// </summary>
		public PodcastsResponseObject GetPodcasts(IUIBridge view = null)
		{
			PodcastsResponseObject result = new PodcastsResponseObject();

			int pageNumber = 1;
			PodcastsResponseObject response;

			do
			{
				response = GetPodcastsPage(pageNumber++, view);
				if (response == null)
				{
					break;
				}
				if (!(response.data?.podcasts?.Count > 0))
				{
					break;
				}

				result.data.podcasts.AddRange(response.data.podcasts);
			}
			while (pageNumber <= response.pagination.total_pages);

			return result;
		}

		/// <summary>
		/// Sends the downloaded flag as lowercase text in the query; failures show the error and
		/// handle 401, and the HTTP outcome is returned.
		/// </summary>
		public async Task<bool> UpdatePodcastState(int podcastId, bool isDownloaded)
		{
			var downloadedString = isDownloaded.ToString().ToLower();
			var request = new RestRequest(String.Format("podcasts/{0}?is_downloaded={1}"
												   , podcastId, downloadedString), Method.PUT);
			request.AddHeader("Authorization", "Bearer " + Token);
			var response = await client.ExecuteAsync(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");

			if (!response.IsSuccessful)
			{
				ShowError(result);
				CheckUnauthorizedError(response);
			}

			return response.IsSuccessful;
		}

		#endregion

		#region highlights

		/// <summary>
		/// Fetches all highlights with no view to block; UnauthorizedAccessException is rethrown
		/// and other exceptions give an empty result.
		/// </summary>
		public HighlightResponseObject GetAllHighlights()
		{
            try
			{
				var result = DoApiCall<HighlightResponseObject>("reviews/highlight");
				return result;
			}
			catch (UnauthorizedAccessException ex)
			{
				throw;
			}
			catch (Exception ex)
			{
				return new HighlightResponseObject();
			}
		}

		/// <summary>
		/// Highlights of one review, with the same error handling as GetAllHighlights.
		/// </summary>
		public HighlightResponseObject GetReviewHighlights(int reivewId, IUIBridge view = null)
		{
			try
			{
				var result = DoApiCall<HighlightResponseObject>(string.Format("reviews/{0}/highlight", reivewId)
                                                                , view);
				return result;
			}
			catch (UnauthorizedAccessException ex)
			{
				throw;
			}
			catch (Exception ex)
			{
				return new HighlightResponseObject();
			}
		}

		/// <summary>
		/// Sends the whole highlight as the body, and its review_id picks the URL. isShowError
		/// hides only the popup, so a 401 still goes to login.
		/// </summary>
		public bool CreateReviewHighlight(Highlight highlight, bool isShowError = true)
		{
            var request = new RestRequest(String.Format("reviews/{0}/highlight"
			                                            , highlight.review_id), Method.POST);
			request.AddHeader("Authorization", "Bearer " + Token);

			var stringPayload = JsonConvert.SerializeObject(highlight, Formatting.Indented);
			request.AddParameter("application/json", stringPayload, ParameterType.RequestBody);

			var response = client.Execute(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");

			if (!response.IsSuccessful)
			{
				if (isShowError)
				{
					ShowError(result);
				}
				CheckUnauthorizedError(response);

				return false;
			}	

			return true;
		}

		/// <summary>
		/// Addresses reviews/{review_id}/highlight/{highlightId} with the whole highlight as body;
		/// error handling matches CreateReviewHighlight.
		/// </summary>
		public bool UpdateReviewHighlight(int highlightId, Highlight highlight, bool isShowError = true)
		{
			var request = new RestRequest(String.Format("reviews/{0}/highlight/{1}"
														, highlight.review_id, highlightId), Method.PUT);
			request.AddHeader("Authorization", "Bearer " + Token);
			var stringPayload = JsonConvert.SerializeObject(highlight, Formatting.Indented);
			request.AddParameter("application/json", stringPayload, ParameterType.RequestBody);

			var response = client.Execute(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");

			if (!response.IsSuccessful)
			{
				if (isShowError)
				{
					ShowError(result);
				}
				CheckUnauthorizedError(response);

				return false;
			}

			return true;
		}

		/// <summary>
		/// Deletes by the two ids alone, with no body; error handling matches
		/// CreateReviewHighlight.
		/// </summary>
		public bool DeleteReviewHighlight(int reviewId, int highlightId, bool isShowError = true)
		{
            var request = new RestRequest(String.Format("reviews/{0}/highlight/{1}"
													, reviewId, highlightId), Method.DELETE);
			request.AddHeader("Authorization", "Bearer " + Token);

			var response = client.Execute(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");

			if (!response.IsSuccessful)
			{
				if (isShowError)
				{
					ShowError(result);
				}
				CheckUnauthorizedError(response);

				return false;
			}

			return true;
		}

		#endregion

        #region recommend program
		/// <summary>
		/// Sends the code under used_referral_code. On failure it returns null and shows the error
		/// only when asked; a 401 does not lead to login.
		/// </summary>
		public async Task<SingleResponseObject> AddReferralUser(string referralPnid, bool showError = false)
		{
			var request = new RestRequest("referral", Method.POST);
			request.AddHeader("Authorization", "Bearer " + Token);
			request.AddJsonBody(new
			{
				used_referral_code = referralPnid
			});

			var response = await client.ExecuteAsync(request);
			var result = SafeDeserialize<SingleResponseObject>(response, "Unexpected serialization error");

			if (!response.IsSuccessful)
			{
				if (showError)
				{
					ShowError(result);
				}
				return null;
			}

			return result;
		}
		#endregion
    }
}
