/*
 * Builds every page that AppShell routes to on the headless Forms platform and reports in one
 * assertion each page whose constructor throws. It runs in the "Forms" collection because
 * Application.Current and the platform services are static and shared with other tests.
 */
using System;
using System.IO;
using System.Linq;
using TalsaTia.Views;
using TalsaTia.Views.Startup;
using Xamarin.Forms;
using Xunit;

namespace TalsaTia.Tests
{
    [Collection("Forms")]
    public class AppPagesTests
    {
        /// <summary>Every page type that AppShell routes to.</summary>
        static readonly Type[] RoutedPages =
        {
            typeof(LibraryRootPage), typeof(SearchRootPage), typeof(MyProgressRootPage), typeof(WelcomePage),
            typeof(LoginPage), typeof(RegisterPage1), typeof(RegisterPage2), typeof(CustomizeCategoriesPage),
            typeof(LibraryViewAllPage), typeof(LibraryViewForYouPage), typeof(IssuePage), typeof(PodcastPage),
            typeof(CategoryHighlightsListPage), typeof(ReadReviewPage), typeof(LibraryPodcastsPage),
            typeof(ListenReviewPage), typeof(ListenPodcastPage), typeof(QuizResultsSummary), typeof(QuizStartPage),
            typeof(QuizQuestionsPage), typeof(ProfilePage), typeof(LogsPage), typeof(FeedbackPage),
            typeof(ReferralProgramPage), typeof(ManageConnectedAccountsPage), typeof(ManageRequestsAndAccountsPage),
            typeof(JoinOrganizationPage), typeof(WebPage),
        };

        [Fact]
        public void RoutedPagesLoadTheirXaml()
        {
            // A fresh random data folder keeps the app's files away from the user's home and from
            // other runs; the variable is set for the whole test process.
            Environment.SetEnvironmentVariable("TALSATIA_DATA_DIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
            FormsPlatform.Init();
            // The pages' static resources live in App.xaml: the app is started as the program starts it.
            if (!(Application.Current is App))
                Application.Current = new App();

            // Record.Exception collects every failure instead of stopping at the first; Activator
            // wraps a constructor's exception in TargetInvocationException, so the inner one is
            // shown.
            var failures = RoutedPages
                .Select(type => (type, error: Record.Exception(() => Activator.CreateInstance(type))))
                .Where(r => r.error != null)
                .Select(r => $"{r.type.Name} throws on construction: {r.error.InnerException ?? r.error}")
                .ToList();
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine + Environment.NewLine, failures));
        }
    }
}
