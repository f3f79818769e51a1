// How an app test drives the app: the Android stand-in host (stubs/AndroidHost) started as its own process, so
// every test gets a fresh app (its own TALSATIA_DATA_DIR, no static state left from another test):
//
//     public class MyTests : IClassFixture<ApiServerFixture>            // the API stand-in, one per test class
//     {   readonly ApiServerFixture _api; public MyTests(ApiServerFixture api) { _api = api; }
//         [Fact] public void X()
//         {   using var app = HostSession.Start(_api);                     // MainActivity started; app.Screen is the Welcome page
//             app.LogIn("anna@example.com", "anna-pass");                  // Log In, email, password, Log In; waits for the library
//             app.Tap("tab Explore"); app.Type("Search", "knee");          // a line's number or text; a field's number or placeholder
//             Assert.Contains("…", app.WaitFor("…"));                      // waits (20 s) until the text shows, returns the screen
//             app.WaitForLog("[LocalNotification] Show #1");               // waits until the app's log (stderr) holds the text
//
// Each command (Tap, Type, Back, Answer, Select, Menu, Push, OpenNotification, OpenLocalNotification, Token, Offline,
// Online, Sleep, Resume, Do("any host command")) waits until the host has shown the screen again and returns it
// (numbered lines, as README's "The host's screen" shows them); a command the host refuses ("! ...") throws
// HostException. The host answers once the main thread is idle, so what comes later from the network is awaited
// with WaitFor. Screen is the last screen shown, Log the app's log (the host's stderr). Start(api, "--sample")
// runs ReviewRenderer's sample app. A test that must call a stand-in itself (say, set a purchase on the billing
// stand-in) hands that call to StartWith: it runs inside the host process before MainActivity starts, e.g.
//     HostSession.StartWith(_api, () => InAppBillingTestPurchases.Add(new InAppBillingPurchase { ProductId = "..." }))
// (the lambda may capture nothing: it is found again by name in the host, through this assembly as a startup hook).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TalsaTia.Tests
{
    /// <summary>A command that the host refused: the message it gave.</summary>
    public class HostException : Exception
    {
        public HostException(string message) : base(message) { }
    }

    /// <summary>
    /// The app started from MainActivity in the stand-in host process, against the API stand-in, driven through the
    /// host's screen commands.
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(60);

        readonly Process _process;
        readonly BlockingCollection<string> _stdout = new BlockingCollection<string>();
        readonly StringBuilder _log = new StringBuilder();

        /// <summary>The app's data folder (TALSATIA_DATA_DIR): main.db, preferences, logs.</summary>
        public string DataDir { get; }

        /// <summary>The last screen that the host showed, one numbered line each.</summary>
        public string Screen { get; private set; }

        /// <summary>The app's log so far (the host's standard error).</summary>
        public string Log { get { lock (_log) return _log.ToString(); } }

        HostSession(ApiServerFixture api, Action setup, string[] args, string dataDir = null)
        {
            DataDir = dataDir ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talsatia-host-" + Path.GetRandomFileName())).FullName;
            var dll = typeof(HostSession).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AndroidHostDll").Value;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(dll);
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["TALSATIA_DATA_DIR"] = DataDir;
            start.Environment["TALSATIA_API_URL"] = api.BaseUrl;
            if (setup != null)
            {
                if (setup.Target != null && setup.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any())
                    throw new ArgumentException("the setup runs in the host process and may capture nothing");
                start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(HostSession).Assembly.Location;
                start.Environment["TALSATIA_TEST_SETUP"] = setup.Method.DeclaringType.FullName + ":" + setup.Method.Name;
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { if (e.Data == null) _stdout.CompleteAdding(); else _stdout.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            ReadScreen();
        }

        /// <summary>Starts MainActivity (or, with "--sample", ReviewRenderer's sample app) and waits for its first screen.</summary>
        public static HostSession Start(ApiServerFixture api, params string[] args) => new HostSession(api, null, args);

        /// <summary>As Start, with the test's own call to a stand-in run in the host process first.</summary>
        public static HostSession StartWith(ApiServerFixture api, Action setup, params string[] args) => new HostSession(api, setup, args);

        /// <summary>Quits this app and starts MainActivity again on its data folder, as a user who opens the app again.</summary>
        public HostSession Restart(ApiServerFixture api)
        {
            _process.StandardInput.WriteLine("quit");
            _process.WaitForExit(5000);
            return new HostSession(api, null, new string[0], DataDir);
        }

        /// <summary>Reads the host's output up to the end of the next screen; throws on a refused command.</summary>
        string ReadScreen()
        {
            var lines = new StringBuilder();
            string error = null;
            var until = DateTime.UtcNow + CommandTimeout;
            while (true)
            {
                var left = until - DateTime.UtcNow;
                if (!_stdout.TryTake(out var line, left > TimeSpan.Zero ? left : TimeSpan.Zero))
                {
                    if (_stdout.IsCompleted && lines.ToString().Contains("(the app is closed)"))
                        break;
                    throw new HostException((_stdout.IsCompleted ? "the host ended" : "the host did not answer") + "\n" + lines + "\nlog:\n" + Tail());
                }
                if (line.StartsWith("    (online;") || line.StartsWith("    (offline;"))
                    break;
                if (line.StartsWith("! "))
                    error = line.Substring(2);
                else if (!line.StartsWith("> "))
                    lines.AppendLine(line);
            }
            Screen = lines.ToString();
            if (error != null)
                throw new HostException(error + "\n" + Screen);
            return Screen;
        }

        string Tail()
        {
            var log = Log;
            return log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
        }

        /// <summary>Sends one host command (see README, "The host's screen") and returns the screen that follows.</summary>
        public string Do(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            return ReadScreen();
        }

        public string Tap(string lineOrText) => Do("tap " + lineOrText);
        public string Type(string lineOrPlaceholder, string text) => Do($"type {lineOrPlaceholder} {text}");
        public string Back() => Do("back");
        public string Answer(string text) => Do("answer " + text);
        public string Select(int line, int start, int end) => Do($"select {line} {start} {end}");
        public string Menu(string title) => Do("menu " + title);
        public string Push(string message, string type = "", string url = "") => Do($"push {message}|{type}|{url}");
        public string OpenNotification(string message, string type = "", string url = "") => Do($"opennotification {message}|{type}|{url}");
        public string OpenLocalNotification(int id) => Do("opennotification local " + id);
        public string Token(string token) => Do("token " + token);
        public string Offline() => Do("offline");
        public string Online() => Do("online");
        public string Sleep() => Do("sleep");
        public string Resume() => Do("resume");

        /// <summary>Shows the screen again until it holds the text (case-insensitive); throws after the timeout (default 20 s).</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (Screen.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (DateTime.UtcNow > until)
                    throw new HostException($"\"{text}\" did not show within {seconds} s:\n{Screen}\nlog:\n{Tail()}");
                Thread.Sleep(200);
                Do("screen");
            }
            return Screen;
        }

        /// <summary>Waits until the app's log holds the text (what the screen does not show, say a scheduled local notification).</summary>
        public void WaitForLog(string text, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (Log.IndexOf(text, StringComparison.Ordinal) < 0)
            {
                if (DateTime.UtcNow > until)
                    throw new HostException($"\"{text}\" did not reach the log within {seconds} s:\n{Tail()}");
                Thread.Sleep(100);
            }
        }

        /// <summary>Welcome → Log In → email and password typed → Log In, as a user does; waits for the library.</summary>
        public string LogIn(string email, string password)
        {
            Tap("Log In");
            Type("Enter your email address", email);
            Type("Password", password);
            Tap("Log In");
            return WaitFor("== Library ==");
        }

        /// <summary>The number of the first screen line that holds the text.</summary>
        public static int Line(string screen, string text) =>
            screen.Split('\n').Select((l, i) => (l, i)).First(x => x.l.Contains(text)).i + 1;

        /// <summary>The text of screen line n.</summary>
        public static string Text(string screen, int n) => screen.Split('\n')[n - 1].Substring(4).Trim();

        /// <summary>Waits (10 s at most) until the check holds: the app sends its changes in the background.</summary>
        public static void Until(Func<bool> check)
        {
            for (var i = 0; i < 50 && !check(); i++)
                Thread.Sleep(200);
            Xunit.Assert.True(check());
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.StandardInput.WriteLine("quit");
                    _process.StandardInput.Close();
                    if (!_process.WaitForExit(5000))
                        _process.Kill(true);
                }
            }
            catch (Exception) { }
            _process.Dispose();
            try { Directory.Delete(DataDir, true); } catch (Exception) { }
        }
    }
}

/// <summary>
/// Run by the host process when HostSession.StartWith names this assembly in DOTNET_STARTUP_HOOKS: calls the test's
/// setup (TALSATIA_TEST_SETUP, "type:method") before the host's Main; assemblies missing beside the host come from here.
/// </summary>
internal class StartupHook
{
    public static void Initialize()
    {
        var here = Path.GetDirectoryName(typeof(StartupHook).Assembly.Location);
        System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (context, name) =>
            File.Exists(Path.Combine(here, name.Name + ".dll")) ? context.LoadFromAssemblyPath(Path.Combine(here, name.Name + ".dll")) : null;
        var setup = Environment.GetEnvironmentVariable("TALSATIA_TEST_SETUP").Split(':');
        var method = typeof(StartupHook).Assembly.GetType(setup[0], true).GetMethod(setup[1], BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType, true), null);
    }
}
