// Stand-in for Android and the phone: starts the launcher activity of the Android head as Android does
// (OnCreate, OnStart, OnResume on the main thread), then shows the screen as numbered lines on standard output
// and reads the user's commands from standard input, one a line. The app's own log goes to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Firebase.Iid;
using Firebase.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
	static class Program
	{
		const string Help = "commands: tap N|TEXT, type N|PLACEHOLDER TEXT, back, answer TEXT, select N START END, menu TITLE, " +
			"push MESSAGE|TYPE|URL, opennotification MESSAGE|TYPE|URL, opennotification local ID, token TEXT, photo PATH, notifications on|off, scroll, offline, online, sleep, resume, screen, quit";

		static TextWriter _out;
		static Screen _screen;
		static Type _launcher;
		static TextView _selected;
		static readonly HashSet<Notification> _notified = new HashSet<Notification>();
		static int _requestsShown;

		static int Main(string[] args)
		{
			_out = Console.Out;
			Console.SetOut(Console.Error);
			// Android finds the launcher through the manifest's MAIN/LAUNCHER intent filter, which
			// MainLauncher = true generates. This host instead takes the first type in the app's
			// assembly whose Activity attribute sets MainLauncher, or SampleActivity when --sample
			// is given.
			_launcher = args.Contains("--sample") ? typeof(SampleActivity) : typeof(TalsaTia.Droid.MainActivity).Assembly.GetTypes()
				.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			_screen = new Screen(Application.Context);
			Application.Context.StartActivity(new Intent(Application.Context, _launcher));
			Settle();
			Show();
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				_out.WriteLine("> " + line);
				if (line == "quit") break;
				try
				{
					Run(line);
				}
				catch (Exception e)
				{
					_out.WriteLine("! " + (e is TargetInvocationException ? e.InnerException : e).Message);
				}
				Settle();
				if (!Activity.Running.Any())
				{
					_out.WriteLine("(the app is closed)");
					break;
				}
				Show();
			}
			return 0;
		}

		/// <summary>Waits until the main thread has been idle for a while (at most 15 seconds).</summary>
		static void Settle()
		{
			var until = DateTime.UtcNow.AddSeconds(15);
			while (DateTime.UtcNow < until)
			{
				Thread.Sleep(50);
				if (Looper.MainLooper.IsIdle && DateTime.UtcNow.Ticks - Looper.MainLooper.LastActivity > TimeSpan.FromMilliseconds(400).Ticks)
					return;
			}
		}

		static void Show()
		{
			try
			{
				Looper.MainLooper.Send(() =>
				{
					var activity = Activity.Running.LastOrDefault() as FormsAppCompatActivity;
					_screen.Build(activity?.UpdateShownPage(), activity?.Dialogs ?? new List<object>());
				});
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				_out.WriteLine("! the screen could not be shown whole: " + e.Message);
			}
			var lines = _screen.Lines;
			for (var i = 0; i < lines.Count; i++)
				_out.WriteLine($"{i + 1,3} {lines[i].Text}");
			// What the phone showed outside the app since the last screen: system notifications, share sheets, the browser.
			foreach (var shown in NotificationManager.FromContext(Application.Context).ActiveNotifications.Where(n => _notified.Add(n.Value)))
				_out.WriteLine($"    (notification #{shown.Key} {shown.Value.ContentTitle}: {shown.Value.ContentText})");
			lock (DeviceRequests.All)
				for (; _requestsShown < DeviceRequests.All.Count; _requestsShown++)
					_out.WriteLine($"    ({DeviceRequests.All[_requestsShown]})");
			_out.WriteLine($"    ({(Connectivity.NetworkAccess == NetworkAccess.Internet ? "online" : "offline")}; {Help})");
			_out.Flush();
		}

		static Line Find(string key, Func<Line, bool> usable)
		{
			var lines = _screen.Lines;
			if (int.TryParse(key, out var n))
				return n >= 1 && n <= lines.Count ? lines[n - 1] : throw new ArgumentException("no line " + n);
			return lines.FirstOrDefault(l => usable(l) && string.Equals(l.Text.Trim('[', ']', ' '), key, StringComparison.OrdinalIgnoreCase))
				?? lines.FirstOrDefault(l => usable(l) && l.Text.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
				?? throw new ArgumentException("nothing on the screen is \"" + key + "\"");
		}

		static void OnMain(Action action) => Looper.MainLooper.Send(action);

		static IEnumerable<Xamarin.Forms.Element> Visible(Xamarin.Forms.Element element) =>
			element == null || (element as Xamarin.Forms.VisualElement)?.IsVisible == false ? Enumerable.Empty<Xamarin.Forms.Element>()
				: new[] { element }.Concat(((Xamarin.Forms.IElementController)element).LogicalChildren.SelectMany(Visible));

		static string[] Payload(string text)
		{
			var parts = text.Split('|');
			return new[] { parts[0], parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "" };
		}

		static void Run(string line)
		{
			var space = line.IndexOf(' ');
			var command = space < 0 ? line : line.Substring(0, space);
			var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
			switch (command)
			{
				case "screen":
					return;
				case "scroll":
					// The user swipes the page's first scrolling view to its end.
					OnMain(() =>
					{
						var scroll = Visible((Activity.Running.LastOrDefault() as FormsAppCompatActivity)?.UpdateShownPage()).OfType<Xamarin.Forms.ScrollView>().FirstOrDefault()
							?? throw new ArgumentException("nothing on the screen scrolls");
						scroll.SetScrolledPosition(0, Math.Max(1, scroll.ContentSize.Height - scroll.Height));
					});
					return;
				case "tap":
					var target = Find(rest, l => l.Tap != null);
					if (target.Tap == null) throw new ArgumentException("nothing happens on a tap on \"" + target.Text + "\"");
					OnMain(target.Tap);
					return;
				case "type":
					Type(rest);
					return;
				case "back":
					// As on a phone, the back key dismisses a shown dialog first: an alert answers false, a sheet or prompt null.
					var shown = _screen.Dialogs.LastOrDefault();
					OnMain(() =>
					{
						if (shown is AlertArguments alert) alert.SetResult(false);
						else if (shown is ActionSheetArguments sheet) sheet.SetResult(null);
						else if (shown is PromptArguments prompt) prompt.SetResult(null);
						else Activity.PressBack();
					});
					return;
				case "answer":
					Answer(rest);
					return;
				case "select":
					var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					if (words.Length != 3) throw new ArgumentException("select N START END");
					var view = Find(words[0], l => l.TextView != null).TextView ?? throw new ArgumentException("the line is not selectable text");
					OnMain(() =>
					{
						view.Select(int.Parse(words[1]), int.Parse(words[2]));
						_selected = view;
						_out.WriteLine("(selected \"" + view.Text.Substring(view.SelectionStart, view.SelectionEnd - view.SelectionStart) + "\"; menu: " + string.Join(" / ", view.StartSelectionMenu()) + ")");
					});
					return;
				case "menu":
					if (_selected == null) throw new ArgumentException("select some text first");
					OnMain(() => { if (!_selected.ClickSelectionMenuItem(rest)) throw new ArgumentException("the menu has no \"" + rest + "\""); });
					return;
				case "push":
					var push = Payload(rest);
					// On a phone, messages arrive from Firebase Cloud Messaging. Here the push
					// command builds a RemoteMessage whose data holds message, type and url, and
					// waits until its delivery finishes.
					FirebaseMessaging.Deliver(new RemoteMessage("host", new Dictionary<string, string> { ["message"] = push[0], ["type"] = push[1], ["url"] = push[2] })).Wait();
					return;
				case "opennotification":
					var intent = new Intent(Application.Context, _launcher).AddFlags(ActivityFlags.ClearTop);
					if (rest.StartsWith("local "))
						intent.PutExtra(Plugin.LocalNotification.NotificationCenter.ReturnRequest, int.Parse(rest.Substring(6).Trim()));
					else
					{
						var open = Payload(rest);
						intent.PutExtra("message", open[0]).PutExtra("type", open[1]).PutExtra("url", open[2]);
					}
					Application.Context.StartActivity(intent);
					return;
				case "token":
					Task.Run(() => FirebaseInstanceId.Instance.SetToken(rest)).Wait();
					return;
				case "photo":
					// The file that the next photo taken with the camera or picked from the gallery gives.
					Plugin.Media.CrossMedia.FilePath = rest.Length == 0 ? null : Path.GetFullPath(rest);
					return;
				case "notifications":
					// On Android, whether notifications are allowed is a system setting that the
					// user changes. Here the notifications command sets a static flag, and any
					// argument other than "on" turns them off.
					NotificationManager.Enabled = rest == "on";
					return;
				case "offline":
				case "online":
					// Xamarin.Essentials only reports the network state and cannot set it. This
					// host's Connectivity takes the state from the offline and online commands,
					// set on the main thread.
					OnMain(() => Connectivity.SetNetworkAccess(command == "online" ? NetworkAccess.Internet : NetworkAccess.None));
					return;
				case "sleep":
					OnMain(Activity.SendToBackground);
					return;
				case "resume":
					OnMain(Activity.BringToForeground);
					return;
				default:
					throw new ArgumentException(Help);
			}
		}

		/// <summary>type N TEXT, or type PLACEHOLDER TEXT with the longest placeholder that the words start with.</summary>
		static void Type(string rest)
		{
			var words = rest.Split(' ');
			Line target = null;
			var textFrom = 1;
			if (int.TryParse(words[0], out _))
				target = Find(words[0], l => l.Type != null);
			else
				for (var k = words.Length - 1; k >= 1 && target == null; k--)
				{
					var placeholder = string.Join(" ", words.Take(k));
					target = _screen.Lines.FirstOrDefault(l => l.Type != null && string.Equals(l.Placeholder, placeholder, StringComparison.OrdinalIgnoreCase))
						?? _screen.Lines.FirstOrDefault(l => l.Type != null && l.Placeholder?.StartsWith(placeholder, StringComparison.OrdinalIgnoreCase) == true);
					textFrom = k;
				}
			if (target?.Type == null) throw new ArgumentException("no field to type in is \"" + words[0] + "\"");
			var text = string.Join(" ", words.Skip(textFrom));
			OnMain(() => target.Type(text));
		}

		/// <summary>Answers the oldest dialog: an alert with its accept or cancel text, an action sheet with a button, a prompt with the text.</summary>
		static void Answer(string text)
		{
			var dialog = _screen.Dialogs.FirstOrDefault() ?? throw new ArgumentException("no alert is shown");
			OnMain(() =>
			{
				switch (dialog)
				{
					case AlertArguments alert:
						if (string.Equals(text, alert.Accept, StringComparison.OrdinalIgnoreCase)) alert.SetResult(true);
						else if (string.Equals(text, alert.Cancel, StringComparison.OrdinalIgnoreCase) || alert.Accept == null) alert.SetResult(false);
						else throw new ArgumentException("the alert's answers are " + alert.Accept + " / " + alert.Cancel);
						break;
					case ActionSheetArguments sheet:
						var choice = new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons ?? new string[0])
							.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("the action sheet has no \"" + text + "\"");
						sheet.SetResult(choice);
						break;
					case PromptArguments prompt:
						prompt.SetResult(string.Equals(text, prompt.Cancel, StringComparison.OrdinalIgnoreCase) ? null : text);
						break;
				}
			});
		}
	}

	/// <summary>With --sample the host runs the review renderer library's example app instead of the app.</summary>
	[Activity(Label = "ReviewRenderer sample")]
	class SampleActivity : FormsAppCompatActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			Xamarin.Forms.Forms.Init(this, savedInstanceState);
			LoadApplication(new ReviewRenderer.App());
		}
	}
}
