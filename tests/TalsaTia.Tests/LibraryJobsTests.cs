/*
 * Drives the app's library, issue, reading, highlight, download, favourite and search screens
 * through a HostSession as a signed-in user would, then checks the text each step returns and the
 * state the API server keeps. Each test starts its own session from the shared ApiServerFixture,
 * logs in through LogIn and moves on with Tap, Select, Menu and Answer, which give back the screen
 * as text. Line and Text come statically from HostSession: they find a line of that text and read
 * it, so many taps address a line by its number. Server and ServerReview read the server's JSON
 * over plain HTTP, and the tests hand conditions on that data to Until, because the app's calls
 * can reach the server after a tap returns.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using static TalsaTia.Tests.HostSession;

namespace TalsaTia.Tests
{
    /// <summary>
    /// Library, issue page, reading, highlights, downloads, favourites and search, run from MainActivity on the stand-in
    /// host against the API stand-in. The tests share one server: each works on reviews of its own.
    /// </summary>
    public class LibraryJobsTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture _api;

        /// <summary>
        /// xUnit passes the same fixture instance to every test of this class, so all of them share
        /// one server and its seeded users.
        /// </summary>
        public LibraryJobsTests(ApiServerFixture api)
        {
            _api = api;
        }

        /// <summary>The "data" of a GET on the API stand-in, as the seeded user (password NAME-pass) sees it.</summary>
        JsonNode Server(string email, string path)
        {
            // Each call logs in again with a client of its own and disposes that client, so no
            // token outlives the call. The blocking .Result calls keep the helper synchronous, so
            // it can be used inside Until's conditions.
            using (var http = new HttpClient())
            {
                var body = new StringContent($"{{\"email\":\"{email}\",\"password\":\"{email.Split('@')[0]}-pass\"}}", Encoding.UTF8, "application/json");
                // Only data.token of the login response is used, as the bearer token on this
                // client's next request.
                var login = JsonNode.Parse(http.PostAsync(_api.BaseUrl + "/auth/login", body).Result.Content.ReadAsStringAsync().Result);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["data"]["token"]);
                // Only the envelope's data member comes back, so callers index straight into it,
                // as in ["issues"][0] or ["reviews"].
                return JsonNode.Parse(http.GetStringAsync(_api.BaseUrl + path).Result)["data"];
            }
        }

        /// <summary>The user's state of one of the seeded reviews (ids 101-107, on the first two pages).</summary>
        JsonNode ServerReview(string email, int id) =>
            new[] { 1, 2 }.SelectMany(p => Server(email, "/reviews?page=" + p)["reviews"].AsArray()).First(r => (int)r["id"] == id);

        /// <summary>Logs in and waits until the library lists the issues.</summary>
        static void LogIn(HostSession app, string user)
        {
            // The password follows the same user-pass rule as Server, so one short user name picks
            // both the app login and the server checks.
            app.LogIn(user + "@example.com", user + "-pass");
            // The library has loaded once this issue title shows; later taps by issue title need
            // it on screen.
            app.WaitFor("Issue 100: Shoulders and shins");
        }

        /// <summary>How many search results the screen lists: each shows its issue, "Issue N", on a line of its own.</summary>
        static int Results(string screen) => screen.Split('\n').Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^ *\d+ Issue \d+$"));

        /// <summary>Waits for the review's text, past the first-time "Learn on the go" popup.</summary>
        static string Reading(HostSession app)
        {
            // Runs up to 100 rounds and closes the popup whenever it appears, because it can show
            // up only after the review has begun loading. A tap already returns a fresh screen, so
            // only the waiting branch sleeps and asks for one.
            for (var i = 0; i < 100 && !app.Screen.Contains("KEY POINTS"); i++)
                if (app.Screen.Contains("[Got it]"))
                    app.Tap("Got it");
                else
                {
                    Thread.Sleep(200);
                    // Refreshes app.Screen so that the next check sees the current text.
                    app.Do("screen");
                }
            // Returns the screen that holds the key points, which callers assert against.
            return app.WaitFor("KEY POINTS");
        }

        /// <summary>Library → issue → review.</summary>
        static string OpenReview(HostSession app, string issue, string review)
        {
            // Both taps go by visible text, so the issue must be listed in the library and the
            // review on the issue page.
            app.Tap(issue);
            app.Tap(review);
            return Reading(app);
        }

        [Fact]
        public void Library_lists_issues_by_year_with_view_all_the_free_review_and_for_you_locked_for_a_free_user()
        {
            // This user is a free user: the library shows a countdown to the next free review and
            // locks the For You reviews.
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "ben");
                var library = app.WaitFor("till next free review");
                // Years head their own issues, newest first: the newer year's heading sits above
                // issue 98, and issue 100 sits above the older year's heading.
                Assert.True(Line(library, "2026") < Line(library, "Issue 98: Knees and backs"));
                Assert.True(Line(library, "Issue 100: Shoulders and shins") < Line(library, "2025"));
                // A tap on the line just below the year heading, given by its number, opens that
                // year's own list.
                var yearIssues = app.Tap((Line(library, "2026") + 1).ToString());
                Assert.Contains("Issues 2026", yearIssues);
                Assert.Contains("Issue 99: Feet and tendons", yearIssues);
                // For You lists the user's categories' reviews, locked for a free user: a tap offers the trial.
                library = app.Back();
                // The free review, open, may come first: then the second one is taken.
                var forYou = Text(library, Line(library, "For You") + 2);
                // If that first review is the free one, it would open rather than offer the trial,
                // so it is skipped.
                if (forYou == Text(library, Line(library, "Free review") + 1))
                    forYou = Text(library, Line(library, "For You") + 6);
                Assert.Contains("Start free trial", app.Tap(forYou));
                app.Tap("close");
                // The free review opens.
                library = app.WaitFor("== Library ==");
                // The free review's line lies just under its heading. While that line still shows
                // the countdown, the screen is refreshed, up to 50 times, until the review's title
                // takes its place.
                var line = Line(library, "Free review") + 1;
                for (var i = 0; i < 50 && Text(app.Screen, line).Contains("till next free review"); i++)
                    app.Do("screen");
                app.Tap(Text(app.Screen, line));
                Assert.Contains("== ReadReviewPage ==", Reading(app));
            }
        }

        [Fact]
        public void Issue_page_lists_its_reviews_downloads_the_issue_and_marks_a_review_read_on_the_server()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "anna");
                var issue = app.Tap("Issue 99: Feet and tendons");
                Assert.True(Line(issue, "Shockwave for plantar heel pain") < Line(issue, "Sleep and tendon pain"));
                Assert.Contains("Hip strengthening for knee pain", issue);
                // The issue page's download button asks which form to fetch; Written only starts a
                // text download.
                Assert.Contains("Written only", app.Tap("download_white"));
                Assert.Contains("Download started", app.Answer("Written only"));
                app.Answer("OK");
                // Issue id 12 on the server must come to count its text as downloaded, which shows
                // the download reached the API.
                Until(() => (bool)Server("anna@example.com", "/issues?ids=12")["issues"][0]["is_text_downloaded"]);
                // A badge popup may come first (the reading test counts the same user's reads); unmarking leaves none read.
                if (app.Tap("mark_checkbox_empty").Contains("== popup over"))
                    app.Tap("close");
                // The tap on the empty box must reach the server as review 103 being read.
                Until(() => (bool)ServerReview("anna@example.com", 103)["read"]);
                // A tap on the checked box unmarks it, so no checked box is left on the page.
                Assert.DoesNotContain("mark_checkbox_checked", app.Tap("mark_checkbox_checked"));
                Until(() => !(bool)ServerReview("anna@example.com", 103)["read"]);
            }
        }

        [Fact]
        public void Reading_renders_the_markdown_switches_theme_and_review_shows_the_bio_and_marks_read_and_favourite()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "anna");
                var review = OpenReview(app, "Issue 98: Knees and backs", "Early loading after ACL reconstruction");
                Assert.Contains("Early versus delayed loading after ACL reconstruction", review);
                // The numbered list item keeps its marker and spacing in the rendered text.
                Assert.Contains("1.     Early loading was safe", review);
                Assert.Contains("Patients who loaded early returned to sport sooner.", review);
                Assert.Contains("Early loading means full weight bearing within two weeks.", review);
                Assert.Contains("Example Journal 2026;101:1-9", review);
                Assert.Contains("SUPPORTING REFERENCES", review);
                // text_gray opens the reading settings. Its font-size slider runs from 10 to 28,
                // and typing 24 into the slider's line sets it.
                var settings = app.Tap("text_gray");
                Assert.Contains("[slider 24 of 10-28]", app.Type(Line(settings, "[slider").ToString(), "24"));
                // The dark theme swaps icons for their white forms, such as page_next_white.
                Assert.Contains("page_next_white", app.Tap("Dark Theme"));
                // Next and Previous move to the issue's next review and back again.
                Assert.Contains("Motor control or general exercise for low back pain", app.Tap("Next"));
                Assert.Contains("Early versus delayed loading after ACL reconstruction", app.Tap("Previous"));
                // Tapping the author's name opens the bio popup.
                app.Tap("Dr Jane Smith");
                Assert.Contains("reviews knee and ACL rehabilitation research", app.WaitFor("sports physiotherapist"));
                app.Tap("close");
                // star_gray makes the review a favourite, and the star is then drawn filled.
                Assert.Contains("[image button star]", app.Tap("star_gray"));
                // The user's first mark as read brings the first-review congratulation popup.
                Assert.Contains("Congratulations on finishing your first review!", app.Tap("mark_as_read"));
                // Both flags of review 101 must hold on the same read from the server.
                Until(() => ServerReview("anna@example.com", 101) is var r && (bool)r["read"] && (bool)r["is_favorite"]);
            }
        }

        [Fact]
        public void Highlight_is_drawn_saved_shown_again_on_reopening_and_cleared()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "anna");
                var review = OpenReview(app, "Issue 99: Feet and tendons", "Sleep and tendon pain");
                // The "(selectable)" marker finds the first paragraph that can be highlighted;
                // line is its index on the screen.
                var line = Line(review, "(selectable)");
                // Selects characters 0 to 10 of that line; Menu applies an item of the selection
                // menu and returns the screen.
                app.Select(line, 0, 10);
                var highlighted = Text(app.Menu("Highlight"), line);
                // Highlighted text is drawn between [[ and ]].
                Assert.StartsWith("[[", highlighted);
                // Exactly one highlight must be saved on the server for review 104.
                Until(() => Server("anna@example.com", "/reviews/104/highlight").AsArray().Count == 1);
                app.Back();
                // Reopening from the issue page must draw the saved highlight exactly as before.
                Assert.Equal(highlighted, Text(app.Tap("Sleep and tendon pain"), line));
                // A selection inside the highlight, 2 to 5, is enough for Clear to remove all of
                // it.
                app.Select(line, 2, 5);
                Assert.DoesNotContain("[[", app.Menu("Clear"));
                Until(() => Server("anna@example.com", "/reviews/104/highlight").AsArray().Count == 0);
                // Each paragraph counts from 1: a highlight over one of its own paragraph replaces that one, and
                // a clear there clears it, whatever the paragraph above holds at the same places.
                app.Select(line, 0, 10);
                // The first paragraph gets its 0-10 highlight back, and the second gets 0-10 and
                // then an overlapping 5-15.
                app.Menu("Highlight");
                app.Select(line + 1, 0, 10);
                app.Menu("Highlight");
                app.Select(line + 1, 5, 15);
                app.Menu("Highlight");
                app.Back();
                var reopened = app.Tap("Sleep and tendon pain");
                Assert.Equal(highlighted, Text(reopened, line));
                // After reopening, paragraph 1 keeps its 0-10 highlight and paragraph 2 shows only
                // the later 5-15 one.
                Assert.StartsWith("2.   [[  Sleep is]] worth", Text(reopened, line + 1));
                // Clearing 6-8 inside paragraph 2 must leave paragraph 1's highlight as it was.
                app.Select(line + 1, 6, 8);
                app.Menu("Clear");
                app.Back();
                Assert.Equal(highlighted, Text(app.Tap("Sleep and tendon pain"), line));
            }
        }

        [Fact]
        public void Highlights_tab_groups_by_category_sorts_shares_deletes_on_the_server_and_opens_one()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "anna");
                var review = OpenReview(app, "Issue 99: Feet and tendons", "Hip strengthening for knee pain");
                // Two highlights go into different paragraphs of review 105, both starting at
                // character 0.
                app.Select(Line(review, "Young adults with front-of-knee pain"), 0, 12);
                app.Menu("Highlight");
                app.Select(Line(review, "Adding the hip sped up recovery."), 0, 10);
                app.Menu("Highlight");
                app.Back();
                app.Tap("close_white");
                var tab = app.Tap("Highlights");
                // The line under the category's row counts its highlights.
                Assert.Equal("2 highlights", Text(tab, Line(tab, "Knee") + 1));
                // Each highlight shows as its review's title, the menu button, the issue and the text.
                var list = app.Tap("Knee");
                // Entries run title, menu button, issue, text, so first is the first entry's text
                // line.
                var first = Line(list, "more_button_highlight") + 2;
                Assert.Contains("Newest first", list);
                // Newest first puts the later highlight on top.
                Assert.Equal("Adding the", Text(list, first));
                list = app.Tap("Sorting");
                Assert.Contains("Oldest first", list);
                Assert.Equal("Young adults", Text(list, first));
                // first - 2 is the first entry's menu button. Under oldest first, that entry is
                // the older highlight.
                app.Tap((first - 2).ToString());
                app.Answer("Share");
                app.WaitForLog("[device] share Quote from the SoltaTix Research Reviews:");
                // Both start at the first character of their own paragraph: the newer one is deleted, here and on the server.
                app.Tap((first + 2).ToString());
                Assert.DoesNotContain("Adding the", app.Answer("Delete"));
                // The server must keep only the older highlight's text.
                Until(() => Server("anna@example.com", "/reviews/105/highlight").AsArray().Select(h => (string)h["text"]).SequenceEqual(new[] { "Young adults" }));
                // Opening a highlight opens its review, with it drawn and the deleted one back to
                // plain text.
                var opened = app.Tap("Young adults");
                Assert.Contains("== ReadReviewPage ==", opened);
                Assert.Contains("[[Young adults]] with front-of-knee pain", opened);
                Assert.Contains("Adding the hip sped up recovery.", opened);
            }
        }

        [Fact]
        public void Downloads_tab_lists_a_downloaded_review_undoes_its_removal_and_opens_it_offline()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "anna");
                OpenReview(app, "Issue 100: Shoulders and shins", "Education before shoulder surgery");
                // The reader's download button offers the same choice of forms as the issue page.
                app.Tap("download_gray2");
                app.Answer("Written only");
                // Review 106 must count as text-downloaded on the server.
                Until(() => (bool)ServerReview("anna@example.com", 106)["is_text_downloaded"]);
                app.Back();
                app.Tap("close_white");
                var downloads = app.Tap("Downloads");
                Assert.Contains("Education before shoulder surgery", downloads);
                // The line two below the title is the entry's remove button; removing the entry
                // shows an undo notice.
                Assert.Contains("Review was removed", app.Tap(Line(downloads, "Education before shoulder surgery") + 2 + ""));
                Assert.Contains("Education before shoulder surgery", app.Tap("Undo"));
                // After going offline, the offline notice is tapped away before the list can be
                // used.
                app.Offline();
                app.Tap("You're offline now");
                // The review opens from its downloaded copy with no connection.
                Assert.Contains("Preoperative education and rotator cuff repair", app.Tap("Education before shoulder surgery"));
                Assert.Contains("KEY POINTS", app.Screen);
            }
        }

        [Fact]
        public void Offline_a_review_that_is_not_downloaded_does_not_open()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "anna");
                // No download was made, so going offline leaves this review with no local copy.
                app.Offline();
                app.Tap("You're offline now");
                app.Tap("Issue 100: Shoulders and shins");
                app.Tap("Running retraining for shin pain");
                // Opening it fails with the connection alert instead of the review's text.
                Assert.Contains("Unable to connect to server or server error.", app.WaitFor("== alert"));
                Assert.DoesNotContain("KEY POINTS", app.Screen);
            }
        }

        [Fact]
        public void Favourites_tab_lists_a_favourite_undoes_its_removal_then_removes_it_on_the_server()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "anna");
                OpenReview(app, "Issue 100: Shoulders and shins", "Running retraining for shin pain");
                app.Tap("star_gray");
                app.Back();
                app.Tap("close_white");
                var favourites = app.Tap("Favorites");
                Assert.Contains("Running retraining for shin pain", favourites);
                // The star's line number is kept, because the undo puts the entry back at the same
                // place.
                var star = Line(favourites, "[image button star]").ToString();
                Assert.Contains("Review was unfavorited", app.Tap(star));
                Assert.Contains("Running retraining for shin pain", app.Tap("Undo"));
                // After the undo, the server must still hold the review as a favourite.
                Until(() => (bool)ServerReview("anna@example.com", 107)["is_favorite"]);
                app.Tap(star);
                // The removal holds once the undo notice has gone (4 s).
                Assert.DoesNotContain("Running retraining for shin pain", app.WaitFor("[tab Home"));
                // Only after the notice has gone does the server see review 107 unfavourited.
                Until(() => !(bool)ServerReview("anna@example.com", 107)["is_favorite"]);
            }
        }

        [Fact]
        public void Search_by_text_and_topic_loads_more_resets_opens_the_free_review_and_offers_the_trial_for_a_locked_one()
        {
            using (var app = HostSession.Start(_api))
            {
                LogIn(app, "ben");
                // Waits for the countdown to make way for the free review's title, then keeps that
                // title.
                var line = Line(app.WaitFor("till next free review"), "Free review") + 1;
                for (var i = 0; i < 50 && Text(app.Screen, line).Contains("till next free review"); i++)
                    app.Do("screen");
                var free = Text(app.Screen, line);
                app.Tap("tab Explore");
                var results = app.Type("Search", "pain");
                // The first page of results holds 20 entries and offers Load more.
                Assert.Equal(20, Results(results));
                Assert.Contains("[Load more]", results);
                results = app.Tap("Load more");
                // Load more adds the rest, and no further page is offered.
                Assert.True(Results(results) > 20);
                Assert.DoesNotContain("[Load more]", results);
                // Closing the search returns to the category list.
                Assert.Contains("Categories", app.Tap("close"));
                results = app.Tap("search_spine");
                Assert.Contains("Progressive loading for sciatica", results);
                // Of the two sciatica reviews, the one that is not the free review is locked for
                // this user.
                var locked = new[] { "Progressive loading for sciatica", "Telehealth exercise for sciatica" }.First(t => t != free);
                Assert.Contains("Start free trial", app.Tap(locked));
                app.Tap("close");
                // A query with no matches shows the empty message.
                Assert.Contains("No reviews found", app.Type("Search", "zzzz"));
                // Searching for the free review's own title lets it open for reading.
                app.Type("Search", free);
                app.Tap(free);
                Assert.Contains("== ReadReviewPage ==", Reading(app));
            }
        }
    }
}
