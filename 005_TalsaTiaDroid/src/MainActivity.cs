/*
 * Launcher activity that starts the Xamarin.Forms app and connects it to Android notifications.
 * OnCreate swaps the splash theme for the main one, starts the plugins and Forms, and registers
 * the notification delegates. It then builds App, hands it any notification data from the launch
 * intent before loading it, and finally checks Play Services and creates the notification channel.
 * Taps that arrive while the activity runs come through OnNewIntent into the same handler, and
 * back presses go to the top popup first.
 */
using System;
using Android.App;
using Firebase.Iid;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;
using TalsaTia.Services;
using WindowsAzure.Messaging;
using Android.Gms.Common;
using TalsaTia.Droid;


namespace TalsaTia.Droid
{

	/// <summary>
	/// SingleTop sends a notification tap to the running instance through OnNewIntent instead of
	/// starting another, and the declared configuration changes keep rotation from recreating the
	/// activity.
	/// </summary>
	[Activity(Label = "SoltaTix: Research Reviews", Icon = "@mipmap/icon", Theme = "@style/splashscreen", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
		App _xamarinApp;
		protected override void OnCreate(Bundle savedInstanceState)
		{
			TabLayoutResource = Resource.Layout.Tabbar;
			ToolbarResource = Resource.Layout.Toolbar;
			// Window features must be requested before base.OnCreate sets the content, or Android
			// throws.
			base.Window.RequestFeature(Android.Views.WindowFeatures.ActionBar);
			// Replaces the splash theme named on the attribute before the Forms content is built.
			SetTheme(Resource.Style.MainTheme);

			base.OnCreate(savedInstanceState);

			RequestedOrientation = ScreenOrientation.Portrait;

			Rg.Plugins.Popup.Popup.Init(this, savedInstanceState);
			#pragma warning disable CA1416 // This call site is reachable on all platforms. 'MediaManager.CrossMediaManager.Current.Init()' is unsupported on: 'android' 24.0 and later
			try
			{
				MediaManager.CrossMediaManager.Current.Init();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			#pragma warning restore CA1416 // Validate platform compatibility

			// Forms flags take effect only when they are set before Forms.Init below.
			Xamarin.Forms.Forms.SetFlags("CollectionView_Experimental");
			#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Platform.Init(Activity, Bundle)' is unsupported on: 'android' 24.0 and later
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);
			#pragma warning restore CA1416 // Validate platform compatibility
			
			Xamarin.Forms.Forms.Init(this, savedInstanceState);
			FFImageLoading.Forms.Platform.CachedImageRenderer.Init(true);
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = this;

			var context = Xamarin.Essentials.Platform.AppContext;
			var activity = Xamarin.Essentials.Platform.CurrentActivity;
			Plugin.LocalNotification.NotificationCenter.CreateNotificationChannel();
			// A tapped local notification opens what its title names.
			Plugin.LocalNotification.NotificationCenter.Current.NotificationTapped -= OnLocalNotificationTapped;
			// Removing the handler first leaves a single subscription on the shared
			// NotificationCenter when OnCreate runs again for a recreated activity.
			Plugin.LocalNotification.NotificationCenter.Current.NotificationTapped += OnLocalNotificationTapped;
			// Shared code asks the platform whether notifications are on; Android shows them without asking.
			PlatformDelegates.RegisterDelegate("CheckNotifications", silent => NotificationManager.FromContext(Android.App.Application.Context).AreNotificationsEnabled());
			// Reports the same enabled state as CheckNotifications and ignores its argument;
			// nothing is requested from the user.
			PlatformDelegates.RegisterDelegate("AllowNotifications", data => NotificationManager.FromContext(Android.App.Application.Context).AreNotificationsEnabled());

			_xamarinApp = new App();

			// Runs before LoadApplication, so App already holds the launch notification's payload
			// when its pages start; true marks it as a tap, where FirebaseNotificationService
			// passes false.
			HandleNotificationTap(Intent);
			LoadApplication(_xamarinApp);

			PrepareForNotifications();
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Platform.OnRequestPermissionsResult(int, string[], Permission[])' is unsupported on: 'android' 23.0 and later
			// Xamarin.Essentials needs the permission results forwarded to finish its own pending
			// requests.
			Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			#pragma warning restore CA1416 // Validate platform compatibility

			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		/// <summary>
		/// Tap on a notification while running; extras come from SendLocalNotification.
		/// </summary>
		protected override void OnNewIntent(Intent intent)
		{
			// Reads the new intent directly, because the Intent property still holds the launch
			// intent unless SetIntent is called.
			HandleNotificationTap(intent);
			base.OnNewIntent(intent);
		}

		/// <summary>
		/// Hands a tapped notification's intent on, at a cold start or while running. Errors are
		/// swallowed so the caller always goes on.
		/// </summary>
		static void HandleNotificationTap(Intent intent)
		{
			#pragma warning disable CA1416 // This call site is reachable on all platforms. 'NotificationCenter.NotifyNotificationTapped(Intent)' is unsupported on: 'android' 21.0 and later
			try
			{
				// A tapped local notification is the plugin's; its extras are no Firebase payload.
				if (!Plugin.LocalNotification.NotificationCenter.NotifyNotificationTapped(intent) && intent?.Extras != null)
				{
					// These keys match the extras that SendLocalNotification puts; a missing one
					// comes back as null.
					string pMessage = intent.GetStringExtra("message");
					string pType = intent.GetStringExtra("type");
					string pURL = intent.GetStringExtra("url");
					TalsaTia.App.AddAndroidNotificationPayload(pMessage, pType, pURL, true);
				};
			}
			catch { };
			#pragma warning restore CA1416 // Validate platform compatibility
		}


		static void OnLocalNotificationTapped(Plugin.LocalNotification.NotificationEventArgs e)
		{
			// The request's title is the only value passed on for App to act on.
			TalsaTia.App.ProcessLocalPushNotification(e.Request.Title);
		}

		/// <summary>
		/// The popup on top gets the back key before the app's pages; one that handles back
		/// (IBackButtonHandler, as AppShell asks of pages) closes itself.
		/// </summary>
		public override void OnBackPressed()
		{
			var popups = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack;
			// Only the topmost popup is checked; otherwise SendBackPressed lets the plugin pop a
			// popup or, when there is none, runs the activity's normal back action.
			if (popups.Count > 0 && popups[popups.Count - 1] is IBackButtonHandler popup)
				popup.Back();
			else
				Rg.Plugins.Popup.Popup.SendBackPressed(base.OnBackPressed);
		}


		/// <summary> 
		/// PUSH NOTIFICATIONS
		/// </summary> 
		void PrepareForNotifications()
		{
			try
			{
				var token = FirebaseInstanceId.Instance.Token;
				// Missing Play Services is only logged; the channel is still created.
				if (!IsPlayServiceAvailable())
				{
					Logger.Error("NOTIFICATIONS ERROR: This device does not have Google Play Services and cannot receive push notifications.", null);
				};

				CreateNotificationChannel();

			}
			catch (Exception ex)
			{
				Logger.Error("NOTIFICATIONS ERROR: ", ex);
			};
		}

		bool IsPlayServiceAvailable()
		{
			// Any result but Success returns false; a user-resolvable error only logs its message,
			// and no dialog is shown.
			int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
			if (resultCode != ConnectionResult.Success)
			{
				if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
				{
					Logger.Log("NOTS:" + GoogleApiAvailability.Instance.GetErrorString(resultCode), null, "INFO");
				}
				else
				{
					Logger.Log("NOTS: This device is not supported", null, "INFO");
				}

				return false;
			}
			else
			{
				return true;
			};
		}

		void CreateNotificationChannel()
		{
			// Channels exist from Android 8.0 (API 26); earlier versions show notifications
			// without one.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				string channelName = AppConstants.NotificationChannelName;
				string channelDescription = string.Empty;
				// Uses NotificationChannelName as both the ID and the visible name, which is the
				// ID that SendLocalNotification posts to; creating an existing channel again on
				// each start is allowed.
				NotificationChannel channel = new NotificationChannel(channelName, channelName, NotificationImportance.Default)
				{
					Description = channelDescription
				};

				NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
				notificationManager.CreateNotificationChannel(channel);
			};
		}
	}
	
}
