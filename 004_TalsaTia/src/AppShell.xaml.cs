/*
 * Central navigation for the app: screen changes go through GotoAsync, Back and the Goto* helpers,
 * which route through Xamarin.Forms Shell or, on UWP, through modal pages over a UWPMainPage root.
 * Static fields record whether the root page exists, the current route and one remembered back
 * route, and every helper shares them. EnsureShellCreated has to run before a helper touches
 * Shell.Current, because it installs the root page on first use. Most helpers catch failures and
 * log them instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalsaTia.Services;
using TalsaTia.Views;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Views.Startup;
using Xamarin.Forms;

namespace TalsaTia
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Becomes true once a root page has been assigned and is never reset, so later calls keep
        /// the existing root.
        /// </summary>
        private static bool _isShellCreated = false;
        /// <summary>
        /// Holds one level of back history only: the route Back returns to, set to empty once used.
        /// </summary>
        private static string _backPath;
        private static string _currentPath;
        /// <summary>
        /// Maps page types to routes for GotoAsync; a type missing here makes the lookup throw,
        /// which GotoAsync catches and logs, so no navigation happens.
        /// </summary>
        private static Dictionary<Type, string> _shellPaths = new Dictionary<Type, string>
        {
            { typeof(WelcomePage), "//welcome" },
            { typeof(LoginPage), "//login" },
            { typeof(RegisterPage1), "//register1" },
            { typeof(RegisterPage2), "//register2" },
            { typeof(CustomizeCategoriesPage), "//customize_categories" },
            { typeof(LibraryViewAllPage), "//viewLibraryItems" },
            { typeof(LibraryViewForYouPage), "//viewLibraryForYou" },
            { typeof(IssuePage), "//issue" },
            { typeof(ReadReviewPage), "//readReview" },
            { typeof(ListenReviewPage), "//listenReview" },
            { typeof(PodcastPage), "//podcast" },
            { typeof(LibraryPodcastsPage), "//libraryPodcasts" },
            { typeof(ListenPodcastPage), "//listenPodcast" },
            { typeof(QuizResultsSummary), "//quizSummary" },
            { typeof(QuizStartPage), "//quizStart" },
            { typeof(QuizQuestionsPage), "//quizQuestions" },
            { typeof(ProfilePage), "//profile" },
            { typeof(LogsPage), "//logs" },
            { typeof(FeedbackPage), "//feedback" },
            { typeof(CategoryHighlightsListPage), "//category_highlights" },
            { typeof(ManageConnectedAccountsPage), "//connected_accounts" },
            { typeof(ManageRequestsAndAccountsPage), "//requests_and_accounts" },
            { typeof(JoinOrganizationPage), "//join_organization" },
            { typeof(ReferralProgramPage), "//referral" },
            { typeof(WebPage), "//web" }
        };

        public AppShell()
        {
            InitializeComponent();
        }

        [HandleExceptionsAlert(false)]
        protected override bool OnBackButtonPressed()
        {
            (Shell.Current?.CurrentPage as IBackButtonHandler)?.Back();
            // Returning true stops the platform's default back action, so the back button does
            // nothing unless the current page implements IBackButtonHandler.
            return true;
        }

        [HandleExceptions]
        protected override void OnNavigating(ShellNavigatingEventArgs args)
        {
            base.OnNavigating(args);
            // Hides the notification overlay on every shell navigation.
            NotificationViewModel.Instance.IsNotificationsVisible = false;
        }

        [TraceCall]
        private static void EnsureShellCreated()
        {
            if (_isShellCreated)
                return;
            try
            {
                // UWP gets a UWPMainPage root instead of the Shell, and later UWP navigation
                // pushes and pops modal pages on it.
                if (Device.RuntimePlatform == "UWP")
                {
                    Application.Current.MainPage = new UWPMainPage();
                }
                else
                {
                    Application.Current.MainPage = new AppShell();
                }
                // Set only after the assignment succeeds, so a failed attempt is retried on the
                // next call.
                _isShellCreated = true;
            }
            catch(Exception ex) 
            { 
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// This async void wrapper lets callers fire and forget; GotoAsync already catches its own
        /// exceptions.
        /// </summary>
        public static async void Goto<T>(string backPath = null) where T : ContentPage, new() => await GotoAsync<T>(backPath);
        public static async Task GotoAsync<T>(string backPath = null) where T : ContentPage, new()
        {
            try
            {
                EnsureShellCreated();
                Logger.Log("NAVIGATED TO " + typeof(T).Name);
                // Example: moving from //login to RegisterPage1 with no backPath stores //login as
                // the back target, while an explicit backPath overrides it.
                _backPath = backPath ?? _currentPath;
                _currentPath = _shellPaths[typeof(T)];
                if (Device.RuntimePlatform == "UWP")
                {
                    // A new page instance is created on each call and shown modally over the UWP
                    // root.
                    var page = new T();
                    await Application.Current.MainPage.Navigation.PushModalAsync(page);
                    return;
                }
                await Shell.Current.GoToAsync(_currentPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public static async void Back()
        {
            try
            {
                // If no back route is stored, or it is the main route, Back falls through to
                // GotoMain. Example: after GotoMainAsync and then Goto<ProfilePage>(), _backPath
                // is //main, so Back calls GotoMain.
                if(!string.IsNullOrEmpty(_backPath) && _backPath != "//main")
                {
                    Logger.Log($"Go Back: {_backPath}");
                    if (Device.RuntimePlatform == "UWP")
                    {
                        await Application.Current.MainPage.Navigation.PopModalAsync();
                    }
                    else
                    {
                        await Shell.Current.GoToAsync(_backPath);
                    }
                    _currentPath = _backPath;
                    // Clearing the back route means a second Back in a row goes to main.
                    _backPath = "";
                    return;
                }
                GotoMain();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public static async Task GotoMainAsync()
        {
            try
            {
                _currentPath = "//main";
                Logger.Debug("GotoMain");
                if (Device.RuntimePlatform == "UWP")
                {
                    // Replacing the root page on UWP also drops any modal pages that GotoAsync
                    // pushed.
                    Application.Current.MainPage = new UWPMainPage();
                    return;
                }
                EnsureShellCreated();
                await Shell.Current.GoToAsync("//main");
            }
            catch (Exception ex) 
            {
                Logger.Error(ex);
            }
        }
        public static async void GotoMain() => await GotoMainAsync();

        public static async Task GotoToHome()
        {
            try
            {
                _currentPath = "//main";
                if (Device.RuntimePlatform == "UWP")
                {
                    Application.Current.MainPage = new UWPMainPage();
                    return;
                }
                EnsureShellCreated();
                // Opens the library root inside main directly, without animation.
                await Shell.Current.GoToAsync("//main/library/root", false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        [TraceCall]
        public static void GotoQuizzes()
        {
            try
            {
                _currentPath = "//main";
                if (Device.RuntimePlatform == "UWP")
                {
                    var parent = new UWPMainPage();
                    Application.Current.MainPage = parent;
                    // On UWP the second child page is selected directly instead of using a route.
                    parent.CurrentPage = parent.Children[1];
                    return;
                }
                EnsureShellCreated();
                // The quizzes are the second tab of My Progress.
                MyProgressRootPage.ViewModel.SwitchTab(1);
                // The task is not awaited, so the method returns before navigation finishes, and
                // errors from navigation are not caught here.
                Shell.Current.GoToAsync("//main/progress", true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        [TraceCall]
        [HandleExceptions]
        public static void GotoSearch()
        {
            _currentPath = "//main";
            EnsureShellCreated();
            Shell.Current.GoToAsync("//main/search", false);
        }

        [TraceCall]
        public static async Task GotoBadges()
        {
            // On UWP this method does nothing.
            if (Device.RuntimePlatform == "UWP")
                return;
            try
            {
                _currentPath = "//main";
                EnsureShellCreated();
                // Sets a static flag on MyProgressRootPage before navigating, so the page can read
                // it when it is shown.
                MyProgressRootPage.IsNaviagteFromPopup = true;
                await Shell.Current.GoToAsync("//main/progress", false);
            }
            catch (Exception)
            {
            }
        }

        public static void GotoByPath(string screenPath)
        {
            // Passes the route through unchanged and skips EnsureShellCreated and the path fields,
            // so a later Back still uses the route stored before this call.
            Shell.Current.GoToAsync(screenPath, false);
        }
    }
}
