/*
 * Registers the device's Firebase token with the notification hub whenever Firebase reports a new
 * token. Tags from AppConstants.FillNotificationSubscriptionTags go with a native registration and
 * then with a template registration, and the chosen tier and the token are saved to storage. Any
 * failure is logged and dropped.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Firebase.Iid;
using TalsaTia.Services;
using WindowsAzure.Messaging;

namespace TalsaTia.Droid
{
	[Service]
	[IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
	public class FirebaseRegistrationService : FirebaseInstanceIdService
	{
		public override void OnTokenRefresh()
		{
			try
			{
				var refreshedToken = FirebaseInstanceId.Instance.Token;
				Logger.Log("NOTS: Refreshed token received", null, "INFO");
				SendRegistrationToServer(refreshedToken);
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to prorcess FirebaseRegistrationService.OnTokenRefresh", ex);
			}
		}

		void SendRegistrationToServer(string token)
		{
			try
			{
				NotificationHub hub = new NotificationHub(TalsaTia.Droid.AppConstants.NotificationHubName, TalsaTia.Droid.AppConstants.ListenConnectionString, this);
				
				// Returns only the last tier reached: a paid test user gets the tags test, paid
				// and test_paid, after the PNID tag if set, and the string "paid".
				string notificationTagsSaved = TalsaTia.Droid.AppConstants.FillNotificationSubscriptionTags((s) =>
				{
					Logger.Log(s, null, "INFO");
				});

				Registration registration = hub.Register(token, AppConstants.SubscriptionTags.ToArray());
				string PNSHandle = registration.PNSHandle;

				// The template is registered against the handle that the native registration
				// returned, with the same tags.
				TemplateRegistration templateRegistration = hub.RegisterTemplate(PNSHandle, "defaultTemplate", AppConstants.FCMTemplateBody, AppConstants.SubscriptionTags.ToArray());

				
				TalsaTia.Models.StorageNotifications.SavePushNotificationsDataToDB(
						notificationTagsSaved,
						token
					);

				
				Logger.Log("NOTS: HUB REGISTERED", null, "INFO");

			}
			catch (Exception se)
			{
				Logger.Error("NOTIFICATION HUB REGISTER ERROR: " + se.Message, se);
			};

		}
	}
}
