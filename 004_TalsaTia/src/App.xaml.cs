namespace TalsaTia
{
    using TalsaTia.APIClient;
    using SolvaVan.DAL;
    using TalsaTia.Models;
    using TalsaTia.Services;
    using TalsaTia.Views;
    using TalsaTia.Views.Startup;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// PN application class.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// List of test users email (for testing)
        /// </summary>
        private static readonly List<string> _testEmails = new List<string>()
        {
            "developer@test.example",
            "qapaid@test.example",
            "qafree@test.example",
            "hhh2@test.example",
            "highlights1@test.example",
        };

        private static bool _isDbInitialized;
        private static string _dbError;

        /// <summary>
        /// Email address of the currently logged in user.
        /// </summary>
        public static string UserEmail => StorageUsers.Me?.email ?? "";

        /// <summary>
        /// Account ID of the currently logged in user.
        /// </summary>
        public static string PNID => StorageUsers.Me?.account_id ?? "";

        /// <summary>
        /// Indicates that logged in user is test user.
        /// </summary>
        public static bool IsTestEmail => _testEmails.Contains(UserEmail.ToLower());

        /// <summary>
        /// Indicates whether current user is clinic user.
        /// </summary>
        public static bool IsClinicUser => StorageUsers.IsClinicUser;

        /// <summary>
        /// Indicates whether current user is regular user (not clinic).
        /// </summary>
        public static bool IsRegularUser => StorageUsers.IsRegularUser;

        /// <summary>
        /// Indicates whether current user is Free (WEB) user.
        /// </summary>
        public static bool IsFreeUser => StorageUsers.IsFreeUser;

        /// <summary>
        /// Indicates whether current user is Paid user.
        /// </summary>
        public static bool IsPaidUser => StorageUsers.UserTypeAC == StorageUsers.UserType.Paid;

        /// <summary>
        /// Indicates that application is in background.
        /// </summary>
        public static bool IsAppInBackground { get; private set; }

        /// <summary>
        /// Indicates that client is running on Android device.
        /// </summary>
        public static bool IsAndroid => Device.RuntimePlatform == "Android";

        /// <summary>
        /// Indicates that client is running on iOS device.
        /// </summary>
        public static bool IsiOS => Device.RuntimePlatform == "iOS";


        /// <summary>
        /// Indicates that build is DEBUG (for testing).
        /// </summary>
        public static bool IsDebug =>
#if DEBUG
        true;
#else
        false;
#endif
        static App()
        {
            Device.SetFlags(new string[] { "MediaElement_Experimental" });
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public App()
        {
            Logger.IsTrackErrors = true;
            Logger.Log($"Starting {AppInfo.Name} v{AppInfo.VersionString} ({AppInfo.BuildString})");
            InitDB();
            Logger.SetDebugModeFromDB();
            InitializeComponent();

            if (StorageUsers.IsLoggedIn())
                AppShell.GotoMain();
            else
                AppShell.Goto<WelcomePage>(null);

            if (_isDbInitialized == false)
            {
                Error(_dbError, "Oops!");
                Environment.Exit(0);
            }

            InitApiEngine();

            Logger.Log("Application started");
        }


        /// <summary>
        /// Initialize database.
        /// </summary>
        [TraceCall]
        private static void InitDB()
        {
            try
            {
                var sDbPath = Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "main.db");
                MainRepository.InitDatabase(sDbPath);
                Logger.Log($"Database initialized at {sDbPath}");
                _isDbInitialized = true;
            }
            catch (Exception e)
            {
                _dbError = $"Error initializing database - {e.Message}";
                Logger.Error("Error initializing database", e);
            }
        }

        
        /// <summary>
        /// Reset UI for _API instance.
        /// </summary>
        [TraceCall]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitApiEngine()
        {
            Logger.Log("Initializing API engine...");

            // setup UI actions
            Api.Instance.BlockUI = () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Current.MainPage.IsBusy = true;
                    Current.MainPage.IsEnabled = false;
                });
            };

            Api.Instance.UnblockUI = () =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    Current.MainPage.IsBusy = false;
                    Current.MainPage.IsEnabled = true;
                });
            };

            Api.Instance.ShowError = (resp) =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    if (resp?.message?.StartsWith(Api.SerializationErrorMarker) == true)
                        Logger.Error(resp.message, new Newtonsoft.Json.JsonException("Incorrect format of content in API response"));
                    else
                        Error(resp?.message ?? "Unable to connect to server or server error.");
                });
            };

            Api.Instance.GotoLogin = () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    AppShell.Goto<LoginPage>(null);
                });
            };
        }


        /// <summary>
        /// Logs information about current device.
        /// </summary>
        private static void LogDiagnosticInfo()
        {
            try
            {
                var di = DeviceDisplay.MainDisplayInfo;
                double density = di.Density;

                Logger.Log($@"Device information:
                    Device Model: {DeviceInfo.Model}  ({DeviceInfo.Idiom} / {DeviceInfo.DeviceType})
                    Device Manufacturer: {DeviceInfo.Manufacturer}
                    Device Name: {DeviceInfo.Name}                    
                    OS: {DeviceInfo.Platform} v{DeviceInfo.Version} 
                    Screen size: {di.Width}x{di.Height}
                    Viewport: {(di.Width / density)}x{di.Height / density}                    
                ");
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Called on application start.
        /// </summary>
        [TraceCall]
        [HandleExceptions]
        protected override void OnStart()
        {
            OfflinePopup.Init();
            OfflineEventsService.Init();

            LogDiagnosticInfo();            

            var (userEmail, userId) = StorageUsers.TryGetActiveUserEmailAndId();
            AC.Init(userEmail, userId);
            AC.TrackLaunch();
            AC.TrackAppStart();
            AC.TrackLocalPushNotificationReceivedOptional();
        }


        /// <summary>
        /// OnSleep_Processing.
        /// </summary>
        [TraceCall]
        [HandleExceptions]
        protected override void OnSleep()
        {
            IsAppInBackground = true;
            AC.TrackAppSleep();
        }


        /// <summary>
        /// OnResume_Processing.
        /// </summary>
        [TraceCall]
        [HandleExceptions]
        protected override void OnResume()
        {
            IsAppInBackground = false;

            ListenReviewPage.OnAppResumed();
            ListenPodcastPage.OnAppResumed();
            Task.Run(()=> LibraryRootPage.UpdateUserNotifications(true));

            AC.TrackAppResume();
        }


        /// <summary>
        /// Show alert message.
        /// </summary>
        /// <param name="text">Text of message.</param>
        /// <param name="title">Optional Title of message. Default "Information".</param>
        /// <param name="ok">Optional OK text. Default "OK".</param>
        public static void Alert(string text, string title = "Information", string ok = "OK")
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try { Current.MainPage.DisplayAlert(title, text, ok); }
                    catch { }
                });
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Show alert message.
        /// </summary>
        /// <param name="text">Text of message.</param>
        /// <param name="title">Optional Title of message. Default "Information".</param>
        /// <param name="ok">Optional OK text. Default "OK".</param>
        public static void AlertDebug(string text, string title = "Information", string ok = "OK")
        {
        }


        /// <summary>
        /// Show alert message (asynchronosly).
        /// </summary>
        /// <param name="text">Text of message.</param>
        /// <param name="title">Optional Title of message. Default "Information".</param>
        /// <param name="ok">Optional OK text. Default "OK".</param>
        public static async void AlertAsync(string text, string title = "Information", string ok = "OK")
        {
            try
            {
                await Device.InvokeOnMainThreadAsync(() => {
                    try { Current.MainPage.DisplayAlert(title, text, ok); }
                    catch { }
                });
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Assert
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="message"></param>
        public static void Assert(bool condition, string message)
        {
            if (condition)
                return;

            Logger.Error(message, null);
            Error(message, "Assert error");
        }


        /// <summary>
        /// Show error message.
        /// </summary>
        /// <param name="text">Text of message.</param>
        /// <param name="title">Optional Title of message. Default "Oops!".</param>
        /// <param name="ok">Optional OK text. Default "OK".</param>
        public static void Error(string text, string title = "Oops!", string ok = "OK")
        {
            Logger.Error(text, null);
            Alert(text, title, ok);
        }


        /// <summary>
        /// Show message asking yes-no confirmation.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <param name="onYesAction">Action for "Yes".</param>
        /// <param name="actionOnNo">Action for "No".</param>
        public static void Ask(string message, Action onYesAction = null, Action actionOnNo = null)
        {
            try
            {
                Current.MainPage.DisplayAlert("Confirm", message, "Yes", "No").ContinueWith(t => {
                    if (t.Result)
                        Device.InvokeOnMainThreadAsync(() => { onYesAction?.Invoke(); });
                    else
                        Device.InvokeOnMainThreadAsync(() => { actionOnNo?.Invoke(); });
                });
            }
            catch (Exception e)
            {
                Logger.Error("Unable to show Ask popup", e);
            }
        }


        /// <summary>
        /// Show message asking yes-no confirmation.
        /// </summary>
        /// <param name="message">Message to display.</param>
        /// <returns>true for Yes</returns>
        public async static Task<bool> AskAsync(string message)
        {
            try
            {
                bool result = false;
                await Current.MainPage.DisplayAlert("Confirm", message, "Yes", "No").ContinueWith(t => {
                    result = t.Result;
                });

                return result;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to show AskAsync popup", e);
                return false;
            }
        }


        /// <summary>
        /// Adds iOS notification text as string payload from <see cref="AppDelegate"/>
        /// Added notification could be proccessed in <see cref="ProcessLocalPushNotification"/>
        /// </summary>
        /// <param name="payload">Notification to add.</param>
        /// <param name="onClick">Flag indicating it's clicking on notification popup</param>
        public static void Add_iOS_NotificationPayload(string payload, bool onClick)
        {
            try
            {
                Logger.Log($"App.Add_iOS_NotificationPayload CALL - {onClick}");
                StorageNotifications.Instance.AddNotificaiton_iOS(payload, onClick);
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to handle notification's payload - {payload}", e);
            }
        }


        /// <summary>
        /// Adds Android notification message from <see cref="PN_FirebaseMessagingService"/>
        /// Added notification could be proccessed in <see cref="ProcessLocalPushNotification"/>
        /// </summary>
        /// <param name="message">Notification message to add.</param>
        /// <param name="type">Notification PN type.</param>
        /// <param name="url">Notification Album Art image URL.</param>
        public static void AddAndroidNotificationPayload(string message, string type, string url, bool clicked = false)
        {
            try
            {
                Logger.Log($"AddAndroidNotificationPayload: {message}\r\n{type}\r\n{url}");
                StorageNotifications.Instance.AddNotificaiton_Android(message, type, url, clicked);
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to handle notification's payload - {message}", e);
            }
        }


        /// <summary>
        /// Process local push notification.
        /// Expected push message body like:
        ///     - {todayIssue.title} issue is {out now / waiting for you}
        /// </summary>
        /// <param name="body">Push message/notification text.</param>
        /// <returns></returns>
        public static bool ProcessLocalPushNotification(string body)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(body))
                    return false;

                // browse issue pages..
                if (body.Contains("issue is out now") || body.Contains("issue is waiting for you"))
                {
                    IssueModel issue = StorageLibrary.GetLatestIssue();
                    if (issue != null)
                    {
                        IssuePage.InitPage(issue);
                        AppShell.Goto<IssuePage>("//main");
                    }
                }

                // browse search page..
                else if (body.Contains("Search over"))
                {
                    AppShell.GotoSearch();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to process local push notification", e);
            }

            return false;
        }
    }
}
