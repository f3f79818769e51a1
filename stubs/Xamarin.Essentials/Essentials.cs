// Stand-in for Xamarin.Essentials: the device as this machine and the host program play it.
// Files live under TALSATIA_DATA_DIR (default ~/.talsatia), preferences in a file there, connectivity is switched
// by the host (Connectivity.SetNetworkAccess), and browser/launcher/share/clipboard requests are written to
// DeviceRequests, the Requested event and the console, where the host shows them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	/// <summary>App name and version of the running app.</summary>
	public static class AppInfo
	{
		public static string Name => "TalsaTia";
		public static string VersionString => "1.0";
		public static string BuildString => "1";
	}

	/// <summary>Folders of the app: TALSATIA_DATA_DIR, or a folder under the user's home.</summary>
	public static class FileSystem
	{
		public static string AppDataDirectory
		{
			get
			{
				var dir = Environment.GetEnvironmentVariable("TALSATIA_DATA_DIR");
				if (string.IsNullOrEmpty(dir))
					dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".talsatia");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;
	}

	/// <summary>
	/// Preferences read from the file preferences.txt in the app data folder (key TAB value, escaped). The app only
	/// reads them and nothing here writes the file, so without one every key is missing and Get gives the default.
	/// </summary>
	public static class Preferences
	{
		static readonly object _lock = new object();
		static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.txt");

		static Dictionary<string, string> Load()
		{
			var result = new Dictionary<string, string>();
			if (File.Exists(FilePath))
				foreach (var line in File.ReadAllLines(FilePath))
				{
					var parts = line.Split('\t');
					if (parts.Length == 2)
						result[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1]);
				}
			return result;
		}

		public static bool ContainsKey(string key) { lock (_lock) return Load().ContainsKey(key); }

		public static string Get(string key, string defaultValue)
		{
			lock (_lock) return Load().TryGetValue(key, out var value) ? value : defaultValue;
		}
	}

	public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

	public class ConnectivityChangedEventArgs : EventArgs
	{
		public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;
		public NetworkAccess NetworkAccess { get; }
	}

	/// <summary>Network state that the host switches off and on.</summary>
	public static class Connectivity
	{
		public static NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

		public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

		static readonly System.Net.IWebProxy _onlineProxy = System.Net.WebRequest.DefaultWebProxy;

		/// <summary>Called by the host (offline/online): sets the access and raises ConnectivityChanged when it changes.</summary>
		public static void SetNetworkAccess(NetworkAccess access)
		{
			if (NetworkAccess == access) return;
			NetworkAccess = access;
			// Offline, the app's web requests fail as on a phone without a network: they go to a proxy that is not there.
			System.Net.WebRequest.DefaultWebProxy = access == NetworkAccess.Internet ? _onlineProxy : new System.Net.WebProxy("http://127.0.0.1:9");
			ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access));
		}
	}

	public struct DisplayInfo
	{
		public DisplayInfo(double width, double height, double density) { Width = width; Height = height; Density = density; }
		public double Width { get; }
		public double Height { get; }
		public double Density { get; }
	}

	/// <summary>The phone's screen in pixels.</summary>
	public static class DeviceDisplay
	{
		public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2160, 2.75);
	}

	public struct DevicePlatform
	{
		readonly string _name;
		DevicePlatform(string name) => _name = name;
		public static DevicePlatform Android { get; } = new DevicePlatform("Android");
		public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
		public static bool operator ==(DevicePlatform a, DevicePlatform b) => a._name == b._name;
		public static bool operator !=(DevicePlatform a, DevicePlatform b) => a._name != b._name;
		public override bool Equals(object obj) => obj is DevicePlatform p && p == this;
		public override int GetHashCode() => _name?.GetHashCode() ?? 0;
		public override string ToString() => _name ?? "";
	}

	public struct DeviceIdiom
	{
		readonly string _name;
		DeviceIdiom(string name) => _name = name;
		public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
		public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");
		public static bool operator ==(DeviceIdiom a, DeviceIdiom b) => a._name == b._name;
		public static bool operator !=(DeviceIdiom a, DeviceIdiom b) => a._name != b._name;
		public override bool Equals(object obj) => obj is DeviceIdiom i && i == this;
		public override int GetHashCode() => _name?.GetHashCode() ?? 0;
		public override string ToString() => _name ?? "";
	}

	public enum DeviceType { Unknown, Physical, Virtual }

	/// <summary>The host plays an Android phone on this machine.</summary>
	public static class DeviceInfo
	{
		public static string Model => "Host";
		public static string Manufacturer => "TalsaTia host";
		public static string Name => Environment.MachineName;
		public static Version Version => new Version(10, 0);
		public static DevicePlatform Platform => DevicePlatform.Android;
		public static DeviceIdiom Idiom => DeviceIdiom.Phone;
		public static DeviceType DeviceType => DeviceType.Virtual;
	}

	public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

	/// <summary>Permissions of the host: all granted.</summary>
	public static class Permissions
	{
		public abstract class BasePermission { }
		public class Camera : BasePermission { }
		public class Photos : BasePermission { }

		public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
		public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
	}

	/// <summary>What the app asked the device to show (browser, launcher, share, clipboard); the host reads it.</summary>
	public static class DeviceRequests
	{
		public static readonly List<string> All = new List<string>();
		public static event Action<string> Requested;

		internal static void Add(string request)
		{
			lock (All) All.Add(request);
			Console.WriteLine("[device] " + request);
			Requested?.Invoke(request);
		}
	}

	public static class Browser
	{
		public static Task OpenAsync(string uri) { DeviceRequests.Add("browser " + uri); return Task.CompletedTask; }
	}

	public static class Launcher
	{
		public static Task OpenAsync(string uri) { DeviceRequests.Add("launch " + uri); return Task.CompletedTask; }
		public static Task<bool> TryOpenAsync(string uri) { DeviceRequests.Add("launch " + uri); return Task.FromResult(true); }
	}

	public static class Clipboard
	{
		static string _text;
		public static Task SetTextAsync(string text) { _text = text; DeviceRequests.Add("clipboard " + text); return Task.CompletedTask; }
		public static Task<string> GetTextAsync() => Task.FromResult(_text);
	}

	public class ShareTextRequest
	{
		public ShareTextRequest() { }
		public ShareTextRequest(string text) => Text = text;
		public string Title { get; set; }
		public string Text { get; set; }
		public string Uri { get; set; }
	}

	public class ShareFile
	{
		public ShareFile(string fullPath) => FullPath = fullPath;
		public string FullPath { get; }
	}

	public class ShareFileRequest
	{
		public string Title { get; set; }
		public ShareFile File { get; set; }
		public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
	}

	public static class Share
	{
		public static Task RequestAsync(ShareTextRequest request)
		{
			DeviceRequests.Add("share " + string.Join(" ", new[] { request.Title, request.Text, request.Uri }.Where(s => !string.IsNullOrEmpty(s))));
			return Task.CompletedTask;
		}

		public static Task RequestAsync(ShareFileRequest request)
		{
			DeviceRequests.Add("share " + request.Title + " " + request.File?.FullPath);
			return Task.CompletedTask;
		}
	}
}
