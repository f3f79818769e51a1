// Stand-in for Mono.Android (the Android API as Xamarin.Android binds it): only the members that the Android head
// calls, doing plain work in this process. Activities and services are created by StartActivity and by the
// host; the main thread is Looper.MainLooper, a queue that runs on its own thread; notifications are kept in
// NotificationManager and written to the console; bitmaps are decoded, scaled and encoded by SkiaSharp.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using SkiaSharp;

namespace Java.Lang
{
	/// <summary>Base of the bound Java objects.</summary>
	public class Object : IDisposable
	{
		public void Dispose() { }
	}

	public interface ICharSequence
	{
		int Length();
	}

	/// <summary>Plain text as a char sequence.</summary>
	public class String : Object, ICharSequence
	{
		readonly string _value;
		public String(string value) { _value = value ?? ""; }
		public int Length() => _value.Length;
		public override string ToString() => _value;
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute { }

	/// <summary>Resource ids are the designer's constants here; nothing to update.</summary>
	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}

namespace Android.Util
{
	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }

	/// <summary>The screen of Xamarin.Essentials' DeviceDisplay: 1080 x 2160 pixels at density 2.75.</summary>
	public class DisplayMetrics
	{
		public float Density { get; } = 2.75f;
		public float ScaledDensity { get; } = 2.75f;
		public int WidthPixels { get; } = 1080;
		public int HeightPixels { get; } = 2160;
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		public void PutString(string key, string value) => _values[key] = value;
		public void PutInt(string key, int value) => _values[key] = value;
		public string GetString(string key) => _values.TryGetValue(key, out var value) ? value as string : null;
		public int GetInt(string key, int defaultValue) => _values.TryGetValue(key, out var value) && value is int i ? i : defaultValue;
		public bool ContainsKey(string key) => _values.ContainsKey(key);
	}

	public enum BuildVersionCodes { Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30 }

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>The phone plays Android 11.</summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
		}
	}

	/// <summary>
	/// The main thread: a queue of work run one item at a time on its own thread, with a synchronization context
	/// that brings awaits back to it. An exception that escapes a work item is written to the error output (on a
	/// phone it would end the app).
	/// </summary>
	public sealed class Looper
	{
		readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		readonly Thread _thread;
		int _busy;

		public static Looper MainLooper { get; } = new Looper();

		Looper()
		{
			_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			_thread.Start();
		}

		public bool IsCurrentThread => Thread.CurrentThread == _thread;

		/// <summary>When the queue last ran a work item (UTC ticks).</summary>
		public long LastActivity { get; private set; } = DateTime.UtcNow.Ticks;

		/// <summary>True while no work item is queued or running.</summary>
		public bool IsIdle => _queue.Count == 0 && Volatile.Read(ref _busy) == 0;

		public void Post(Action action) => _queue.Add(action);

		/// <summary>Runs the action on the main thread and waits for it.</summary>
		public void Send(Action action)
		{
			if (IsCurrentThread)
			{
				action();
				return;
			}
			var done = new TaskCompletionSource<bool>();
			Post(() =>
			{
				try { action(); done.SetResult(true); }
				catch (Exception e) { done.SetException(e); }
			});
			done.Task.GetAwaiter().GetResult();
		}

		void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
			foreach (var action in _queue.GetConsumingEnumerable())
			{
				Interlocked.Exchange(ref _busy, 1);
				try { action(); }
				catch (Exception e) { Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e); }
				finally
				{
					LastActivity = DateTime.UtcNow.Ticks;
					Interlocked.Exchange(ref _busy, 0);
				}
			}
		}

		class LooperSynchronizationContext : SynchronizationContext
		{
			readonly Looper _looper;
			public LooperSynchronizationContext(Looper looper) { _looper = looper; }
			public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => _looper.Send(() => d(state));
			public override SynchronizationContext CreateCopy() => this;
		}
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

	[Flags]
	public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
	/// <summary>The app's resources: ids are the constants of the app's Resource class.</summary>
	public class Resources : Java.Lang.Object
	{
		public class NotFoundException : Exception
		{
			public NotFoundException(string message) : base(message) { }
		}

		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

		/// <summary>The folder of the app's resource files (drawable/NAME.png), copied beside the program.</summary>
		public static string Directory => System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");

		static Type ResourceClass(string defType)
		{
			var resource = Application.AppAssembly?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.IsClass && !t.IsNested);
			return resource?.GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, defType, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The id of the named resource, or 0.</summary>
		public int GetIdentifier(string name, string defType, string defPackage)
		{
			var field = ResourceClass(defType)?.GetField(name ?? "", BindingFlags.Public | BindingFlags.Static);
			return field != null ? (int)field.GetValue(null) : 0;
		}

		public string GetResourceEntryName(int resId)
		{
			var resource = Application.AppAssembly?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.IsClass && !t.IsNested);
			var field = resource?.GetNestedTypes().SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == resId);
			if (field == null)
				throw new NotFoundException("Resource ID #0x" + resId.ToString("x"));
			return field.Name;
		}

		/// <summary>A drawable resource, read from Directory/drawable/NAME.png.</summary>
		public Drawable GetDrawable(int id)
		{
			var path = System.IO.Path.Combine(Directory, "drawable", GetResourceEntryName(id) + ".png");
			if (!File.Exists(path))
				throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " has no file " + path);
			var bytes = File.ReadAllBytes(path);
			return new BitmapDrawable(this, BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length));
		}
	}
}

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string NotificationService = "notification";

		public virtual string PackageName => Application.AppAssembly?.GetName().Name;

		public virtual Resources Resources => Application.AppResources;

		public virtual Java.Lang.Object GetSystemService(string name) => name == NotificationService ? NotificationManager.Instance : null;

		/// <summary>
		/// Starts the intent's activity: a single-top activity that is already running gets OnNewIntent, else a new
		/// one is created and gets OnCreate, then OnStart and OnResume, on the main thread.
		/// </summary>
		public void StartActivity(Intent intent) => Looper.MainLooper.Post(() => Activity.Launch(intent));
	}

	public class ContextWrapper : Context
	{
	}

	[Flags]
	public enum ActivityFlags { ClearTop = 67108864, NewTask = 268435456, SingleTop = 536870912 }

	public class Intent : Java.Lang.Object
	{
		public Intent() { }

		public Intent(Context packageContext, Type type) { Component = type; }

		public Intent(string action) { Action = action; }

		public string Action { get; set; }

		/// <summary>The class of the activity or service that the intent names.</summary>
		public Type Component { get; set; }

		public ActivityFlags Flags { get; set; }

		public Bundle Extras { get; private set; }

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public Intent PutExtra(string name, string value)
		{
			(Extras = Extras ?? new Bundle()).PutString(name, value);
			return this;
		}

		public Intent PutExtra(string name, int value)
		{
			(Extras = Extras ?? new Bundle()).PutInt(name, value);
			return this;
		}

		public string GetStringExtra(string name) => Extras?.GetString(name);

		public int GetIntExtra(string name, int defaultValue) => Extras?.GetInt(name, defaultValue) ?? defaultValue;
	}
}

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public LaunchMode LaunchMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
	}

	/// <summary>The app's process: its context, assembly and resources.</summary>
	public class Application : ContextWrapper
	{
		public static Context Context { get; } = new Application();

		/// <summary>The assembly of the app's activities (set when the first activity starts).</summary>
		public static Assembly AppAssembly { get; internal set; }

		internal static Resources AppResources { get; } = new Resources();
	}

	public class Service : ContextWrapper
	{
		/// <summary>
		/// Creates each service of the loaded assemblies that derives from T, as Android does for the services the
		/// manifest declares for an intent.
		/// </summary>
		public static IEnumerable<T> CreateServices<T>() where T : Service =>
			AppDomain.CurrentDomain.GetAssemblies()
				.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
				.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ServiceAttribute>() != null)
				.Select(t => (T)Activator.CreateInstance(t)).ToList();
	}

	public class Window : Java.Lang.Object
	{
		public List<WindowFeatures> Features { get; } = new List<WindowFeatures>();

		public bool RequestFeature(WindowFeatures featureId)
		{
			Features.Add(featureId);
			return true;
		}
	}

	public class Activity : ContextWrapper
	{
		static readonly List<Activity> _running = new List<Activity>();

		/// <summary>The activities created and not finished, last started on top.</summary>
		public static IReadOnlyList<Activity> Running { get { lock (_running) return _running.ToList(); } }

		public Intent Intent { get; set; }
		public Window Window { get; } = new Window();
		public int ThemeResId { get; private set; }
		public ScreenOrientation RequestedOrientation { get; set; }
		public bool IsFinishing { get; private set; }

		public virtual void SetTheme(int resid) { ThemeResId = resid; }

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnRestart() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }

		/// <summary>Back with nothing to go back to finishes the activity.</summary>
		public virtual void OnBackPressed() => Finish();

		public void Finish()
		{
			if (IsFinishing) return;
			IsFinishing = true;
			lock (_running) _running.Remove(this);
			OnPause();
			OnStop();
			OnDestroy();
		}

		internal static void Launch(Intent intent)
		{
			var type = intent.Component ?? throw new ArgumentException("The intent names no activity");
			Application.AppAssembly = Application.AppAssembly ?? type.Assembly;
			var top = Running.LastOrDefault();
			var singleTop = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
			var running = Running.LastOrDefault(a => a.GetType() == type);
			if (running != null && (running == top && singleTop || intent.Flags.HasFlag(ActivityFlags.ClearTop)))
			{
				running.OnNewIntent(intent);
				return;
			}
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			lock (_running) _running.Add(activity);
			activity.OnCreate(null);
			activity.OnStart();
			activity.OnResume();
		}

		/// <summary>The phone's back key, given to the top activity.</summary>
		public static void PressBack() => Running.LastOrDefault()?.OnBackPressed();

		/// <summary>The user leaves the app (home key): the top activity is paused and stopped.</summary>
		public static void SendToBackground()
		{
			var top = Running.LastOrDefault();
			top?.OnPause();
			top?.OnStop();
		}

		/// <summary>The user comes back to the app: the top activity is restarted, started and resumed.</summary>
		public static void BringToForeground()
		{
			var top = Running.LastOrDefault();
			top?.OnRestart();
			top?.OnStart();
			top?.OnResume();
		}
	}

	public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance)
		{
			Id = id;
			Name = name;
			Importance = importance;
		}

		public string Id { get; }
		public string Name { get; }
		public NotificationImportance Importance { get; }
		public string Description { get; set; }
	}

	public class Notification : Java.Lang.Object
	{
		public string ChannelId { get; set; }
		public string ContentTitle { get; set; }
		public string ContentText { get; set; }
		public int SmallIcon { get; set; }
		public bool AutoCancel { get; set; }
		public bool ShowWhen { get; set; }
		public PendingIntent ContentIntent { get; set; }
	}

	/// <summary>The status bar: channels and the notifications shown, by id, which the host lists and taps.</summary>
	public class NotificationManager : Java.Lang.Object
	{
		readonly Dictionary<string, NotificationChannel> _channels = new Dictionary<string, NotificationChannel>();
		readonly Dictionary<int, Notification> _shown = new Dictionary<int, Notification>();

		internal static NotificationManager Instance { get; } = new NotificationManager();

		public static NotificationManager FromContext(Context context) => Instance;

		public IReadOnlyDictionary<int, Notification> ActiveNotifications { get { lock (_shown) return new Dictionary<int, Notification>(_shown); } }

		/// <summary>The phone's setting for the app's notifications, which the host switches (notifications on|off).</summary>
		public static bool Enabled { get; set; } = true;

		public bool AreNotificationsEnabled() => Enabled;

		public void CreateNotificationChannel(NotificationChannel channel)
		{
			if (string.IsNullOrEmpty(channel?.Id))
				throw new ArgumentNullException(nameof(channel), "The channel has no id");
			lock (_channels) _channels[channel.Id] = channel;
		}

		/// <summary>Shows the notification under the id, replacing the one shown there; a notification whose channel does not exist is not shown.</summary>
		public void Notify(int id, Notification notification)
		{
			lock (_channels)
				if (notification.ChannelId == null || !_channels.ContainsKey(notification.ChannelId))
				{
					Console.WriteLine($"[notification] not posted: no channel \"{notification.ChannelId}\"");
					return;
				}
			lock (_shown) _shown[id] = notification;
			Console.WriteLine($"[notification] #{id} {notification.ContentTitle}: {notification.ContentText}");
		}

		/// <summary>The user taps the notification shown under the id: its intent is sent, and an auto-cancel one goes away.</summary>
		public bool Tap(int id)
		{
			Notification notification;
			lock (_shown)
			{
				if (!_shown.TryGetValue(id, out notification)) return false;
				if (notification.AutoCancel) _shown.Remove(id);
			}
			notification.ContentIntent?.Send();
			return true;
		}

		public void Cancel(int id) { lock (_shown) _shown.Remove(id); }
	}

	[Flags]
	public enum PendingIntentFlags { OneShot = 1073741824, NoCreate = 536870912, CancelCurrent = 268435456, UpdateCurrent = 134217728, Immutable = 67108864 }

	public class PendingIntent : Java.Lang.Object
	{
		readonly Context _context;
		readonly Intent _intent;
		readonly PendingIntentFlags _flags;
		bool _sent;

		PendingIntent(Context context, Intent intent, PendingIntentFlags flags)
		{
			_context = context;
			_intent = intent;
			_flags = flags;
		}

		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, flags);

		/// <summary>Starts the activity; a one-shot intent is sent only once.</summary>
		public void Send()
		{
			if (_sent && _flags.HasFlag(PendingIntentFlags.OneShot))
				throw new InvalidOperationException("The one-shot pending intent was sent already");
			_sent = true;
			_context.StartActivity(_intent);
		}
	}
}

namespace Android.Views
{
	public enum WindowFeatures { ActionBar = 8, NoTitle = 1 }

	public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = -2147483648 }

	public class View : Java.Lang.Object
	{
		public View(Context context) { Context = context; }

		public Context Context { get; }
		public Resources Resources => Context?.Resources ?? Application.AppResources;
		public Drawable Background { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Focusable { get; set; }
		public bool LongClickable { get; set; }
		public bool IsFocused { get; private set; }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }

		public event EventHandler Click;

		/// <summary>A tap on the view: raises Click when the view is enabled.</summary>
		public bool PerformClick()
		{
			if (!Enabled || Click == null) return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		public bool RequestFocus()
		{
			IsFocused = Focusable;
			return IsFocused;
		}

		public void ClearFocus() { IsFocused = false; }

		public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
			SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));

		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
		{
			MeasuredWidth = measuredWidth;
			MeasuredHeight = measuredHeight;
		}

		public static class MeasureSpec
		{
			const int ModeMask = -1073741824;

			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);
			public static int GetSize(int measureSpec) => measureSpec & ~ModeMask;
			public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & ModeMask);
		}
	}

	public class ViewGroup : View
	{
		public ViewGroup(Context context) : base(context) { }
	}

	public interface IMenuItem
	{
		int ItemId { get; }
		int GroupId { get; }
		string Title { get; }
	}

	public interface IMenu
	{
		/// <summary>The item at the index; past the end it throws, as Java's list does.</summary>
		IMenuItem GetItem(int index);
		void RemoveItem(int id);
		IMenuItem Add(int groupId, int itemId, int order, string title);
		int Size();
	}

	/// <summary>A menu: its items in order.</summary>
	public class Menu : IMenu
	{
		class Item : IMenuItem
		{
			public int ItemId { get; set; }
			public int GroupId { get; set; }
			public int Order { get; set; }
			public string Title { get; set; }
		}

		readonly List<Item> _items = new List<Item>();

		public IMenuItem GetItem(int index) => _items[index];

		public void RemoveItem(int id) => _items.RemoveAll(i => i.ItemId == id);

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			var item = new Item { GroupId = groupId, ItemId = itemId, Order = order, Title = title };
			var at = _items.FindIndex(i => i.Order > order);
			_items.Insert(at < 0 ? _items.Count : at, item);
			return item;
		}

		public int Size() => _items.Count;
	}

	/// <summary>A contextual action mode (the text selection menu).</summary>
	public class ActionMode : Java.Lang.Object
	{
		readonly ICallback _callback;

		public ActionMode(ICallback callback, IMenu menu)
		{
			_callback = callback;
			Menu = menu;
		}

		public IMenu Menu { get; }
		public bool IsFinished { get; private set; }

		public void Finish()
		{
			if (IsFinished) return;
			IsFinished = true;
			_callback?.OnDestroyActionMode(this);
		}

		public interface ICallback
		{
			bool OnActionItemClicked(ActionMode mode, IMenuItem item);
			bool OnCreateActionMode(ActionMode mode, IMenu menu);
			void OnDestroyActionMode(ActionMode mode);
			bool OnPrepareActionMode(ActionMode mode, IMenu menu);
		}

		public abstract class Callback2 : Java.Lang.Object, ICallback
		{
			public abstract bool OnActionItemClicked(ActionMode mode, IMenuItem item);
			public abstract bool OnCreateActionMode(ActionMode mode, IMenu menu);
			public abstract void OnDestroyActionMode(ActionMode mode);
			public abstract bool OnPrepareActionMode(ActionMode mode, IMenu menu);
		}
	}
}

namespace Android.Widget
{
	using Android.Text;

	/// <summary>
	/// A text view: keeps its text with spans, colour, typeface, size and a selection. Measuring wraps the text at
	/// word boundaries with an average glyph width of half the text size. For a selectable text the host opens the
	/// selection menu (system items Copy and Select all, then what the custom callback adds or removes) and picks
	/// an item.
	/// </summary>
	public class TextView : View
	{
		public const int CopyId = 16908321;
		public const int SelectAllId = 16908319;

		Java.Lang.ICharSequence _text = new Java.Lang.String("");
		float _textSizePx = 14 * 2.75f;
		ActionMode _actionMode;

		public TextView(Context context) : base(context) { }

		public enum BufferType { Normal, Spannable, Editable }

		public string Text
		{
			get => _text.ToString();
			set => TextFormatted = new Java.Lang.String(value);
		}

		public Java.Lang.ICharSequence TextFormatted
		{
			get => _text;
			set
			{
				_text = value ?? new Java.Lang.String("");
				if (SelectionEnd > _text.Length())
					SelectionStart = SelectionEnd = -1;
			}
		}

		public int SelectionStart { get; private set; } = -1;
		public int SelectionEnd { get; private set; } = -1;
		public bool IsTextSelectable { get; private set; }
		public Color CurrentTextColor { get; private set; } = new Color(0, 0, 0, 255);
		public Typeface Typeface { get; set; } = Typeface.Default;
		public PaintFlags PaintFlags { get; set; }
		public float LineSpacingExtra { get; private set; }
		public float LineSpacingMultiplier { get; private set; } = 1;
		public int CompoundDrawablePadding { get; set; }
		public Drawable[] CompoundDrawables { get; private set; } = new Drawable[4];
		public ActionMode.ICallback CustomSelectionActionModeCallback { get; set; }

		/// <summary>Text size in scaled pixels.</summary>
		public float TextSize
		{
			get => _textSizePx / Resources.DisplayMetrics.ScaledDensity;
			set => _textSizePx = value * Resources.DisplayMetrics.ScaledDensity;
		}

		public void SetText(string text, BufferType type) => Text = text;

		public void SetTextSize(ComplexUnitType unit, float size) =>
			_textSizePx = unit == ComplexUnitType.Px ? size : size * (unit == ComplexUnitType.Sp ? Resources.DisplayMetrics.ScaledDensity : Resources.DisplayMetrics.Density);

		public void SetTextColor(Color color) => CurrentTextColor = color;

		public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = Typeface.Create(tf, style);

		public void SetLineSpacing(float add, float mult)
		{
			LineSpacingExtra = add;
			LineSpacingMultiplier = mult;
		}

		public void SetTextIsSelectable(bool selectable)
		{
			IsTextSelectable = selectable;
			Focusable = Focusable || selectable;
			LongClickable = LongClickable || selectable;
		}

		public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom) =>
			CompoundDrawables = new[] { left, top, right, bottom };

		/// <summary>The user selects the characters from start to end (a long press and drag): the view takes focus.</summary>
		public void Select(int start, int end)
		{
			if (!IsTextSelectable)
				throw new InvalidOperationException("The text is not selectable");
			if (start < 0 || end > _text.Length() || start > end)
				throw new ArgumentOutOfRangeException(nameof(start), $"The selection {start}-{end} is outside the text (0-{_text.Length()})");
			RequestFocus();
			SelectionStart = start;
			SelectionEnd = end;
		}

		/// <summary>Opens the selection menu as Android does after a selection, and gives the titles of its items.</summary>
		public IList<string> StartSelectionMenu()
		{
			var menu = new Menu();
			menu.Add(0, CopyId, 1, "Copy");
			menu.Add(0, SelectAllId, 2, "Select all");
			_actionMode = new ActionMode(CustomSelectionActionModeCallback, menu);
			if (CustomSelectionActionModeCallback != null
				&& (!CustomSelectionActionModeCallback.OnCreateActionMode(_actionMode, menu) || !CustomSelectionActionModeCallback.OnPrepareActionMode(_actionMode, menu)))
			{
				_actionMode = null;
				return new List<string>();
			}
			return Enumerable.Range(0, menu.Size()).Select(i => menu.GetItem(i).Title).ToList();
		}

		/// <summary>Picks the item with the title in the selection menu (opening it first); false when there is no such item.</summary>
		public bool ClickSelectionMenuItem(string title)
		{
			if (_actionMode == null || _actionMode.IsFinished)
				StartSelectionMenu();
			var mode = _actionMode;
			if (mode == null) return false;
			var item = Enumerable.Range(0, mode.Menu.Size()).Select(i => mode.Menu.GetItem(i))
				.FirstOrDefault(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase));
			if (item == null) return false;
			if (CustomSelectionActionModeCallback?.OnActionItemClicked(mode, item) != true)
			{
				if (item.ItemId == SelectAllId)
				{
					SelectionStart = 0;
					SelectionEnd = _text.Length();
					return true;
				}
				if (item.ItemId == CopyId)
					Console.WriteLine("[device] clipboard " + Text.Substring(Math.Max(0, SelectionStart), Math.Max(0, SelectionEnd - Math.Max(0, SelectionStart))));
				mode.Finish();
			}
			return true;
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var width = MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.Unspecified ? int.MaxValue : MeasureSpec.GetSize(widthMeasureSpec);
			var charsPerLine = Math.Max(1, (int)(width / (_textSizePx / 2)));
			var lines = 0;
			var longest = 0;
			foreach (var paragraph in Text.Split('\n'))
			{
				var length = 0;
				lines++;
				foreach (var word in paragraph.Split(' '))
				{
					var needed = length == 0 ? word.Length : length + 1 + word.Length;
					if (needed > charsPerLine && length > 0)
					{
						lines += (word.Length - 1) / charsPerLine + 1;
						length = word.Length % charsPerLine;
					}
					else
						length = needed;
					longest = Math.Max(longest, Math.Min(length, charsPerLine));
				}
			}
			var lineHeight = _textSizePx * 1.17f * LineSpacingMultiplier + LineSpacingExtra;
			var measuredWidth = (int)Math.Ceiling(Math.Min(width, longest * _textSizePx / 2));
			var measuredHeight = (int)Math.Ceiling(lines * lineHeight);
			if (MeasureSpec.GetMode(heightMeasureSpec) != MeasureSpecMode.Unspecified)
				measuredHeight = Math.Min(measuredHeight, MeasureSpec.GetSize(heightMeasureSpec));
			SetMeasuredDimension(measuredWidth, measuredHeight);
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context)
		{
			Focusable = true;
		}
	}

	/// <summary>A seek bar: progress from 0 to Max, drawn by ProgressDrawable and Thumb.</summary>
	public class SeekBar : View
	{
		public SeekBar(Context context) : base(context) { }

		public int Max { get; set; } = 100;
		public int Progress { get; set; }
		public Drawable ProgressDrawable { get; set; } = new ColorDrawable(new Color(0, 133, 119, 255));
		public Drawable Thumb { get; set; } = new ColorDrawable(new Color(0, 133, 119, 255));
	}
}

namespace Android.Graphics
{
	public struct Color
	{
		public Color(byte r, byte g, byte b, byte a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}

		public Color(int argb) : this((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24)) { }

		public byte A { get; }
		public byte R { get; }
		public byte G { get; }
		public byte B { get; }

		public static Color Transparent => new Color(0);

		public int ToArgb() => A << 24 | R << 16 | G << 8 | B;

		public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
	}

	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

	[Flags]
	public enum PaintFlags { UnderlineText = 8, StrikeThruText = 16 }

	public class Typeface : Java.Lang.Object
	{
		Typeface(string familyName, TypefaceStyle style)
		{
			FamilyName = familyName;
			Style = style;
		}

		public string FamilyName { get; }
		public TypefaceStyle Style { get; }

		public static Typeface Default { get; } = new Typeface("sans-serif", TypefaceStyle.Normal);

		public static Typeface Create(string familyName, TypefaceStyle style) => new Typeface(familyName ?? Default.FamilyName, style);

		public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface(family?.FamilyName ?? Default.FamilyName, style);
	}

	public class PorterDuff : Java.Lang.Object
	{
		public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Multiply, Screen }
	}

	public class ColorFilter : Java.Lang.Object
	{
	}

	public class PorterDuffColorFilter : ColorFilter
	{
		public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
		{
			Color = color;
			Mode = mode;
		}

		public Color Color { get; }
		public PorterDuff.Mode Mode { get; }
	}

	/// <summary>A bitmap in memory (SkiaSharp does the pixel work).</summary>
	public class Bitmap : Java.Lang.Object
	{
		internal SKBitmap Pixels { get; private set; }

		internal Bitmap(SKBitmap pixels) { Pixels = pixels; }

		public enum CompressFormat { Jpeg, Png, Webp }

		public int Width => Pixels?.Width ?? throw new InvalidOperationException("Can't call on a recycled bitmap");
		public int Height => Pixels?.Height ?? throw new InvalidOperationException("Can't call on a recycled bitmap");
		public bool IsRecycled => Pixels == null;

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			if (dstWidth <= 0 || dstHeight <= 0)
				throw new ArgumentException("width and height must be > 0");
			var source = src.Pixels ?? throw new InvalidOperationException("Can't call on a recycled bitmap");
			return new Bitmap(source.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None));
		}

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Webp;
			using (var image = SKImage.FromBitmap(Pixels))
			using (var data = image.Encode(skFormat, quality))
			{
				if (data == null) return false;
				data.SaveTo(stream);
				return true;
			}
		}

		public void Recycle()
		{
			Pixels?.Dispose();
			Pixels = null;
		}
	}

	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
		}

		/// <summary>Decodes a PNG, JPEG, GIF, BMP or WebP image; null when the bytes are not an image.</summary>
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts = null)
		{
			var pixels = SKBitmap.Decode(new MemoryStream(data, offset, length));
			return pixels == null ? null : new Bitmap(pixels);
		}
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
		public ColorFilter ColorFilter { get; private set; }

		public void SetColorFilter(ColorFilter colorFilter) => ColorFilter = colorFilter;

		public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; set; }
	}

	public class GradientDrawable : Drawable
	{
		public float[] CornerRadii { get; private set; }
		public float CornerRadius { get; private set; }
		public Color Color { get; private set; }

		public void SetCornerRadii(float[] radii)
		{
			if (radii != null && radii.Length < 8)
				throw new IndexOutOfRangeException("radii[] needs 8 values");
			CornerRadii = radii;
		}

		public void SetCornerRadius(float radius)
		{
			CornerRadius = radius;
			CornerRadii = null;
		}

		public void SetColor(Color color) => Color = color;
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
	}
}

namespace Android.Text
{
	public enum SpanTypes { InclusiveExclusive = 17, InclusiveInclusive = 18, ExclusiveExclusive = 33, ExclusiveInclusive = 34 }

	/// <summary>A span set on a range of a text.</summary>
	public class SpanRange
	{
		public Java.Lang.Object What { get; set; }
		public int Start { get; set; }
		public int End { get; set; }
		public SpanTypes Flags { get; set; }
	}

	public interface ISpanned : Java.Lang.ICharSequence
	{
		IReadOnlyList<SpanRange> Spans { get; }
	}

	public interface ISpannable : ISpanned
	{
		void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags);
	}

	/// <summary>A text with spans; built from another spanned text it copies that text's spans.</summary>
	public class SpannableStringBuilder : Java.Lang.Object, ISpannable
	{
		readonly string _text;
		readonly List<SpanRange> _spans = new List<SpanRange>();

		public SpannableStringBuilder(string text) { _text = text ?? ""; }

		public SpannableStringBuilder(Java.Lang.ICharSequence text) : this(text?.ToString())
		{
			if (text is ISpanned spanned)
				_spans.AddRange(spanned.Spans.Select(s => new SpanRange { What = s.What, Start = s.Start, End = s.End, Flags = s.Flags }));
		}

		/// <summary>The spans in the order they were set.</summary>
		public IReadOnlyList<SpanRange> Spans => _spans.ToList();

		public int Length() => _text.Length;

		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
		{
			if (start < 0 || end > _text.Length || start > end)
				throw new IndexOutOfRangeException($"setSpan ({start} ... {end}) ends beyond length {_text.Length}");
			_spans.RemoveAll(s => s.What == what);
			_spans.Add(new SpanRange { What = what, Start = start, End = end, Flags = flags });
		}

		public override string ToString() => _text;
	}
}

namespace Android.Text.Style
{
	public class CharacterStyle : Java.Lang.Object
	{
	}

	public class BackgroundColorSpan : CharacterStyle
	{
		public BackgroundColorSpan(Color color) { BackgroundColor = color; }
		public Color BackgroundColor { get; }
	}

	public class StyleSpan : CharacterStyle
	{
		public StyleSpan(TypefaceStyle style) { Style = style; }
		public TypefaceStyle Style { get; }
	}

	public class UnderlineSpan : CharacterStyle
	{
	}
}
