// Stand-in for Plugin.LocalNotification: nothing reaches a device. Shown notifications are kept in
// NotificationCenter.Current.Requests, where the host can read them, and written to the console log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.LocalNotification
{
	public class NotificationRequestSchedule
	{
		public DateTime? NotifyTime { get; set; }
	}

	public class NotificationRequest
	{
		public int NotificationId { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string ReturningData { get; set; }
		public NotificationRequestSchedule Schedule { get; set; } = new NotificationRequestSchedule();
	}

	public interface INotificationService
	{
		Task<bool> Show(NotificationRequest request);
		bool Cancel(params int[] notificationIdList);
	}

	public partial class NotificationService : INotificationService
	{
		readonly List<NotificationRequest> _requests = new List<NotificationRequest>();

		/// <summary>The notifications shown or scheduled and not cancelled, oldest first.</summary>
		public IReadOnlyList<NotificationRequest> Requests { get { lock (_requests) return _requests.ToList(); } }

		public Task<bool> Show(NotificationRequest request)
		{
			lock (_requests)
			{
				_requests.RemoveAll(r => r.NotificationId == request.NotificationId);
				_requests.Add(request);
			}
			Console.WriteLine($"[LocalNotification] Show #{request.NotificationId} at {request.Schedule?.NotifyTime}: {request.Title} - {request.Description}");
			return Task.FromResult(true);
		}

		public bool Cancel(params int[] notificationIdList)
		{
			lock (_requests)
				_requests.RemoveAll(r => notificationIdList.Contains(r.NotificationId));
			Console.WriteLine("[LocalNotification] Cancel " + string.Join(", ", notificationIdList));
			return true;
		}
	}

	public static class NotificationCenter
	{
		public static NotificationService Current { get; } = new NotificationService();

		public static bool CreateNotificationChannel()
		{
			Console.WriteLine("[LocalNotification] CreateNotificationChannel");
			return true;
		}

		/// <summary>The intent extra that names the tapped notification's id (the host puts it in the intent it starts).</summary>
		public const string ReturnRequest = "Plugin.LocalNotification.RETURN_REQUEST";

		/// <summary>Android: the activity got an intent; when it names a shown notification, NotificationTapped is raised with it.</summary>
		public static bool NotifyNotificationTapped(Android.Content.Intent intent)
		{
			var id = intent?.GetIntExtra(ReturnRequest, int.MinValue) ?? int.MinValue;
			var request = Current.Requests.FirstOrDefault(r => r.NotificationId == id);
			if (request == null)
				return false;
			Current.OnNotificationTapped(new NotificationEventArgs { Request = request });
			return true;
		}
	}

	public class NotificationEventArgs : EventArgs
	{
		public NotificationRequest Request { get; set; }
	}

	public delegate void NotificationTappedEventHandler(NotificationEventArgs e);

	public partial class NotificationService
	{
		public event NotificationTappedEventHandler NotificationTapped;

		internal void OnNotificationTapped(NotificationEventArgs e) => NotificationTapped?.Invoke(e);
	}
}
