/*
 * End-to-end tests that drive the Android app through HostSession against the server that
 * ApiServerFixture provides, reading back the numbered screen text that each command returns.
 * xUnit creates that fixture once and shares it across every test in the class, so accounts
 * registered in one test stay on the server for later ones, and each test that registers picks a
 * name of its own. A test starts a session, acts as a user through taps, typing, dialog answers
 * and back presses, and checks the returned screen or the session's log. Several tests then sign
 * in through a fresh API client after the session is disposed, to confirm what reached the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TalsaTia.Tests
{
    /// <summary>Start, account, profile and settings jobs, run from MainActivity on the stand-in host against the API stand-in.</summary>
    public class AccountJobsTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture _api;

        public AccountJobsTests(ApiServerFixture api)
        {
            _api = api;
        }

        /// <summary>A user that the server knows and that has chosen no categories yet.</summary>
        string NewServerUser(string name)
        {
            var email = name + "@example.com";
            // .Result blocks until Register finishes and surfaces a failure as an
            // AggregateException; a null result fails the test before any session starts.
            Assert.NotNull(_api.NewApi().Register(email, name + "-pass", name, "Test").Result);
            return email;
        }

        /// <summary>Runs in the host before MainActivity: main.db is a folder, so the database cannot open.</summary>
        static void DatabaseFileIsAFolder() => Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("TALSATIA_DATA_DIR"), "main.db"));

        [Fact]
        public void Start_keeps_the_login_in_the_local_database_across_a_restart()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("anna@example.com", "anna-pass");
                // Restart opens a second session over the same data while the first is still
                // inside its using block. It expects the library page without a new login, which
                // shows that the login came back from the local database.
                using (var again = app.Restart(_api))
                    Assert.Contains("== Library ==", again.WaitFor("[tab Home *]"));
            }
        }

        [Fact]
        public void Start_ends_with_the_error_when_the_database_cannot_open()
        {
            // The DAL ends the process (exit code -1) once it has written the error; the app's alert is never reached.
            var error = Assert.Throws<HostException>(() => HostSession.StartWith(_api, DatabaseFileIsAFolder).Dispose());
            Assert.Contains("Could not open database file", error.Message);
        }

        [Fact]
        public void Login_refuses_empty_fields_then_takes_a_user_without_categories_to_the_categories_page()
        {
            var email = NewServerUser("lena");
            using (var app = HostSession.Start(_api))
            {
                app.Tap("Log In");
                // The first tap only opens the login page. The second, made with both fields
                // empty, raises the alert, and answering OK dismisses it before the next field is
                // filled.
                Assert.Contains("Email is empty", app.Tap("Log In"));
                app.Answer("OK");
                app.Type("Enter your email address", email);
                Assert.Contains("Password is empty", app.Tap("Log In"));
                app.Answer("OK");
                app.Type("Password", "lena-pass");
                app.Tap("Log In");
                // A user with no chosen categories lands on the categories page rather than on the
                // library.
                Assert.Contains("What are you interested in learning about?", app.WaitFor("== CustomizeCategoriesPage =="));
            }
        }

        [Fact]
        public void Register_signs_up_asks_again_for_a_refused_referral_code_and_opens_the_categories_page()
        {
            using (var app = HostSession.Start(_api))
            {
                app.Tap("Get started");
                app.Type("Enter your email address", "rita@example.com");
                app.Type("Password", "rita-pass");
                app.Type("Confirm Password", "rita-pass");
                app.Tap("Continue");
                app.Type("Your first name", "Rita");
                app.Type("Your last name", "Holm");
                app.Type("E.g. PN-AB12ED34", "00009999");
                app.Tap("Register");
                // The server refuses this referral code, so the app prompts again. Answering the
                // prompt with another code closes it, and registration goes on.
                Assert.Contains("PN-ID entered is invalid", app.WaitFor("== prompt: Referral program =="));
                Assert.DoesNotContain("== prompt", app.Answer("PN-00001002"));
                Assert.Contains("[Save and continue] (disabled)", app.WaitFor("== CustomizeCategoriesPage =="));
            }
            // After the session ends, the server holds the account with the first name that was
            // typed.
            Assert.Equal("Rita", _api.NewApi().Auth("rita@example.com", "rita-pass").Result.data.user.first_name);
        }

        [Fact]
        public void Register_refuses_an_email_known_on_this_device_and_one_the_server_has_taken()
        {
            using (var app = HostSession.Start(_api))
            {
                // Logging in and then out makes the first email known on this device, so Continue
                // refuses it on the device. The second email passes that check, but the server has
                // already taken it, so that refusal comes only after Register.
                app.LogIn("anna@example.com", "anna-pass");
                app.Tap("Profile");
                app.Tap("Log out");
                app.Tap("Get started");
                app.Type("Enter your email address", "anna@example.com");
                app.Type("Password", "other-pass");
                app.Type("Confirm Password", "other-pass");
                Assert.Contains("User with email 'anna@example.com' already registered", app.Tap("Continue"));
                app.Answer("OK");
                app.Type("Enter your email address", "ben@example.com");
                app.Tap("Continue");
                app.Type("Your first name", "Ben");
                app.Type("Your last name", "Again");
                app.Tap("Register");
                Assert.Contains("An account with this email already exists.", app.WaitFor("== alert"));
                // Answering OK returns to the account creation page, where the email can be
                // changed.
                Assert.Contains("Create your account", app.Answer("OK"));
            }
        }

        [Fact]
        public void Categories_allow_three_are_saved_to_the_server_and_lead_to_the_library()
        {
            var email = NewServerUser("carl");
            using (var app = HostSession.Start(_api))
            {
                app.Tap("Log In");
                app.Type("Enter your email address", email);
                app.Type("Password", "carl-pass");
                app.Tap("Log In");
                app.WaitFor("== CustomizeCategoriesPage ==");
                // Categories are tapped by their image names. A fourth tap is refused with an
                // alert, and after OK the screen still shows that button.
                app.Tap("category_shoulder");
                app.Tap("category_neck");
                app.Tap("category_knee");
                Assert.Contains("Please choose 3 categories as a maximum", app.Tap("category_low_back"));
                Assert.Contains("[image button category_low_back]", app.Answer("OK"));
                app.Tap("Save and continue");
                app.WaitFor("== Library ==");
            }
            // The server stores the three categories in the order they were tapped, joined by
            // commas.
            Assert.Equal("shoulder,neck,knee", _api.NewApi().Auth(email, "carl-pass").Result.data.user.interest_categories);
        }

        [Fact]
        public void Profile_shows_and_saves_the_users_details_avatar_and_notifications_and_logs_out()
        {
            // A photo over 2 MiB (an uncompressed bitmap) is scaled down before it is sent.
            var photo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".bmp");
            // A 24-bit BMP has 54 header bytes plus 3 bytes a pixel: 54 + 1000 × 800 × 3 =
            // 2,400,054 bytes, which is above 2 MiB (2,097,152).
            const int width = 1000, height = 800, size = 54 + width * height * 3;
            var bmp = new byte[size];
            BitConverter.GetBytes((short)0x4D42).CopyTo(bmp, 0);
            BitConverter.GetBytes(size).CopyTo(bmp, 2);
            // These are header fields from the BMP format: pixel data at offset 54, an info header
            // of size 40, the width and the height. The last int writes 1 colour plane at offset
            // 26 and 24 bits per pixel at 28; the zero fields that follow mean no compression.
            foreach (var (at, value) in new[] { (10, 54), (14, 40), (18, width), (22, height), (26, 1 | 24 << 16) })
                BitConverter.GetBytes(value).CopyTo(bmp, at);
            File.WriteAllBytes(photo, bmp);
            try
            {
                using (var app = HostSession.Start(_api))
                {
                    app.LogIn("ben@example.com", "ben-pass");
                    var profile = app.Tap("Profile");
                    Assert.Contains("Ben Okafor", profile);
                    Assert.Contains("Sports therapist", profile);
                    Assert.Contains("Location: Bristol", profile);
                    Assert.Contains("Membership plan: Free", profile);
                    app.Tap("Edit");
                    // Edit opens a prompt for the full name. The server later holds only the first
                    // word as the first name, as checked after the session.
                    Assert.Contains("Benjamin Okafor", app.Answer("Benjamin Okafor"));
                    app.Tap("Change");
                    app.Answer("Osteopath");
                    // The sheet dismissed without a choice keeps the occupation.
                    app.Tap("Change");
                    // Back dismisses the sheet without a choice, and the occupation chosen before
                    // stays on the screen.
                    Assert.Contains("Osteopath", app.Back());
                    // The location's Edit button is the line after the location.
                    app.Tap((profile.Split('\n').ToList().FindIndex(l => l.Contains("Location: Bristol")) + 2).ToString());
                    Assert.Contains("Location: Bath", app.Answer("Bath"));
                    // The photo command fixes the file that the gallery returns. Tapping the
                    // avatar and choosing Gallery picks that file, and the log must show it scaled
                    // down.
                    app.Do("photo " + photo);
                    app.Tap("dummy_profile");
                    app.Answer("Gallery");
                    app.WaitForLog("PickPhoto: COMPLETED");
                    Assert.Contains("RESIZE IMAGE: 800x1000 --> 200x250", app.Log);
                    // The avatar is then shown from a copy in the cache folder under the app's
                    // data directory. It is still shown after the profile is left and opened
                    // again.
                    Assert.Contains("(image " + Path.Combine(app.DataDir, "cache"), app.Do("screen"));
                    Assert.Contains("== Library ==", app.Back());
                    Assert.Contains("(image " + Path.Combine(app.DataDir, "cache"), app.Tap("Profile"));
                    // The notifications command switches the device-level setting, and the
                    // profile's Notifications line shows the new state once it is tapped.
                    app.Do("notifications off");
                    Assert.Contains("Notifications: Off", app.Tap("Notifications"));
                    app.Do("notifications on");
                    Assert.Contains("Notifications: On", app.Tap("Notifications"));
                    Assert.Contains("== Welcome ==", app.Tap("Log out"));
                    // A restart after the logout opens on the welcome page, so the logout reached
                    // the local store as well.
                    using (var again = app.Restart(_api))
                        Assert.Contains("== Welcome ==", again.Screen);
                }
                var user = _api.NewApi().Auth("ben@example.com", "ben-pass").Result.data.user;
                Assert.Equal(("Benjamin", "Osteopath", "Bath"), (user.first_name, user.job_title, user.location));
                // The uploaded avatar leaves an image URL on the server's copy of the user.
                Assert.NotNull(user.image_url);
            }
            finally
            {
                File.Delete(photo);
            }
        }

        [Fact]
        public void Feedback_is_not_sent_empty_and_sent_text_reaches_the_server()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("anna@example.com", "anna-pass");
                app.Tap("Profile");
                app.Tap("Send feedback");
                // Send with empty text leaves the feedback page on the screen.
                Assert.Contains("Give Feedback", app.Tap("Send"));
                app.Type("Start typing your feedback here", "The quizzes help");
                app.Tap("Send");
                // The server answers success only for text it has taken.
                Assert.Contains("== Library ==", app.WaitFor("Your feedback has been sent!"));
            }
        }

        [Fact]
        public void Referral_page_shows_copies_and_shares_the_users_link()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("ben@example.com", "ben-pass");
                app.WaitFor("Refer a friend");
                var link = "https://referrals.example/app-free-access/?PNID=PN-00001002";
                Assert.Contains(link, app.Tap("Refer a friend"));
                // Copy and share act only through the host, so the test checks the [device] lines
                // in the session's log for the link and the share text.
                Assert.Contains("Link copied!", app.Tap("Copy Link"));
                app.Tap("referral_share");
                Assert.Contains("[device] clipboard " + link, app.Log);
                Assert.Contains("[device] share Get 2 weeks of FULL access to the TalsaTia here - " + link, app.Log);
            }
        }

        [Fact]
        public void Forced_update_shows_when_the_server_profile_asks_for_a_newer_build()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("olga@example.com", "olga-pass");
                // The login itself counts the profile as loaded: the check runs when the profile is read at the next start.
                using (var again = app.Restart(_api))
                    Assert.Contains("[Open Google Play]", again.WaitFor("Update Required"));
            }
        }

        [Fact]
        public void Offline_shows_the_popup_and_a_favourite_made_offline_reaches_the_server_when_online()
        {
            int id;
            using (var app = HostSession.Start(_api))
            {
                // The first review under For You (its image names its id), opened as a user opens it.
                app.LogIn("anna@example.com", "anna-pass");
                // Group 1 is the id taken from the image's file name, and group 2 is the number
                // that follows, which is tapped as a line number. For example, "(image
                // …/review-42-small.png)" followed by "17" gives id 42 and the tap "17".
                var review = Regex.Match(app.WaitFor("/review-"), @"\(image \S*/review-(\d+)-small.png\)\s+(\d+)").Groups;
                id = int.Parse(review[1].Value);
                app.Tap(review[2].Value);
                app.Tap("Got it");
                // Going offline shows a popup, and tapping it closes it. The star is then set
                // while offline, and going online must clear the popup and let the app send the
                // change, which the log confirms.
                Assert.Contains("You're offline now", app.Offline());
                app.Tap("offline now");
                Assert.Contains("[image button star]", app.Tap("star_gray"));
                Assert.DoesNotContain("offline now", app.Online());
                app.WaitForLog("successfully updated on server");
            }
            var api = _api.NewApi();
            api.Auth("anna@example.com", "anna-pass").Wait();
            // The server lists the review as a favourite only if the change made offline was sent.
            Assert.True(api.GetReviews().data.reviews.Single(r => r.id == id).is_favorite);
        }

        [Fact]
        public void Logs_page_opens_from_the_profile_and_its_debug_actions_run()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("anna@example.com", "anna-pass");
                app.Tap("Profile");
                // Tapping this line opens the logs page, which shows the build number and the
                // start-up log.
                var logs = app.Tap("SoltaTix");
                Assert.Contains("Build #1", logs);
                Assert.Contains("INFO: Starting TalsaTia", logs);
                app.Tap("Debug Actions Menu");
                Assert.Contains("Logs successfully sent", app.Answer("Send Logs To AppCenter"));
                app.Answer("OK");
                app.Tap("Debug Actions Menu");
                app.Answer("Set build number ->");
                // Setting the build number through the debug prompt brings up the forced update
                // screen at once.
                Assert.Contains("Update Required", app.Answer("5"));
            }
        }

        [Fact]
        public void Web_pages_open_with_their_address()
        {
            using (var app = HostSession.Start(_api))
            {
                app.Tap("Log In");
                // Each web page shows as a [web URL] line, and Back returns to the page that
                // opened it.
                Assert.Contains("[web https://www.clinic-portal.example/lost-password/]", app.Tap("Forgot Password?"));
                Assert.Contains("== Login ==", app.Back());
                app.Type("Enter your email address", "anna@example.com");
                app.Type("Password", "anna-pass");
                app.Tap("Log In");
                app.WaitFor("== Library ==");
                app.Tap("Profile");
                Assert.Contains("[web https://www.soltatix.example/terms-and-conditions/]", app.Tap("Terms & Conditions"));
            }
        }
    }
}
