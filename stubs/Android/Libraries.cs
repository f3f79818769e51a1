// Stand-in for the Android libraries that the Android head calls: AndroidX (Core, CardView), Firebase (Iid,
// Messaging), Google Play Services (Android.Gms.Common), WindowsAzure.Messaging (the notification hub, held in
// memory), Plugin.CurrentActivity, and the Android parts of Xamarin.Essentials (Platform) and Rg.Plugins.Popup
// (Popup). Firebase tokens and messages come from the host (FirebaseInstanceId.SetToken, FirebaseMessaging.Deliver).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id);
	}
}

namespace AndroidX.Core.App
{
	public static class NotificationCompat
	{
		public class Builder : Java.Lang.Object
		{
			readonly Notification _notification = new Notification();

			public Builder(Context context, string channelId) { _notification.ChannelId = channelId; }

			public Builder SetContentTitle(string title) { _notification.ContentTitle = title; return this; }
			public Builder SetContentText(string text) { _notification.ContentText = text; return this; }
			public Builder SetSmallIcon(int icon) { _notification.SmallIcon = icon; return this; }
			public Builder SetAutoCancel(bool autoCancel) { _notification.AutoCancel = autoCancel; return this; }
			public Builder SetShowWhen(bool show) { _notification.ShowWhen = show; return this; }
			public Builder SetContentIntent(PendingIntent intent) { _notification.ContentIntent = intent; return this; }
			public Builder SetChannelId(string channelId) { _notification.ChannelId = channelId; return this; }
			public Notification Build() => _notification;
		}
	}
}

namespace AndroidX.CardView.Widget
{
	public class CardView : Android.Views.ViewGroup
	{
		public CardView(Context context) : base(context) { }
	}
}

namespace Firebase.Iid
{
	/// <summary>The device's Firebase token, which the host gives (token command).</summary>
	public class FirebaseInstanceId
	{
		public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

		public string Token { get; private set; }

		/// <summary>Firebase refreshes the token: each FirebaseInstanceIdService of the app gets OnTokenRefresh.</summary>
		public void SetToken(string token)
		{
			Token = token;
			foreach (var service in Service.CreateServices<FirebaseInstanceIdService>())
				service.OnTokenRefresh();
		}
	}

	public abstract class FirebaseInstanceIdService : Service
	{
		public virtual void OnTokenRefresh() { }
	}
}

namespace Firebase.Messaging
{
	public class RemoteMessage : Java.Lang.Object
	{
		public RemoteMessage(string from, IDictionary<string, string> data)
		{
			From = from;
			Data = data;
		}

		public string From { get; }
		public IDictionary<string, string> Data { get; }
	}

	public abstract class FirebaseMessagingService : Service
	{
		public virtual void OnMessageReceived(RemoteMessage message) { }
	}

	public static class FirebaseMessaging
	{
		/// <summary>A message arrives: each FirebaseMessagingService of the app gets it on a worker thread.</summary>
		public static Task Deliver(RemoteMessage message) => Task.Run(() =>
		{
			foreach (var service in Service.CreateServices<FirebaseMessagingService>())
				service.OnMessageReceived(message);
		});
	}
}

namespace Android.Gms.Common
{
	public static class ConnectionResult
	{
		public const int Success = 0;
		public const int ServiceMissing = 1;
	}

	/// <summary>The host phone has Play Services.</summary>
	public class GoogleApiAvailability
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

		public bool IsUserResolvableError(int errorCode) => errorCode == ConnectionResult.ServiceMissing;

		public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : errorCode == ConnectionResult.ServiceMissing ? "SERVICE_MISSING" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
	}
}

namespace WindowsAzure.Messaging
{
	public class Registration
	{
		public string RegistrationId { get; internal set; }
		public string PNSHandle { get; internal set; }
		public IReadOnlyList<string> Tags { get; internal set; }
	}

	public class TemplateRegistration : Registration
	{
		public string TemplateName { get; internal set; }
		public string BodyTemplate { get; internal set; }
	}

	/// <summary>
	/// A notification hub held in memory, one per hub path and endpoint: this device's native registration and its
	/// template registrations by name, with their tags.
	/// </summary>
	public class NotificationHub
	{
		static readonly Dictionary<string, List<Registration>> _hubs = new Dictionary<string, List<Registration>>();
		readonly string _key;

		public NotificationHub(string notificationHubPath, string connectionString, Context context)
		{
			if (string.IsNullOrEmpty(notificationHubPath))
				throw new ArgumentException("notificationHubPath");
			var endpoint = (connectionString ?? "").Split(';').Select(p => p.Trim())
				.FirstOrDefault(p => p.StartsWith("Endpoint=", StringComparison.OrdinalIgnoreCase))?.Substring("Endpoint=".Length);
			if (string.IsNullOrEmpty(endpoint))
				throw new ArgumentException("connectionString has no Endpoint");
			_key = endpoint.TrimEnd('/') + "/" + notificationHubPath;
		}

		T Save<T>(T registration, Func<Registration, bool> replaces) where T : Registration
		{
			if (string.IsNullOrEmpty(registration.PNSHandle))
				throw new ArgumentException("pnsHandle");
			lock (_hubs)
			{
				if (!_hubs.TryGetValue(_key, out var list))
					_hubs[_key] = list = new List<Registration>();
				list.RemoveAll(r => replaces(r));
				registration.RegistrationId = Guid.NewGuid().ToString("N");
				list.Add(registration);
			}
			Console.WriteLine($"[hub] {_key}: {(registration as TemplateRegistration)?.TemplateName ?? "native"} registration, tags {string.Join(",", registration.Tags)}");
			return registration;
		}

		public Registration Register(string pnsHandle, params string[] tags) =>
			Save(new Registration { PNSHandle = pnsHandle, Tags = (tags ?? new string[0]).ToList() }, r => !(r is TemplateRegistration));

		public TemplateRegistration RegisterTemplate(string pnsHandle, string templateName, string template, params string[] tags) =>
			Save(new TemplateRegistration { PNSHandle = pnsHandle, TemplateName = templateName, BodyTemplate = template, Tags = (tags ?? new string[0]).ToList() },
				r => (r as TemplateRegistration)?.TemplateName == templateName);

		/// <summary>Removes this device's native registration.</summary>
		public void Unregister()
		{
			lock (_hubs)
				if (_hubs.TryGetValue(_key, out var list))
					list.RemoveAll(r => !(r is TemplateRegistration));
		}
	}
}

namespace Plugin.CurrentActivity
{
	public interface ICurrentActivity
	{
		Activity Activity { get; set; }
	}

	public class CrossCurrentActivity : ICurrentActivity
	{
		public static ICurrentActivity Current { get; } = new CrossCurrentActivity();

		public Activity Activity { get; set; }
	}
}

namespace Xamarin.Essentials
{
	/// <summary>The Android part of Xamarin.Essentials: the activity it runs in. Permission requests are granted at once here, so results need no forwarding.</summary>
	public static class Platform
	{
		public static Activity CurrentActivity { get; private set; }

		public static Context AppContext => Application.Context;

		public static void Init(Activity activity, Bundle bundle) { CurrentActivity = activity; }

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
	}
}

namespace Rg.Plugins.Popup
{
	using Rg.Plugins.Popup.Services;

	/// <summary>The Android part of Rg.Plugins.Popup: the back key reaches the popup on top.</summary>
	public static class Popup
	{
		public static bool IsInitialized { get; private set; }

		public static void Init(Context context, Bundle bundle) { IsInitialized = true; }

		/// <summary>
		/// With a popup shown, the top popup gets the back key and is closed unless it handles it; true. With none,
		/// the given handler runs; false.
		/// </summary>
		public static bool SendBackPressed(Action backPressedHandler = null)
		{
			var top = PopupNavigation.Instance.PopupStack.LastOrDefault();
			if (top == null)
			{
				backPressedHandler?.Invoke();
				return false;
			}
			if (!top.SendBackButtonPressed())
				PopupNavigation.Instance.RemovePageAsync(top);
			return true;
		}
	}
}
