// Stand-in for Microsoft.AppCenter (AppCenter, Analytics, Crashes): nothing is sent anywhere;
// every call the app makes is written to the console log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		/// <summary>
		/// The app secret is ignored; unlike the real SDK, which starts the listed services, this
		/// only logs their type names.
		/// </summary>
		public static void Start(string appSecret, params Type[] services)
		{
			Log("Start: " + string.Join(", ", services.Select(s => s.Name)));
		}

		public static void SetUserId(string userId)
		{
			Log("SetUserId: " + userId);
		}

		internal static void Log(string text) => Console.WriteLine("[AppCenter] " + text);

		internal static string Format(IDictionary<string, string> properties) =>
			properties == null ? "" : string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
			AppCenter.Log("Event " + name + " {" + AppCenter.Format(properties) + "}");
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class ErrorAttachmentLog
	{
		public string FileName { get; set; }
		public string ContentType { get; set; }
		public byte[] Data { get; set; }

		public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) =>
			new ErrorAttachmentLog { FileName = fileName, ContentType = "text/plain", Data = System.Text.Encoding.UTF8.GetBytes(text ?? "") };
	}

	public class iOSErrorDetails
	{
		public string ExceptionName { get; set; }
		public string ExceptionReason { get; set; }
	}

	public class ErrorReport
	{
		public string Id { get; set; }
		public string StackTrace { get; set; }
		public iOSErrorDetails iOSDetails { get; set; }
	}

	public class SendingErrorReportEventArgs : EventArgs { public ErrorReport Report { get; set; } }
	public class SentErrorReportEventArgs : EventArgs { public ErrorReport Report { get; set; } }
	public class FailedToSendErrorReportEventArgs : EventArgs
	{
		public ErrorReport Report { get; set; }
		public object Exception { get; set; }
	}

	public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

	public static class Crashes
	{
		public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

#pragma warning disable CS0067 // raised only for crash reports, and none is made here
		public static event EventHandler<SendingErrorReportEventArgs> SendingErrorReport;
		public static event EventHandler<SentErrorReportEventArgs> SentErrorReport;
		public static event EventHandler<FailedToSendErrorReportEventArgs> FailedToSendErrorReport;
#pragma warning restore CS0067

		/// <summary>No crash is ever recorded here, so there is no last session crash.</summary>
		public static Task<bool> HasCrashedInLastSessionAsync() => Task.FromResult(false);

		public static Task<ErrorReport> GetLastSessionCrashReportAsync() => Task.FromResult<ErrorReport>(null);

		/// <summary>
		/// Unlike the real SDK, which sends a handled-error report, this only logs the type,
		/// message, properties and attachment file names.
		/// </summary>
		public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
		{
			AppCenter.Log("Error " + exception?.GetType().Name + ": " + exception?.Message + " {" + AppCenter.Format(properties) + "}"
				+ string.Concat((attachments ?? new ErrorAttachmentLog[0]).Select(a => " +" + a?.FileName)));
		}
	}
}
