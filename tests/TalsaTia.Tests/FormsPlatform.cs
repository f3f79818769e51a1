/*
 * Supplies the services Xamarin.Forms asks for while building pages with no device behind it. Init
 * installs one instance as Device.PlatformServices and registers an empty system resource
 * dictionary; the nested types back the ticker, the system resources and the image cache storage.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TalsaTia.Tests
{
    /// <summary>
    /// A headless Forms platform for tests: main-thread calls run at once, timers run on the thread
    /// pool, sizes are fixed. Init is idempotent.
    /// </summary>
    public class FormsPlatform : IPlatformServices
    {
        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class NoTicker : Ticker
        {
            /// <summary>
            /// The ticker is never started, so animations do not advance.
            /// </summary>
            protected override void EnableTimer() { }
            protected override void DisableTimer() { }
        }

        /// <summary>The image cache store (UriImageSource asks for it): a folder under the temp path.</summary>
        class Store : IIsolatedStorageFile
        {
            /// <summary>
            /// One fixed folder under the temp path, shared by every instance and run, and never
            /// removed.
            /// </summary>
            readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talsatia-tests-store")).FullName;

            string Full(string path) => Path.Combine(_root, path);
            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            /// <summary>
            /// For a missing file .NET gives a 1601 UTC time rather than throwing.
            /// </summary>
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }

        static bool _isInitialized;

        public static void Init()
        {
            // A second call returns here, so Device.PlatformServices is not replaced.
            if (_isInitialized)
                return;
            _isInitialized = true;
            Device.PlatformServices = new FormsPlatform();
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
        }

        /// <summary>
        /// Tells Forms that any thread is the main thread, which matches BeginInvokeOnMainThread
        /// running the action inline on the caller.
        /// </summary>
        public bool IsInvokeRequired => false;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => new NoTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        /// <summary>
        /// String hash codes are randomized per process in .NET Core, so these hashes, and
        /// GetMD5Hash, differ between runs and are no MD5.
        /// </summary>
        public string GetHash(string input) => input.GetHashCode().ToString("x");
        public string GetMD5Hash(string input) => GetHash(input);
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Every stream fetch throws, so images from a URI do not load.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => new Store();
        public void OpenUriAction(Uri uri) { }
        public void QuitApplication() { }
        /// <summary>
        /// Every native view measures 100 by 20, whatever the constraints.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            // First fires after one interval, then every interval; the callback captures the local
            // so it can dispose its own timer when it returns false.
            timer = new Timer(_ => { if (!callback()) timer.Dispose(); }, null, interval, interval);
        }
    }
}
