/*
 * Drives a free user's notification inbox, push messages, token registration and locked content
 * through HostSession against the shared ApiServerFixture. A second API client from NewApi reads
 * the server state that the app changes. PurchasedSubscriptionTests follows the same
 * locked-content path, but StartWith first puts a yearly purchase into the billing test store, so
 * starting the trial restores that purchase instead. Until, Text and Line come from HostSession
 * through the static using.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Plugin.XFInAppBilling;
using Xunit;
using static TalsaTia.Tests.HostSession;

namespace TalsaTia.Tests
{
    /// <summary>
    /// Notifications and subscriptions of a free user, run from MainActivity on the stand-in host against the API
    /// stand-in; the billing stand-in answers unpaid.
    /// </summary>
    public class NotificationAndSubscriptionJobsTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture _api;

        public NotificationAndSubscriptionJobsTests(ApiServerFixture api)
        {
            _api = api;
        }

        [Fact]
        public async Task NotificationsAreListedMarkedReadPushedOpenedAndTheTokenRegistered()
        {
            // A separate client signed in as the same user looks up the notification's id before
            // the app touches it, so its read flag can be checked on the server afterwards.
            var api = _api.NewApi();
            Assert.NotNull(await api.Auth("ben@example.com", "ben-pass"));
            // Single throws unless exactly one notification has this text, so the seeded data must
            // hold it once.
            var bonus = api.GetNotifications().Single(n => n.en_description == "A bonus podcast on sleep is ready.").id;
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("ben@example.com", "ben-pass");
                app.WaitFor("bell_active");
                Assert.Contains("Join the live webinar on knee pain next week.", app.Tap("bell_active"));
                app.Tap("A bonus podcast on sleep is ready.");
                // The test polls the server rather than checking once, so a read flag set some
                // time after the tap returns still counts.
                Until(() => api.GetNotifications().Single(n => n.id == bonus).user_read == true);
                // A Firebase message: a system notification and a new row in the inbox.
                Assert.Contains("(notification #0 new_issue: Issue 99 is out.)", app.Push("Issue 99 is out.", "new_issue", "99"));
                Assert.Contains("Issue 99 is out.", app.Tap("bell_active"));
                // Opened from the profile, the notification's issue goes home first, so closing it shows the library.
                app.Tap("Profile");
                Assert.Contains("Issue 99: Feet and tendons", app.OpenNotification("Issue 99 is out.", "new_issue", "99"));
                Assert.Contains("== Library ==", app.Tap("close_white"));
                app.Token("token-of-ben");
                // These three log waits confirm the native registration, the token the app was
                // handed, and the free segment that matches an unpaid user.
                app.WaitForLog("native registration, tags ");
                app.WaitForLog("PUSH NOTIFICATIONS TOKEN SET TO (token-of-ben)");
                app.WaitForLog("PUSH NOTIFICATIONS USER SEGMENT set to [free]");
            }
        }

        [Fact]
        public void UnpaidUserStaysFreeAndLockedContentStaysLocked()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("ben@example.com", "ben-pass");
                // Line finds the screen line holding the lock image, and Text takes the line two
                // above it. The test taps that line as the locked item's label.
                var locked = Text(app.WaitFor("(image lock)"), Line(app.Screen, "(image lock)") - 2);
                Assert.Contains("Start free trial to unlock", app.Tap(locked));
                app.Tap("Start 7-day free trial");
                // With no purchase in the billing store, the trial ends in this alert. After the
                // plans page is closed, the same item must still be locked, and the profile must
                // still show the Free plan.
                Assert.Contains("Subscription was not purchased", app.WaitFor("== alert"));
                app.Answer("OK");
                var plans = app.Tap("View all plans");
                Assert.Contains("Subscribe now to save time & money", plans);
                Assert.Contains("Monthly", plans);
                app.Tap("close");
                Assert.Contains("Start free trial to unlock", app.Tap(locked));
                app.Tap("close");
                app.Tap("Profile");
                Assert.Contains("Membership plan: Free", app.Screen);
                // The members-only group is gated the same way for a free user.
                Assert.Contains("Start free trial to unlock", app.Tap("Members only group"));
            }
        }
    }

    /// <summary>A purchase that the test itself sets on the billing stand-in: the user's own server is not shared.</summary>
    public class PurchasedSubscriptionTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture _api;

        public PurchasedSubscriptionTests(ApiServerFixture api)
        {
            _api = api;
        }

        /// <summary>Run in the host before MainActivity starts: the store holds a yearly subscription of this phone's user.</summary>
        static void YearlyBought() => XFInAppBillingTestPurchases.Add(new PurchaseResult
        {
            Sku = "com.soltatix.demo.yearly", OrderId = "GPA.0001", PurchaseState = PurchaseState.Purchased, PurchaseDate = DateTimeOffset.Now,
        });

        [Fact]
        public void StartingTheTrialRestoresThePurchaseUnlocksAndSchedulesTrialReminders()
        {
            // StartWith runs YearlyBought inside the host before MainActivity starts, so the store
            // already holds the purchase when the app first asks for it.
            using (var app = HostSession.StartWith(_api, YearlyBought))
            {
                app.LogIn("ben@example.com", "ben-pass");
                var locked = Text(app.WaitFor("(image lock)"), Line(app.Screen, "(image lock)") - 2);
                Assert.Contains("Start free trial to unlock", app.Tap(locked));
                app.Tap("Start 7-day free trial");
                // The trial finds the stored yearly purchase and restores it. The three log lines
                // waited for next are the trial reminders scheduled after that.
                Assert.Contains("SoltaTix Yearly Subscription successfully restored.", app.WaitFor("== alert"));
                app.Answer("OK");
                app.WaitForLog("Find reviews on any topic");
                app.WaitForLog("Learn on the go");
                app.WaitForLog("Get official CPD/CEU points");
                // Tapping the same label must now open the review without a trial prompt. A Got it
                // notice may come first, so it is dismissed only when it is present, and the page
                // is checked after that.
                var review = app.Tap(locked);
                Assert.DoesNotContain("Start free trial", review);
                Assert.Contains("== ReadReviewPage ==", review.Contains("[Got it]") ? app.Tap("Got it") : review);
            }
        }
    }
}
