/*
 * Shows each incoming Firebase data message as an Android notification and also hands its message,
 * type and URL straight to the shared App. Tapping that notification reopens MainActivity with the
 * same three values as intent extras, and MainActivity hands them to App again as a tap.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Firebase.Messaging;
using TalsaTia.Services;
using System;

namespace TalsaTia.Droid
{
	[Service]
	[IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
	public class FirebaseNotificationService : FirebaseMessagingService
	{
		public override void OnMessageReceived(RemoteMessage data)
		{
			Logger.Log("From: " + data.From, null, "INFO");
			// Expects the message, type and url fields that AppConstants.FCMTemplateBody fills in;
			// type becomes the notification title.
			string message = data.Data["message"];
			string pType = data.Data["type"];
			string pURL = data.Data["url"];
			Logger.Log("NOTS: Notification message body: " + message, null, "INFO");
			SendLocalNotification(message, pType, pURL);
			TalsaTia.App.AddAndroidNotificationPayload(message, pType, pURL, false);
		}

		void SendLocalNotification(string message, string type, string url)
		{
			var intent = new Intent(this, typeof(MainActivity));
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.PutExtra("message", message);
			intent.PutExtra("type", type);
			intent.PutExtra("url", url);
			// A random request code gives each pending intent its own identity, so one tap's
			// extras are not reused for another's.
			int notificationId = new Random().Next();
			var pendingIntent = PendingIntent.GetActivity(this, notificationId /* Request code */, intent, PendingIntentFlags.OneShot);

			var notificationBuilder = new AndroidX.Core.App.NotificationCompat.Builder(this, AppConstants.NotificationChannelName)
										  .SetContentTitle(type)
										  .SetSmallIcon(Resource.Drawable.MyNotificationIcon)
										  .SetContentText(message)
										  .SetAutoCancel(true)
										  .SetShowWhen(false)
										  .SetContentIntent(pendingIntent);
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				notificationBuilder.SetChannelId(AppConstants.NotificationChannelName);
			};
			var notificationManager = NotificationManager.FromContext(this);

			// The fixed ID 0 makes each new notification replace the one shown before it.
			notificationManager.Notify(0 /* ID of notification */, notificationBuilder.Build());
		}
	}
}
