/*
 * Starts the app in a HostSession bound to the class's shared ApiServerFixture, drives it by
 * tapping, typing, answering alerts and toggling the connection, and checks the screen text and
 * the session log. xUnit creates one ApiServerFixture for the class through IClassFixture and
 * passes it to the constructor. Each test opens its own session in a using block, so the session
 * is disposed even when an assertion fails.
 */
using Xunit;

namespace TalsaTia.Tests
{
    /// <summary>The app started from MainActivity on the stand-in host against the API stand-in, driven as a user drives it.</summary>
    public class HostStartTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture _api;

        public HostStartTests(ApiServerFixture api)
        {
            _api = api;
        }

        [Fact]
        public void NewUserSeesWelcome()
        {
            using (var app = HostSession.Start(_api))
            {
                // With no signed-in user, Welcome must be the first line of the screen, and both
                // entry buttons must be shown.
                Assert.StartsWith("  1 == Welcome ==", app.Screen);
                Assert.Contains("[Log In]", app.Screen);
                Assert.Contains("[Get started]", app.Screen);
            }
        }

        [Fact]
        public void SeededUserLogsInToTheLibrary()
        {
            using (var app = HostSession.Start(_api))
            {
                var library = app.LogIn("ben@example.com", "ben-pass");
                // The screen returned by LogIn must show the Home tab marked with an asterisk.
                // WaitFor then holds until For You appears, and that screen must carry no alert.
                Assert.Contains("[tab Home *]", library);
                Assert.DoesNotContain("alert", app.WaitFor("For You"));
                // The profile carries the latest podcast.
                Assert.DoesNotContain("Unable to set latest podcast", app.Log);
            }
        }

        [Fact]
        public void WrongPasswordShowsTheServersMessage()
        {
            using (var app = HostSession.Start(_api))
            {
                app.Tap("Log In");
                app.Type("Enter your email address", "anna@example.com");
                app.Type("Password", "not-her-password");
                app.Tap("Log In");
                // WaitFor holds until the alert appears, and the alert must carry the server's
                // wording. Answering OK must leave the Login page on screen for another try.
                Assert.Contains("The email or password is incorrect.", app.WaitFor("== alert"));
                Assert.Contains("== Login ==", app.Answer("OK"));
            }
        }

        [Fact]
        public void TappedLocalNotificationOpensTheLatestIssue()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("anna@example.com", "anna-pass");
                // The local notification is raised only after login. Waiting for its log line
                // keeps the test from opening notification 1 before it exists.
                app.WaitForLog("[LocalNotification] Show #1");
                Assert.StartsWith("  1 == IssuePage ==", app.OpenLocalNotification(1));
            }
        }

        [Fact]
        public void BackClosesThePopupOnTop()
        {
            using (var app = HostSession.Start(_api))
            {
                // Going offline puts a popup over Welcome. Back must close only that popup, and
                // going online again must still leave Welcome first.
                Assert.Contains("== popup over \"Welcome\" ==", app.Offline());
                Assert.StartsWith("  1 == Welcome ==", app.Back());
                Assert.StartsWith("  1 == Welcome ==", app.Online());
            }
        }
    }
}
