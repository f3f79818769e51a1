using System;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Text.RegularExpressions;

namespace TalsaTia.Models.Aspects
{
	/// <inheritdoc />
	/// <summary>
	/// Handles an exception thrown by the decorated method and lets execution continue.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method,
					Inherited = false,
					AllowMultiple = false)]

	public class HandleExceptionsAttribute : OnMethodBoundaryAspect
	{
		protected bool isAlert = false;

		private static bool _isSilentSend = false;

		private void SendErrorLogContent(Exception ex, string content)
        {
            ExecutingPlatform.OnAppLaunchActionTriedToPerformSendFBIErrorReportAPI(_isSilentSend);

            try
			{
				string message = ex?.InnerException?.Message + ":" + content + ":" + ex?.Message;

				if (isAlert)
				{
					MainThread.BeginInvokeOnMainThread(() =>
					{
						try
						{
							UserDialogs.Alert(message);
						}
						catch { }
					});
				}
			}
			catch (Exception e)
			{
			}
		}

		/// <inheritdoc />
		/// <summary>
		/// It is called when exception occurs
		/// </summary>
		/// <param name="arg"></param>
		public override void OnException(MethodExecutionArgs arg)
		{
			// Prepare content
			var ex1 = arg.Exception;
			var ex2 = ex1.InnerException;

			bool silentSendCategoryFound = ex1.GetType() == typeof(Microsoft.AppCenter.Crashes.NativeCrashException);
			silentSendCategoryFound |= ex1.GetType() == typeof(System.Threading.Tasks.TaskCanceledException);
			silentSendCategoryFound |= ex1.GetType() == typeof(Microsoft.AppCenter.Crashes.SnapshotDuringCrashException);
			silentSendCategoryFound |= ex1.GetType() == typeof(System.NullReferenceException);

			_isSilentSend = silentSendCategoryFound;

			string detailedError = (ex1?.Message ?? "") + "\n" + (ex2?.Message ?? "");

			var exStr = ex1.ToString();
			var indexTemp = exStr.IndexOf("--- End of stack trace");
			if (indexTemp > 0)
			{
				exStr = exStr.Substring(0, indexTemp);
				exStr = exStr.Trim();
				int spaceIndex = 0;
				spaceIndex = exStr.LastIndexOf(" ");
				if (spaceIndex < 0)
					spaceIndex = exStr.LastIndexOf("\n");
				if (spaceIndex > 0)
				{
					string pattern = "[0-9\\.)]$";
					if (spaceIndex + 1 < exStr.Length && Regex.IsMatch(exStr.Substring(spaceIndex - 1), pattern))
						spaceIndex = exStr.LastIndexOf(" ", spaceIndex);

					string detailedError2 = exStr.Substring(spaceIndex);
					detailedError = detailedError2 + "\n" + detailedError;
				}
			}


            string content = $"{detailedError}\n{ExecutingPlatform.GetAuxiliary()}\n{Device.Idiom}\n{DeviceInfo.Name}\n{DeviceInfo.Model}\n{ex1}\n{ex2}";

			if (Device.RuntimePlatform == Device.Android)
			{
				try
				{
					SendErrorLogContent(ex1, content);
				}
				catch
				{
				}
			}
			else if (Device.RuntimePlatform == Device.UWP || Device.RuntimePlatform == "macOS")
			{
				try
				{
#if DEBUG
                    UserDialogs.Alert(AppResources.ExceptionCalled + ":" + content);
#else
					SendErrorLogContent(ex1, content);
#endif
				}
				catch (Exception e)
				{
				}
			}
			else if (Device.RuntimePlatform == Device.iOS)
			{
				try
				{
					SendErrorLogContent(ex1, content);
				}
				catch
				{
				}
			}
			arg.FlowBehavior = FlowBehavior.Continue;
		}
	}
}
