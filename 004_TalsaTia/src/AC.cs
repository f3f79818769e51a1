/*
 * Sends analytics events and crash reports to App Center, the Microsoft.AppCenter SDK, for user
 * actions such as launch, login, reading, listening, downloads and notifications. Most public
 * methods follow the same path: they return early when IsTrackingDisabled is set, build a string
 * dictionary with ToProps or ToPropsWithUser, often write a Logger line, and pass the dictionary
 * to Analytics.TrackEvent. Many methods keep the last title in a static field and drop an
 * immediate repeat. Read, audio and podcast timing pairs a Start call with a matching End call
 * through shared static stopwatches. Init starts the SDK, records the user through SetUserId and
 * installs crash hooks, and all of this state is static and shared across the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using TalsaTia.Services;
using Xamarin.Essentials;

namespace TalsaTia
{
    /// <summary>
    /// Every member is static and the class is abstract, so it is only used through the type name
    /// and never instantiated.
    /// </summary>
    public abstract class AC
    {
        /// <summary>
        /// These empty exception types are never thrown here; they are created and passed to
        /// Crashes.TrackError so reports can be told apart by exception type.
        /// </summary>
        class SendLogsFromAppException : Exception
        {
        }

        class ReportProblemException : Exception
        {
        }


        class HasCrashedInLastSessionException : Exception
        {
        }

        class HasReceivedMemoryWarningInLastSessionException : Exception
        {
        }

        public class SubscriptionExpiredException : Exception
        {
        }

		/// <summary>
		/// Holds the last category list reported by TrackCategories; it starts empty so the first
		/// non-empty list is always reported.
		/// </summary>
		private static List<string> _choosenCategories = new List<string>();
		/// <summary>
		/// There is one stopwatch per kind of session, so only one review read, one audio and one
		/// podcast session can be timed at a time.
		/// </summary>
		private static Stopwatch _readReviewClock = new Stopwatch();
		private static Stopwatch _audioClock = new Stopwatch();
		private static Stopwatch _podcastClock = new Stopwatch();


		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackLaunch()
		{
			if (IsTrackingDisabled) return;

			// Density converts pixels to device-independent units for the Viewport value, e.g.
			// 1080x1920 at density 3 gives 360x640.
			DisplayInfo info = DeviceDisplay.MainDisplayInfo;
			double density = info.Density;
			var props = ToPropsWithUser(
				("Version", AppInfo.VersionString),
				("Device Model", DeviceInfo.Model),
				("Device Idiom", DeviceInfo.Idiom.ToString()),
				("Device Name", DeviceInfo.Name),
				("OS", string.Format("{0} v{1}", DeviceInfo.Platform, DeviceInfo.Version)),
				("Screen size", string.Format("{0}x{1}", info.Width, info.Height)),
				("Viewport", string.Format("{0}x{1}", info.Width / density, info.Height / density))
			);
			Analytics.TrackEvent("Launch", props);
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static void TrackAppLifecycleEvent(string eventName)
		{
			if (IsTrackingDisabled) return;

			// The compact UTC stamp, e.g. format yyyyMMdd HHmmss, is sent in addition to the UTC
			// Time entry that ToPropsWithUser appends.
			var props = ToPropsWithUser(
				("DateTime", DateTime.UtcNow.ToString("yyyyMMdd HHmmss"))
			);

			Analytics.TrackEvent(eventName, props);
		}

		#region AppLifecycle

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TrackAppStart() => TrackAppLifecycleEvent("App Start");
		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackAppSleep() => TrackAppLifecycleEvent("App Sleep");
		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackAppResume() => TrackAppLifecycleEvent("App Resume");

		#endregion // AppLifecycle

		#region Crashes

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackCrash(string email, string stackTrace, string exName, string exDetails)
		{
			if (IsTrackingDisabled) return;

			// Uses ToProps rather than ToPropsWithUser, so no User or PNID entries are added; the
			// email passed in is the only user identifier, and User Type and UTC Time are set by
			// hand.
			var props = ToProps(
				("Email", email),
				("Stack Trace", stackTrace),
				("Exception Name", exName),
				("Exception Details", exDetails),
				("User Type", TalsaTia.Models.StorageUsers.UserTypeAC.ToString()),
				("UTC Time", DateTime.UtcNow.ToString())
			);
			Analytics.TrackEvent("Crash", props);
		}

		#endregion // Crashes


		#region Login/Register

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackLogin(string email, bool success)
		{
			if (IsTrackingDisabled) return;

			Logger.Log($"Login: {email} ({success})", null, "INFO");

			string status = success ? "success" : "failed";

			// Same as TrackCrash: ToProps adds no user entries, so the email argument identifies
			// the user even when IsAnonymous is set.
			var props = ToProps(
				("Email", email),
				("Status", status),
				("User Type", TalsaTia.Models.StorageUsers.UserTypeAC.ToString()),
				("UTC Time", DateTime.UtcNow.ToString())
			);
			Analytics.TrackEvent("Login", props);
		}

		/// <summary>
		/// Process-wide flag: after the first Register event while tracking is enabled, later calls
		/// are ignored until the app restarts.
		/// </summary>
		private static bool _isRegistered = false;

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackRegister(string email, string firstName, string lastName, string referralPNID)
		{
			if (IsTrackingDisabled) return;
			if (_isRegistered) return;
			// The flag is set before logging and sending, so a failure further down does not lead
			// to a second Register event.
			_isRegistered = true;

			Logger.Log($"Register: {email} ({firstName} {lastName})", null, "INFO");

			var props = ToProps(
				("Email", email),
				("Name", firstName + " " + lastName),
				("ReferralPNID", referralPNID ?? ""),
				("UTC Time", DateTime.UtcNow.ToString())
			);
			Analytics.TrackEvent("Register", props);
		}

		#endregion // Login/Register


		#region Checkout

		/// <summary>
		/// Subscription checkout.
		/// </summary>
		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackCheckout(string subscriptionId, string subscriptionType, bool success, string priceAndCurrency, string? receiptPayload)
		{
			if (IsTrackingDisabled) return;
			Logger.Log($"CHECKOUT: {subscriptionType} ({success})", null, "INFO");
			// The receipt line is written only for a non-blank payload; the analytics event never
			// includes the receipt.
			if (!string.IsNullOrWhiteSpace(receiptPayload))
				Logger.Log($"RECEIPT PAYALOAD: {receiptPayload}", null, "INFO");

			var props = ToPropsWithUser(
				("Subscription ID", subscriptionId),
				("Subscription", subscriptionType),
				("Success", success ? "yes" : "no"),
				("Price", priceAndCurrency)
			);

			Analytics.TrackEvent("Checkout", props);
		}

		#endregion // Checkout


		#region Subscription Expired

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackSubscriptionExpired(string subscription, string? startDate, string? endDate)
		{
			if (IsTrackingDisabled) return;

			Logger.Log($"Subscription Expired: {subscription} ({endDate})", null, "INFO");

			var props = ToPropsWithUser(
				("Subscription", subscription),
				("Start Date", startDate),
				("End Date", endDate)
			);
			Analytics.TrackEvent("Subscription Expired", props);
		}

		#endregion // Subscription Expired


		#region Submit App Rating by user (Yes, No or no answer)

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static void TrackSubmitAppRating() {
			if (IsTrackingDisabled) return;

			Logger.Log("SUBBMIT APP RATING CALL", null, "INFO");

			var props = ToPropsWithUser();
			Analytics.TrackEvent("Submit App Rating", props);
		}

		#endregion // Submit App Rating by user (Yes, No or no answer)

		#region Search

		public static void TrackSearch(string term)
		{
			if (IsTrackingDisabled) return;
			// Only consecutive duplicates are muted: searching A, A, B, A sends three events.
			if (_searchTerm == term) return;
			_searchTerm = term; // mute similar test events

		    Logger.Log($"Search: {term}", null, "INFO");

			var props = ToPropsWithUser(
				("Term", term)
			);
			Analytics.TrackEvent("Search", props);
		}
		/// <summary>
		/// Last reported search term; it starts null, so even an empty first term is reported.
		/// </summary>
		private static string _searchTerm;

        #endregion // Search


        #region Categories

        /// <summary>
        /// Track selected categories [OPTIONAL]
        /// </summary>
        /// <param name="categories">Names of choosen categories</param>
        [HandleExceptions]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TrackCategories(List<string> categories)
		{
			if (IsTrackingDisabled) return;
			if (categories == null || categories.Count == 0) return;

			bool isRepeated = false;
			// Counts must match first; then the lists count as repeated when every stored name
			// appears in the new list, e.g. stored [A, B] and new [B, A] is a repeat and sends
			// nothing.
			if (_choosenCategories.Count == categories.Count)
			{
				isRepeated = !_choosenCategories.Except(categories).Any();
			}
			// The stored list is replaced even for a repeat, and it is the caller's list object
			// itself, so later changes to that list affect the next comparison.
			_choosenCategories = categories;
			if (isRepeated) return;

		    string items = string.Join(", ", categories);
		    Logger.Log($"Choose categories: {items}", null, "INFO");

			var props = ToPropsWithUser(
				("Names", items)
			);
			Analytics.TrackEvent("Categories", props);
		}

		#endregion // Categories


		#region Reviews & Audio

		public static void TrackReviewDownload(string title, string issue)
		{
			if (IsTrackingDisabled) return;
			// Like the other download and favorite methods, this compares only the title: issue is
			// ignored, so the same title from another issue right after is muted.
			if (_downloadReviewTitle == title) return; // mute similar test events
			_downloadReviewTitle = title;

			Logger.Log($"Review Download: {title} / {issue}", null, "INFO");

            var props = ToPropsWithUser(
				("Title", title),
				("Issue", issue)
			);
			Analytics.TrackEvent("Text Review Download", props);
		}
		private static string _downloadReviewTitle;


		public static void TrackAudioDownload(string title, string issue)
		{
			if (IsTrackingDisabled) return;
			if (_downloadAudioTitle == title) return; // mute similar test events
			_downloadAudioTitle = title;

            Logger.Log($"Audio Download: {title} / {issue}", null, "INFO");

            var props = ToPropsWithUser(
				("Title", title),
				("Issue", issue)
			);
			Analytics.TrackEvent("Audio Review Download", props);
		}
		private static string _downloadAudioTitle;

		public static void TrackIssueDownload(string issue, bool? isText, bool? isAudio)
		{
            if (IsTrackingDisabled) return;
            // With both flags null nothing is sent.
            if (isText == null && isAudio == null) return;

            string target;
            // Both true gives "both", isText true alone gives "text", and every other combination
            // with at least one non-null flag gives "audio", e.g. isText false and isAudio true.
            if (isText == true && isAudio == true)
                target = "both";
            else if (isText == true)
                target = "text";
            else
                target = "audio";

		    Logger.Log($"Issue Download: {issue} / {target}", null, "INFO");

            var props = ToPropsWithUser(
				("Issue", issue),
				("Type", target)
			);
			Analytics.TrackEvent("Issue Download", props);
		}

		public static void TrackFavorite(string title, string issue)
		{
			if (IsTrackingDisabled) return;
			if (_favoriteReview == title) return; // mute similar test events
			_favoriteReview = title;

			Logger.Log($"Favorited: {title} / {issue}", null, "INFO");

            var props = ToPropsWithUser(
				("Title", title),
				("Issue", issue)
			);
			Analytics.TrackEvent("Favorite", props);
		}
		private static string _favoriteReview;

		public static void TrackMarkAsRead(string title, string issue)
		{
			if (IsTrackingDisabled) return;
			if (_markAsReadReview == title) return; // mute similar test events
			_markAsReadReview = title;

			Logger.Log($"Mark as read: {title} / {issue}", null, "INFO");

			var props = ToPropsWithUser(
				("Title", title),
				("Issue", issue)
			);
			Analytics.TrackEvent("Mark as read", props);
		}

		#endregion // Reviews & Audio

		#region Current Read/Listen to review title

		/// <summary>
		/// Title of the review or audio currently being timed; null means no session is open, and
		/// End calls check it against their title argument.
		/// </summary>
		private static string _currentReadReviewTitle;
		private static string _currentAudioTitle;

		/// <summary>
		/// Last title reported by TrackMarkAsRead, used to mute an immediate repeat.
		/// </summary>
		private static string _markAsReadReview;


		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void StartTrackReviewRead(string title)
		{
			if (IsTrackingDisabled) return;
			// A repeated Start for the open title neither restarts nor resets the clock; a Start
			// for a new title discards the previous unfinished session without reporting it and
			// restarts timing.
			if (_currentReadReviewTitle == title) return; // mute similar test events
			_currentReadReviewTitle = title;
			_readReviewClock.Restart();
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void EndTrackReviewOpen(string title, string issue, string reason)
		{
			if (IsTrackingDisabled) return;

			// End must name the open title; a null title or one that doesn't match the open
			// session returns without stopping the clock, so that session stays open.
			if (_currentReadReviewTitle != title || _currentReadReviewTitle == null) return;
			_currentReadReviewTitle = null;

			_readReviewClock.Stop();
			int minSeconds = 15;
			// Elapsed seconds are truncated, e.g. 14.9 s becomes 14 and is dropped, while 15.2 s
			// becomes 15 and is reported; the session is closed either way.
			int seconds = (int)_readReviewClock.Elapsed.TotalSeconds;
			if (seconds < minSeconds) return;

			Logger.Log($"Read Review: {title} / {issue}", null, "INFO");

			var props = ToPropsWithUser(
				("Title", title),
				("Issue", issue),
				("Time", seconds.ToString()),
				("Reason", reason)
			);
			Analytics.TrackEvent("Read Review", props);
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void StartTrackAudio(string title)
		{
			if (IsTrackingDisabled) return;
			if (_currentAudioTitle == title) return; // mute similar test events
			_currentAudioTitle = title;
			_audioClock.Restart();
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void EndTrackAudio(string title, string issue, string reason)
		{
			if (IsTrackingDisabled) return;

			if (_currentAudioTitle != title || _currentAudioTitle == null) return;
			_currentAudioTitle = null;

			_audioClock.Stop();
			int minSeconds = 15;
			int seconds = (int)_audioClock.Elapsed.TotalSeconds;
            // Unlike the review read, the local log line is written before the 15-second check, so
            // short listens are logged but not sent.
            Logger.Log($"Listen Audio: {title} / {issue} / {seconds} seconds", null, "INFO");
			if (seconds < minSeconds) return;

            var props = ToPropsWithUser(
				("Title", title),
				("Issue", issue),
				("Time", seconds.ToString()),
				("Reason", reason)
			);
			Analytics.TrackEvent("Listen Review", props);
		}

		#endregion // Current Read/Listen to review title


		#region Highlight Text

		public static void TrackTextHighlight(string text, bool isHighlight, string title, string issueTitle)
		{
			if (IsTrackingDisabled) return;
			string action = isHighlight ? "Highlight" : "Clear";
			var props = ToPropsWithUser(
				("Text", text),
				("Action", action),
				("Review", title),
				("Issue", issueTitle)
			);
			Analytics.TrackEvent("Highlight Text", props);
		}

		#endregion // Highlight Text


		#region Quiz

		public static void TrackQuizResult(string issue, int answers, bool passed)
		{
			if (IsTrackingDisabled) return;
			string finalPassed = passed ? "yes" : "no";

			Logger.Log($"End Quiz: {issue}. Correct answers - {answers} ({passed})");

			var props = ToPropsWithUser(
				("Issue", issue),
				("Correct Answers", answers.ToString()),
				("Passed", finalPassed)
			);
			Analytics.TrackEvent("Quiz Result", props);
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackSendCertificate(string firstName, string lastName, string email, bool success)
		{
			if (IsTrackingDisabled) return;

			var props = ToPropsWithUser(
				("Name", firstName + " " + lastName),
				("Email", email),
				("Success", success ? "yes" : "no")
			);
			Logger.Log($"Send Certificate: {firstName} {lastName} / {email} (success={success})");
			Analytics.TrackEvent("Get Certificate", props);
		}

		#endregion // Quiz


		#region Podcast

		public static void TrackPodcastDownload(string podcastTitle)
		{
			if (IsTrackingDisabled) return;
			if (_downloadPodcastTitle == podcastTitle) return; // mute similar test events
			_downloadPodcastTitle = podcastTitle;

            Logger.Log($"Podcast Download: {podcastTitle}", null, "INFO");

			var props = ToPropsWithUser(
				("Title", podcastTitle)
			);
			Analytics.TrackEvent("Podcast Download", props);
		}
		private static string _downloadPodcastTitle;

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void StartTrackPodcast(string title)
		{
			if (IsTrackingDisabled) return;
			// Same pairing rules as review reads: a repeated Start keeps the running clock, a new
			// title restarts it, and only EndTrackPodcast with the same title closes it.
			if (_currentPodcastTitle == title) return; // mute similar test events
			_currentPodcastTitle = title;
			_podcastClock.Restart();
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void EndTrackPodcast(string title, string reason)
		{
			if (IsTrackingDisabled)
				return;

			if (_currentPodcastTitle != title || _currentPodcastTitle == null)
				return;
			_currentPodcastTitle = null;

			_podcastClock.Stop();
			int minSeconds = 15;
			int seconds = (int)_podcastClock.Elapsed.TotalSeconds;
            Logger.Log($"Listen Podcast: {title} / {seconds} seconds", null, "INFO");
			if (seconds < minSeconds) return;

			var props = ToPropsWithUser(
				("Title", title),
				("Time", seconds.ToString()),
				("Reason", reason)
			);
			Analytics.TrackEvent("Listen Podcast", props);
		}

		private static string _currentPodcastTitle;

		#endregion // Podcast


		#region Referral

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackClickOnReferralBanner()
		{
			if (IsTrackingDisabled) return;

			var props = ToPropsWithUser();

			Logger.Log("User Clicked On Referral Banner", null, "INFO");

			Analytics.TrackEvent("Referral Click On Banner", props);
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackCopyOfReferralLink()
		{
			if (IsTrackingDisabled) return;

			var props = ToPropsWithUser();

			Logger.Log("Referral Link Copied", null, "INFO");

			Analytics.TrackEvent("Referral Link Copied", props);
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackShareReferralLink()
		{
			if (IsTrackingDisabled) return;

			var props = ToPropsWithUser();

			Logger.Log("Referral Link Shared", null, "INFO");

			Analytics.TrackEvent("Referral Link Shared", props);
		}
		#endregion // Referral

		#region Push Notifications
		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackPushNotificationOpened(string type, string title, string deliveryType)
		{
			if (IsTrackingDisabled) return;
			var props = ToPropsWithUser(
				("Type", type),
				("Title", title),
				("Delivery", deliveryType)
			);
			Logger.Log($"AC: PUSH NOTIFICATION OPENED: {type} - {title}");
			Analytics.TrackEvent("Push Notification Opened", props);
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackPushNotificationTapped(string? json)
		{
			if (IsTrackingDisabled) return;
			Logger.Log($"AC: PUSH NOTIFICATION TAPPED - {json}");
			if (json == null) return;
			var props = ToPropsWithUser(
				("Payload", json)
			);
			Analytics.TrackEvent("Push Notification Tapped", props);
		}
		/// <summary>
		/// Details of a local notification held between ScheduleTrackLocalPushNotification and
		/// TrackLocalPushNotificationReceivedOptional; all null means nothing is pending.
		/// </summary>
		static string? _localNotificationTitle;
		static string? _localNotificationBody;
		static string? _localNotificationJSON;

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void ScheduleTrackLocalPushNotification(string alertTitle, string alertBody, object localNotification)
		{
			// Null arguments become empty strings, so after this call all three fields are
			// non-null and a pending notification is always detected.
			_localNotificationTitle = alertTitle ?? "";
			_localNotificationBody = alertBody ?? "";
			string json = "";
			try
			{
				// If serialization throws, the JSON stays an empty string and the notification is
				// still recorded.
				json = JsonConvert.SerializeObject(localNotification);
			}
			catch { }
			_localNotificationJSON = json;
			Logger.Log($"CheckAppLaunchThroughPushNotification: LOCAL PUSH-NOTIFICATION RECEIVED\r\n\tAlertTitle: {_localNotificationTitle}\r\nAlertBody: {_localNotificationBody}\r\nAlertAction: {_localNotificationJSON}");
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackLocalPushNotificationReceivedOptional()
		{
			// Stored values are reported at most once: the fields are cleared afterwards, so a
			// second call does nothing until another notification is scheduled.
			if (_localNotificationTitle != null || _localNotificationBody != null || _localNotificationJSON != null)
			{
				// The stored alert title is passed as the Type argument and the body as the Title,
				// with "local" as the delivery.
				TrackPushNotificationOpened(_localNotificationTitle, _localNotificationBody, "local");
				TrackPushNotificationTapped(_localNotificationJSON);
				// The fields are cleared even when IsTrackingDisabled made both calls above return
				// early, so a pending notification is dropped, not kept for later.
				_localNotificationJSON = null;
				_localNotificationBody = null;
				_localNotificationTitle = null;
			}
		}

        #endregion // Push Notifications

        #region Share Badge/Highlight
        [HandleExceptions]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TrackShareBadgeAttempt(string badgeName)
        {
            if (IsTrackingDisabled) return;

            var props = ToPropsWithUser(
                ("Badge", badgeName)
                );
            Analytics.TrackEvent("Share Badge", props);
        }
        [HandleExceptions]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TrackShareHighlightAttempt(string reviewTitle, string issue, string text)
        {
            if (IsTrackingDisabled) return;
            if (string.IsNullOrEmpty(reviewTitle) || string.IsNullOrEmpty(issue) || string.IsNullOrEmpty(text))
                return;

            var props = ToPropsWithUser(
                    ("Review", reviewTitle),
                    ("Issue", issue),
                    ("Text", text)
                );
            Analytics.TrackEvent("Share Highlight", props);
        }


        #endregion
        // === LOGGING AND CRASH TRACKING ===


        #region Crashes

        public static bool IsAnonymous { get; set; }

		/// <summary>
		/// Every analytics event method returns early when this is set; TrackError and
		/// SendErrorLogs do not check it, and InitCrashes only skips its TrackCrash event.
		/// </summary>
		public static bool IsTrackingDisabled { get; set; }

		[HandleExceptionsAlert(true)]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Init(string userId, string pnid)
		{
			Logger.Log($"Initializing AppCenter for {userId} ({pnid})");

			// The SDK is started with the Analytics and Crashes services before the user id and
			// crash hooks are set, so those later calls act on running services.
			AppCenter.Start("ios=<ios-app-secret>;" +
				"android=<android-app-secret>;" +
				"uwp=<uwp-app-secret>",
				typeof(Analytics), typeof(Crashes)
			);
			SetUserId(userId, pnid);
			InitCrashes(userId);
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static void InitCrashes(string userId)
		{
			// Attachment name made of the user id and the local time when Init ran; it is fixed
			// once here and reused for every later crash report.
			var fileName = userId + "_" + DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss.log");
			// Every crash report sent by the SDK gets the current Logger contents attached as a
			// text file.
			Crashes.GetErrorAttachments = _ =>
			{
				return new[] { ErrorAttachmentLog.AttachmentWithText(Logger.GetLogs(), fileName) };
			};

			Crashes.SendingErrorReport += (_, e) =>
			{
                Logger.Log("Sending Crashes Report");
			};
			Crashes.SentErrorReport += (_, e) =>
			{
				Logger.Log("Crash Report Sent");
			};
			Crashes.FailedToSendErrorReport += (_, e) =>
			{
				Logger.Log("Failed to send crash report - " + e.ToString());
			};

			try
			{
				// Blocks on the async check with .Result; any exception from these calls is
				// swallowed by the empty catch, so startup continues without the crash report.
				var retVal = Crashes.HasCrashedInLastSessionAsync().Result;
				if (retVal)
				{
					// The marker error is recorded before the report is fetched, so it is sent
					// even when no report details are available.
					Crashes.TrackError(new HasCrashedInLastSessionException(), GetUserIdProp());

					ErrorReport report = Crashes.GetLastSessionCrashReportAsync().Result;
					if (report == null)
						return;
                    // Only iOSDetails are read, so on other platforms the name and reason sent
                    // with the crash are empty strings.
                    var exceptionName = report?.iOSDetails?.ExceptionName ?? "";
				    var exceptionReason = report?.iOSDetails?.ExceptionReason ?? "";

					TrackCrash(userId, report.StackTrace ?? "", exceptionName, exceptionReason);
				}
			}
			catch { }
		}


		public static void SetUserId(string email, string pnid)
		{
			// A blank email leaves the previous user unchanged, including the PNID and the SDK
			// user id.
			if (string.IsNullOrWhiteSpace(email)) return;
			_userEmail = email;
			// A null PNID is stored as <unknown>, which differs from the <not logged in> default
			// used before any SetUserId call.
			_userPNID = pnid ?? "<unknown>";
			AppCenter.SetUserId(email);
		}


		/// <summary>
		/// Defaults until SetUserId succeeds; ToPropsWithUser sends this text as User unless
		/// IsAnonymous is set.
		/// </summary>
		private static string _userEmail = "<not logged in>";
		private static string _userPNID = "<not logged in>";

		private static Dictionary<string, string> ToProps(params (string key, string val)[] props)
		{
			// ToDictionary throws on a repeated key, so callers must pass distinct keys; null
			// values are allowed.
			return props.ToDictionary(x => x.key, y => y.val);
		}

		private static Dictionary<string, string> ToPropsWithUser(params (string key, string val)[] props)
		{
			var propsDict = props.ToDictionary(x => x.key, y => y.val);
			// The User entry is skipped when IsAnonymous is set, but PNID, User Type and UTC Time
			// below are still added.
			if (!IsAnonymous && !string.IsNullOrEmpty(_userEmail))
			{
				propsDict.Add("User", _userEmail);
			}
			// Dictionary.Add throws if a caller already passed User Type, PNID or UTC Time, so
			// those keys must not appear in the arguments; a failure here is logged and the
			// entries added so far are kept.
			try
			{
				propsDict.Add("User Type", TalsaTia.Models.StorageUsers.UserTypeAC.ToString());
				// Empty PNID falls back to <not logged in>, e.g. after SetUserId received an empty
				// PNID.
				var finalPNID = string.IsNullOrEmpty(_userPNID) ? "<not logged in>" : _userPNID;
				propsDict.Add("PNID", finalPNID);
				propsDict.Add("UTC Time", DateTime.UtcNow.ToString());
			}
			catch (Exception e)
			{
				Logger.Error("Unable to add properties", e);
			}

			return propsDict;
		}

		private static Dictionary<string, string>? GetUserIdProp()
		{
			// Returning null means the error is sent with no user property at all.
			if (IsAnonymous) return null;
			if (string.IsNullOrWhiteSpace(_userEmail)) return null;
			return ToProps(("User", _userEmail));
		}

		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void TrackError(Exception ex, params (string key, string val)[] props)
		{
			// Only the caller's props are attached; unlike events, no user, PNID or time entries
			// are added.
			Crashes.TrackError(ex, ToProps(props));
		}




		[HandleExceptions]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void SendErrorLogs(bool isReportProblem = false)
		{
			// Uses the stored email, so before login the name starts with <not logged in>.
			string fileName = _userEmail + "_" + DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss.log");

			var data = new[] { ErrorAttachmentLog.AttachmentWithText(Logger.GetLogs(), fileName) };

			Exception ex;
			// The exception is never thrown; its type alone tells a plain log upload from a
			// problem report, and the current logs go as the attachment.
			if (!isReportProblem)
			{
				ex = new SendLogsFromAppException();
			} else
			{
				ex = new ReportProblemException();

			}
		    Crashes.TrackError(ex, GetUserIdProp(), data);
		}

		#endregion // Crashes
	}
}
