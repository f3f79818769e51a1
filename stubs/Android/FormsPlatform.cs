// Stand-in for Xamarin.Forms.Platform.Android: a headless platform. Forms.Init sets Device.PlatformServices
// (RuntimePlatform "Android", the main thread Looper.MainLooper, timers, sizes of a phone) and registers what
// Forms' Application needs; FormsAppCompatActivity.LoadApplication starts the app and keeps the alerts, action
// sheets and prompts that pages ask for until the host answers them; the renderers registered with
// [assembly: ExportRenderer] are created for their elements (Platform.GetOrCreateRenderer) and get
// OnElementChanged and OnElementPropertyChanged. Nothing is drawn: the host shows the Forms pages as text.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;
using AContext = Android.Content.Context;
using AView = Android.Views.View;
using AActivity = Android.App.Activity;
using Android.Widget;
using Android.Graphics.Drawables;
using AndroidX.CardView.Widget;

namespace Xamarin.Forms
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
	}

	public static class Forms
	{
		public static bool IsInitialized { get; private set; }

		public static AContext Context { get; private set; }

		public static void SetFlags(params string[] flags) => Device.SetFlags(flags);

		public static void Init(AContext activity, Bundle bundle)
		{
			Context = activity;
			if (IsInitialized)
				return;
			Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
			Device.Info = new Platform.Android.AndroidDeviceInfo();
			// Every device counts as a phone here; Xamarin.Forms on Android picks Tablet when the
			// smallest screen width is 600 dp or more.
			Device.SetIdiom(TargetIdiom.Phone);
			Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
			Registrar.Registered.Register(typeof(ScrollView), typeof(Platform.Android.ScrollViewRenderer));
			DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
			IsInitialized = true;
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	class SystemResourcesProvider : ISystemResourcesProvider
	{
		/// <summary>
		/// An empty dictionary here, so the device styles that Xamarin.Forms on Android supplies,
		/// such as TitleStyle and BodyStyle, are not found.
		/// </summary>
		public IResourceDictionary GetSystemResources() => new ResourceDictionary();
	}

	class AndroidDeviceInfo : DeviceInfo
	{
		/// <summary>
		/// A fixed 1080 x 2160 screen at 2.75 pixels per unit, about 393 x 785 units, whatever the
		/// device; Xamarin.Forms reads these from the display.
		/// </summary>
		public override Size PixelScreenSize => new Size(1080, 2160);
		public override Size ScaledScreenSize => new Size(1080 / 2.75, 2160 / 2.75);
		public override double ScalingFactor => 2.75;
	}

	/// <summary>Animations are off on this phone (as with the animator duration scale at 0): each one ends at once.</summary>
	class AndroidTicker : Ticker
	{
		public override bool SystemEnabled => false;
		protected override void EnableTimer() { }
		protected override void DisableTimer() { }
	}

	/// <summary>The app's own files (Forms keeps its image cache there): a folder under TALSATIA_DATA_DIR, else under the user's home.</summary>
	class IsolatedStorage : IIsolatedStorageFile
	{
		static readonly string _root = Path.Combine(Environment.GetEnvironmentVariable("TALSATIA_DATA_DIR") is string dir && dir.Length > 0 ? dir
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".talsatia"), "files");

		static string Full(string path) => Path.Combine(_root, path);

		public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
			return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
		}
	}

	class AndroidPlatformServices : IPlatformServices
	{
		static readonly HttpClient _http = new HttpClient();

		public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;
		public string RuntimePlatform => Device.Android;
		/// <summary>
		/// Always Light here; Xamarin.Forms on Android reports Dark when the system night mode is
		/// on.
		/// </summary>
		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);
		public Ticker CreateTicker() => new AndroidTicker();
		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

		public string GetHash(string input)
		{
			using (var md5 = MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
		}

		public string GetMD5Hash(string input) => GetHash(input);

		/// <summary>
		/// Fixed sizes here; Xamarin.Forms on Android reads named sizes from the platform's text
		/// styles.
		/// </summary>
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Header: return 96;
				case NamedSize.Subtitle: return 16;
				case NamedSize.Title: return 24;
				default: return typeof(Entry).IsAssignableFrom(targetElementType) || typeof(Editor).IsAssignableFrom(targetElementType) ? 18 : 14;
			}
		}

		public Color GetNamedColor(string name) => Color.Default;

		public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
		{
			var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();
			return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
		}

		public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

		/// <summary>
		/// Only writes the address to the console; Xamarin.Forms on Android starts an activity that
		/// opens it.
		/// </summary>
		public void OpenUriAction(Uri uri) => Console.WriteLine("[device] browser " + uri);

		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			Timer timer = null;
			timer = new Timer(_ => Looper.MainLooper.Post(() =>
			{
				if (timer != null && !callback())
				{
					timer.Dispose();
					timer = null;
				}
			}), null, interval, interval);
		}

		public void QuitApplication() => (Forms.Context as AActivity)?.Finish();

		/// <summary>A text takes half its font size a character and wraps at the width; other views 40 x 40.</summary>
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
		{
			// Sizes are estimated from text length here, where Xamarin.Forms measures the native
			// view. For example, a 14-point, 20-character Label at width 100 takes 7 a character,
			// so 140 is capped to 100, giving 2 lines and a height of 33.6.
			string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Editor)?.Text;
			if (text == null)
				return new SizeRequest(new Size(Math.Min(40, widthConstraint), Math.Min(40, heightConstraint)));
			var fontSize = (view as Label)?.FontSize ?? (view as Button)?.FontSize ?? 14;
			var charWidth = fontSize / 2;
			var width = Math.Min(widthConstraint, Math.Max(1, text.Length) * charWidth);
			var lines = Math.Max(1, Math.Ceiling(text.Length * charWidth / Math.Max(charWidth, width)));
			return new SizeRequest(new Size(width, Math.Min(heightConstraint, lines * fontSize * 1.2)));
		}
	}

	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement)
		{
			OldElement = oldElement;
			NewElement = newElement;
		}

		public TElement OldElement { get; }
		public TElement NewElement { get; }
	}

	public interface IVisualElementRenderer : IRegisterable
	{
		VisualElement Element { get; }
		AView View { get; }
		void SetElement(VisualElement element);
	}

	/// <summary>Where the renderers of the elements are kept, created from the renderers the app registers.</summary>
	public static class Platform
	{
		static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> _renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

		public static IVisualElementRenderer GetRenderer(VisualElement element) =>
			element != null && _renderers.TryGetValue(element, out var renderer) ? renderer : null;

		public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
		{
			_renderers.Remove(element);
			_renderers.Add(element, renderer);
		}

		/// <summary>A new renderer of the type registered for the element, set to it; null when none is registered.</summary>
		public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, AContext context)
		{
			// Returns null when no renderer is registered, where Xamarin.Forms falls back to a
			// default renderer, so callers here must check for null.
			var type = Registrar.Registered.GetHandlerTypeForObject(element);
			if (type == null || !typeof(IVisualElementRenderer).IsAssignableFrom(type))
				return null;
			var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, context);
			SetRenderer(element, renderer);
			renderer.SetElement(element);
			return renderer;
		}

		public static IVisualElementRenderer GetOrCreateRenderer(VisualElement element, AContext context) =>
			GetRenderer(element) ?? CreateRendererWithContext(element, context);
	}

	public static class ColorExtensions
	{
		static byte ToByte(double component) => (byte)Math.Round(Math.Max(0, Math.Min(1, component)) * 255);

		public static AColor ToAndroid(this Color self) => new AColor(ToByte(self.R), ToByte(self.G), ToByte(self.B), ToByte(self.A));
	}

	public static class ContextExtensions
	{
		public static float ToPixels(this AContext self, double dp) => (float)Math.Round(dp * self.Resources.DisplayMetrics.Density);

		public static double FromPixels(this AContext self, double pixels) => pixels / self.Resources.DisplayMetrics.Density;
	}

	/// <summary>Keeps the element, follows its property changes and tells the subclass of both.</summary>
	public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
	{
		protected VisualElementRenderer(AContext context) : base(context) { }

		public TElement Element { get; private set; }

		VisualElement IVisualElementRenderer.Element => Element;

		public virtual AView View => this;

		public void SetElement(VisualElement element)
		{
			var oldElement = Element;
			if (oldElement != null)
				oldElement.PropertyChanged -= OnElementPropertyChanged;
			Element = (TElement)element;
			if (Element != null)
				Element.PropertyChanged += OnElementPropertyChanged;
			OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

		protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
	}

	public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
	{
		protected ViewRenderer(AContext context) : base(context) { }

		public TNativeView Control { get; private set; }

		public override AView View => (AView)Control ?? this;

		protected void SetNativeControl(TNativeView control) => Control = control;
	}

	/// <summary>An Entry as an EditText that keeps the Entry's text, with an underline background.</summary>
	public class EntryRenderer : ViewRenderer<Entry, EditText>
	{
		public EntryRenderer(AContext context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
		{
			base.OnElementChanged(e);
			if (e.NewElement == null)
				return;
			if (Control == null)
				SetNativeControl(new EditText(Context) { Background = new ColorDrawable(new AColor(0, 0, 0, 255)) });
			// Text flows only from the Entry to the EditText. Typing into the EditText does not
			// update Entry.Text, unlike the Xamarin.Forms renderer, and other Entry properties are
			// not applied.
			Control.Text = e.NewElement.Text;
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == Entry.TextProperty.PropertyName && Control != null)
				Control.Text = Element.Text;
		}
	}

	/// <summary>A Slider as a SeekBar whose progress follows the value.</summary>
	public class SliderRenderer : ViewRenderer<Slider, SeekBar>
	{
		public SliderRenderer(AContext context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
		{
			base.OnElementChanged(e);
			if (e.NewElement == null)
				return;
			if (Control == null)
				SetNativeControl(new SeekBar(Context) { Max = 1000 });
			UpdateProgress();
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == Slider.ValueProperty.PropertyName || e.PropertyName == Slider.MinimumProperty.PropertyName || e.PropertyName == Slider.MaximumProperty.PropertyName)
				UpdateProgress();
		}

		void UpdateProgress()
		{
			var range = Element.Maximum - Element.Minimum;
			// Progress is scaled from the range to 0-1000; for example, value 30 in a 0-120 range
			// gives 250. Moving the SeekBar does not set the Slider's value, unlike the
			// Xamarin.Forms renderer.
			Control.Progress = range > 0 ? (int)((Element.Value - Element.Minimum) / range * Control.Max) : 0;
		}
	}

	/// <summary>A ScrollView: a scroll that the app asks for moves it at once, as a scroll without animation does.</summary>
	public class ScrollViewRenderer : VisualElementRenderer<ScrollView>
	{
		public ScrollViewRenderer(AContext context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<ScrollView> e)
		{
			base.OnElementChanged(e);
			if (e.OldElement != null)
				e.OldElement.ScrollToRequested -= OnScrollToRequested;
			if (e.NewElement != null)
				e.NewElement.ScrollToRequested += OnScrollToRequested;
		}

		void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
		{
			var position = e.Mode == ScrollToMode.Position ? new Point(e.ScrollX, e.ScrollY) : Element.GetScrollPositionForElement((VisualElement)e.Element, e.Position);
			Element.SetScrolledPosition(position.X, position.Y);
			Element.SendScrollFinished();
		}
	}

	/// <summary>The activity that holds the Forms app.</summary>
	public class FormsAppCompatActivity : AActivity
	{
		readonly List<object> _dialogs = new List<object>();
		Application _application;
		bool _started;

		public static int TabLayoutResource { get; set; }
		public static int ToolbarResource { get; set; }

		/// <summary>
		/// The alerts (AlertArguments), action sheets (ActionSheetArguments) and prompts (PromptArguments) shown,
		/// oldest first; each goes away when its Result is set.
		/// </summary>
		public IReadOnlyList<object> Dialogs
		{
			get
			{
				lock (_dialogs)
				{
					_dialogs.RemoveAll(d => (d as AlertArguments)?.Result.Task.IsCompleted ?? (d as ActionSheetArguments)?.Result.Task.IsCompleted ?? (d as PromptArguments)?.Result.Task.IsCompleted ?? true);
					return _dialogs.ToList();
				}
			}
		}

		void Show(object dialog)
		{
			lock (_dialogs) _dialogs.Add(dialog);
		}

		protected void LoadApplication(Application application)
		{
			_application = application ?? throw new ArgumentNullException(nameof(application));
			Application.Current = application;
			application.PropertyChanging += (sender, e) => { if (e.PropertyName == nameof(Application.MainPage)) application.MainPage?.SendDisappearing(); };
			application.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(Application.MainPage)) ShowMainPage(); };
			ShowMainPage();
			MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Show(args));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Show(args));
			MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => Show(args));
		}

		/// <summary>The app's main page is shown; a Shell shows its current content as its renderer would.</summary>
		void ShowMainPage()
		{
			if (_application.MainPage is Shell shell)
			{
				shell.Navigated -= OnShellNavigated;
				shell.Navigated += OnShellNavigated;
			}
			_application.MainPage?.SendAppearing();
			UpdateShownPage();
		}

		void OnShellNavigated(object sender, ShellNavigatedEventArgs e) => UpdateShownPage();

		/// <summary>The page that the user sees: the top modal page, else the current page of the main page.</summary>
		public Page ShownPage { get; private set; }

		static Page Current(Page page)
		{
			switch (page)
			{
				case Shell shell:
					((IShellContentController)shell.CurrentItem?.CurrentItem?.CurrentItem)?.GetOrCreateContent();
					return shell.CurrentPage ?? shell;
				case NavigationPage navigation: return navigation.CurrentPage == null ? navigation : Current(navigation.CurrentPage);
				case TabbedPage tabbed: return tabbed.CurrentPage == null ? tabbed : Current(tabbed.CurrentPage);
				case FlyoutPage flyout: return flyout.Detail == null ? flyout : Current(flyout.Detail);
				default: return page;
			}
		}

		/// <summary>Finds the page shown now; when it is another page than before, the old one disappears and the new one appears.</summary>
		public Page UpdateShownPage()
		{
			var main = _application?.MainPage;
			var modal = main?.Navigation.ModalStack.LastOrDefault();
			var shown = main == null ? null : Current(modal ?? main);
			// Pages on the platform show the alerts they ask for.
			foreach (var page in new[] { main, modal, shown }.Where(p => p != null))
				page.IsPlatformEnabled = true;
			if (shown != ShownPage)
			{
				ShownPage?.SendDisappearing();
				ShownPage = shown;
				shown?.SendAppearing();
			}
			return shown;
		}

		protected override void OnStart()
		{
			base.OnStart();
			if (_started || _application == null)
				return;
			_started = true;
			_application.SendStart();
		}

		protected override void OnStop()
		{
			base.OnStop();
			_application?.SendSleep();
		}

		protected override void OnRestart()
		{
			base.OnRestart();
			_application?.SendResume();
		}

		protected override void OnDestroy()
		{
			MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
			MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
			MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
			base.OnDestroy();
		}

		/// <summary>The top modal page, else the app's main page, gets the back key first; when it does not handle it the activity finishes.</summary>
		public override void OnBackPressed()
		{
			var main = _application?.MainPage;
			if ((main?.Navigation.ModalStack.LastOrDefault() ?? main)?.SendBackButtonPressed() == true)
				return;
			base.OnBackPressed();
		}
	}
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
	/// <summary>A Frame as a CardView with a rounded rectangle background.</summary>
	public class FrameRenderer : ViewRenderer<Frame, CardView>
	{
		public FrameRenderer(AContext context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
		{
			base.OnElementChanged(e);
			if (e.NewElement == null)
				return;
			// Only the corner radius is applied here; the Xamarin.Forms renderer also sets the
			// Frame's background colour, border colour and shadow.
			if (Control == null)
				SetNativeControl(new CardView(Context) { Background = new GradientDrawable() });
			((GradientDrawable)Control.Background).SetCornerRadius(Context.ToPixels(e.NewElement.CornerRadius));
		}
	}
}
