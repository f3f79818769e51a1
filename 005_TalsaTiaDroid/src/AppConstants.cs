using System;
using System.Collections.Generic;

namespace TalsaTia.Droid
{
	/// <summary>
	/// Static holder for notification hub settings and the tag list shared by registration code;
	/// values are read once from the settings before first use.
	/// </summary>
	class AppConstants
	{
		/// <summary>
		/// TALSATIA_HUB_NAME and TALSATIA_HUB_CONNECTION name the notification hub; unset, they point at the
		/// stand-in hub on this machine.
		/// </summary>
		static AppConstants()
		{
			NotificationHubName = Environment.GetEnvironmentVariable("TALSATIA_HUB_NAME") ?? "talsatia";
			ListenConnectionString = Environment.GetEnvironmentVariable("TALSATIA_HUB_CONNECTION") ?? "Endpoint=sb://localhost/";
			SubscriptionTags = new List<string>();
			// The payload fields that FirebaseNotificationService reads.
			FCMTemplateBody = "{\"data\":{\"message\":\"$(message)\",\"type\":\"$(type)\",\"url\":\"$(url)\"}}";
			NotificationChannelName = "TalsaTia";
		}

		public static string NotificationHubName { get; set; }

		public static string ListenConnectionString { get; set; }

		public static List<string> SubscriptionTags { get; set; }

		public static string FCMTemplateBody { get; set; }

		public static string APNTemplateBody { get; set; }

		public static string NotificationChannelName { get; set; }

		/// <summary>
		/// Appends tags to SubscriptionTags without clearing it, so calling this twice leaves
		/// duplicate tags. SubscriptionTags must be non-null first. Returns the last matching tier:
		/// "paid" wins over "free", which wins over "test"; empty when no flag is set.
		/// </summary>
		public static string FillNotificationSubscriptionTags(Action<string> Log)
		{
			string notificatioTagsString = "";
			if (!String.IsNullOrEmpty(App.PNID))
			{
				// Dashes become underscores, e.g. "a-b-c" becomes "a_b_c".
				string notificationTagPN = App.PNID.Replace("-", "_");
				AppConstants.SubscriptionTags.Add(notificationTagPN);
				Log("Add notification PNID template with name [" + notificationTagPN + "]");
			};
			bool isTestMode = App.IsTestEmail;
			if (isTestMode)
			{
				AppConstants.SubscriptionTags.Add("test");
				Log("Add notification TEST template for [" + App.UserEmail + "]");
				notificatioTagsString = "test";
			};
			if (App.IsFreeUser)
			{
				AppConstants.SubscriptionTags.Add("free");
				Log("Add notification FREE template for [" + App.UserEmail + "]");
				if (isTestMode)
				{
					AppConstants.SubscriptionTags.Add("test_free");
					Log("Add notification TEST_FREE template for [" + App.UserEmail + "]");
				};
				notificatioTagsString = "free";
			};
			if (App.IsPaidUser)
			{
				AppConstants.SubscriptionTags.Add("paid");
				Log("Add notification PAID template for [" + App.UserEmail + "]");
				if (isTestMode)
				{
					AppConstants.SubscriptionTags.Add("test_paid");
					Log("Add notification TEST_PAID template for [" + App.UserEmail + "]");
				};
				notificatioTagsString = "paid";
			};
			// A user with neither flag still gets the PNID and test tags, only no tier tag.
			if (!App.IsFreeUser && !App.IsPaidUser)
			{
				Log("WARNING: Push Notifications: NO FREE OR PAID user detected");
			};
			return notificatioTagsString;
		}
	}
}
