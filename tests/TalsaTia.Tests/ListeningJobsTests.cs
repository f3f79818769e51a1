/*
 * Plays reviews and podcasts, runs quizzes, checks progress badges and points, and waits for the
 * store rating request, each through a HostSession tapped as a user would. Some tests first sign
 * in with the app's own Api client from the fixture. They use it to seed state as if from another
 * device, or to read the server's view inside Until while the app works. Each tap returns the
 * screen as text, and Line and Text from HostSession find and read lines in it. Log and WaitForLog
 * check what the app writes to its log.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalsaTia.APIClient;
using Xunit;
using static TalsaTia.Tests.HostSession;

namespace TalsaTia.Tests
{
    /// <summary>
    /// Listening, podcasts, quizzes, progress and the store rating prompt, run from MainActivity on the stand-in host
    /// against the API stand-in, tapped as a user taps them.
    /// </summary>
    public class ListeningJobsTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture _api;

        public ListeningJobsTests(ApiServerFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Builds an Api client from the fixture and signs it in; the test fails if Auth returns
        /// null.
        /// </summary>
        internal async Task<Api> LoggedIn(string email, string password)
        {
            var api = _api.NewApi();
            Assert.NotNull(await api.Auth(email, password));
            return api;
        }

        [Fact]
        public void ListeningToAReviewPlaysPausesSkipsAndCountsAsRead()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("anna@example.com", "anna-pass");
                app.WaitFor("Issue 99: Feet and tendons");
                app.Tap("Issue 99: Feet and tendons");
                // The first opening of a review may bring the "Got it" popup, which must go before
                // the listen button can be tapped.
                if (app.Tap("Shockwave for plantar heel pain").Contains("[Got it]"))
                    app.Tap("Got it");
                app.Tap("listen_gray");
                // The first listen explains that listening to the end counts as read.
                app.WaitFor("Listen to the end of a review");
                Assert.Contains("Shockwave for plantar heel pain", app.Tap("close"));
                // Waits until the player shows the review's 10 s length.
                app.WaitFor("0:10");
                Assert.Contains("[image button play]", app.Tap("pause"));
                // 15 s on from the first seconds of a 10 s review: one second before its end.
                var skipped = app.Tap("rewind_forward");
                // The skip lands at 9 s of 10, which the slider shows as 0.9.
                Assert.Contains("[slider 0.9 of 0-1]", skipped);
                // The elapsed time follows the seek on the player's next update, which a loaded machine may show later.
                Assert.Contains("0:09", app.WaitFor("0:09"));
                // Backs out up to three times until the mini player bar shows; the condition does
                // the work, so the body is empty.
                for (var i = 0; i < 3 && !app.Back().Contains("Continue listening"); i++) { }
                // The mini player bar plays it on to the end: it counts as read, and the issue's next review plays.
                Assert.Contains("Now playing", app.Tap("playbox_play"));
                app.WaitForLog("Mark as read: Shockwave for plantar heel pain");
                // Reading to the end can bring badge popups, which are closed one by one.
                while (app.Screen.Contains("== popup over"))
                    app.Tap("close");
                // Reads the title just under "Now playing", or gives an empty string when the bar
                // is absent.
                string Playing() => app.Screen.Contains("Now playing") ? Text(app.Screen, Line(app.Screen, "Now playing") + 1) : "";
                for (var i = 0; i < 50 && Playing() != "Sleep and tendon pain"; i++)
                    app.Do("screen");
                Assert.Equal("Sleep and tendon pain", Playing());
                // close_white on the bar stops playback and removes the bar.
                Assert.DoesNotContain("Now playing", app.Tap("close_white"));
            }
        }

        [Fact]
        public async Task PodcastPlaysDownloadsAndIsDeletedFromDownloads()
        {
            var api = await LoggedIn("anna@example.com", "anna-pass");
            // Reads the server's flag for this one podcast; Single throws unless exactly one
            // podcast has that title.
            bool Downloaded() => api.GetPodcasts().data.podcasts.Single(p => p.title == "Loading the knee").is_downloaded == true;
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("anna@example.com", "anna-pass");
                // The line just under "Latest podcast" opens the podcast list.
                app.Tap(Line(app.WaitFor("Latest podcast"), "Latest podcast") + 1 + "");
                app.Tap("Loading the knee");
                app.Tap("podcast_play_btn");
                Assert.Contains("Loading the knee", app.WaitFor("0:10"));
                // The player's one-second updates of the slider seek nothing; the user's move seeks.
                Thread.Sleep(2500);
                Assert.DoesNotContain("[MediaManager] Seek", app.Log);
                // 0.6 on the 10 s podcast's slider is a seek to 6 s.
                app.Type(Line(app.Do("screen"), "[slider").ToString(), "0.6");
                app.WaitForLog("[MediaManager] Seek to 00:00:06");
                Assert.Contains("[image button play]", app.Tap("pause"));
                app.Back();
                Assert.Contains("Download started", app.Tap("podcast_download_btn"));
                app.Answer("OK");
                Until(Downloaded);
                app.Tap("close_white");
                var downloaded = app.Tap("podcasts_downloaded_default");
                Assert.Contains("Loading the knee", downloaded);
                Assert.DoesNotContain("Sleep and pain", downloaded);
                // Delete shows an undo popup, and the server learns of the removal only
                // afterwards.
                Assert.Contains("Podcast was removed", app.Tap("Delete"));
                // Once the undo popup has gone, the server is told.
                Until(() => !Downloaded());
                Assert.DoesNotContain("Loading the knee", app.Do("screen"));
            }
        }

        [Fact]
        public async Task QuizIsFailedRetakenPassedAndItsCertificateSent()
        {
            var api = await LoggedIn("anna@example.com", "anna-pass");
            using (var app = HostSession.Start(_api))
            {
                // Answers the two questions and gives the screen after the last one.
                string AnswerBoth(string first, string second)
                {
                    app.Tap(first);
                    app.Tap("quiz_next_question");
                    app.Tap(second);
                    return app.Tap("quiz_next_question");
                }
                app.LogIn("anna@example.com", "anna-pass");
                app.Tap("tab My Progress");
                app.Tap("Quizzes");
                app.Tap("Passed");
                // No quiz has been passed yet.
                Assert.Contains("Quizzes: 0% completed", app.Screen);
                app.Tap("Remaining");
                app.Tap("Issue 98: Knees and backs");
                // Without the "I have read" box the quiz does not start.
                Assert.Contains("== QuizStartPage ==", app.Tap("Take Quiz"));
                app.Tap("quiz_start_unchecked");
                Assert.Contains("1 / 2", app.Tap("Take Quiz"));
                // Both wrong answers give 0 correct.
                Assert.Contains("0 Correct", AnswerBoth("a) After six weeks", "b) Only motor control"));
                // The summary's retake opens the start page, whose back returns to the summary every time.
                app.Tap("View Answers");
                app.Tap("Retake Quiz");
                app.Tap("back_white");
                app.Tap("Retake Quiz");
                Assert.Contains("== QuizResultsSummary ==", app.Tap("back_white"));
                app.Tap("Retake Quiz");
                app.Tap("quiz_start_unchecked");
                app.Tap("Take Quiz");
                Assert.Contains("0 Correct", AnswerBoth("a) After six weeks", "b) Only motor control"));
                app.Tap("Retake Quiz");
                app.Tap("quiz_start_unchecked");
                app.Tap("Take Quiz");
                // Both right answers give 2 correct and a pass.
                Assert.Contains("2 Correct", AnswerBoth("b) Within two weeks", "a) Both helped alike"));
                Assert.Contains("You passed this quiz and scored 2/2", app.Tap("View Answers"));
                // Issue id 11 must count as passed on the server.
                Until(() => api.GetIssues().data.issues.Single(i => i.id == 11).is_quiz_passed == true);
                app.Tap("Get certificate sent");
                // Yes sends the certificate, and the app confirms with a popup.
                Assert.Contains("Your certificate has been send to your email!", app.Answer("Yes"));
                app.Tap("Got it");
                app.Tap("Done");
                app.Tap("tab My Progress");
                Assert.Contains("Issue 98: Knees and backs", app.Tap("Passed"));
                Assert.Contains(DateTime.Now.Year == 2026 ? "Quizzes: 8% completed" : "Quizzes: 0% completed", app.Screen);
            }
        }

        [Fact]
        public async Task QuizAsksForAFullNameBeforeItStarts()
        {
            var api = await LoggedIn("dana@example.com", "dana-pass");
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("dana@example.com", "dana-pass");
                app.Tap("tab My Progress");
                app.Tap("Quizzes");
                // With no last name on the profile, a quiz tap asks for a full name first.
                Assert.Contains("Fill out your name so that your certificate", app.Tap("Issue 98: Knees and backs"));
                // A single word is refused.
                Assert.Contains("Please enter your first and last name", app.Answer("Dana"));
                app.Answer("OK");
                app.Tap("Issue 98: Knees and backs");
                // Two words are accepted and saved, but the start page does not open on this tap.
                Assert.DoesNotContain("== QuizStartPage ==", app.Answer("Dana Berg"));
                // The profile on the server must now carry the last name.
                Until(() => api.GetProfile().data.user.last_name == "Berg");
                Assert.Contains("== QuizStartPage ==", app.Tap("Issue 98: Knees and backs"));
            }
        }

        [Fact]
        public async Task ProgressShowsTheBadgeAndCpdPointEarnedAndSharesTheBadge()
        {
            // Ten reviews read and the January 2026 quiz passed, as if on another device.
            var api = await LoggedIn("ben@example.com", "ben-pass");
            foreach (var review in api.GetReviews().data.reviews.Take(10))
                Assert.True(await api.UpdateReviewState(review.id, false, false, false, true));
            var answers = new UserQuizAnswersBody();
            // Both answers of issue 11's quiz are sent marked correct, so the quiz counts as
            // passed.
            answers.user_answers.Add(new UserQuizAnswersBody.UserAnswer(1101, "b", true));
            answers.user_answers.Add(new UserQuizAnswersBody.UserAnswer(1102, "a", true));
            Assert.True(api.PostQuizResults(11, answers));
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("ben@example.com", "ben-pass");
                app.Tap("tab My Progress");
                // The ten reads earn the first of five badges.
                var badges = app.WaitFor("1/5 Badges Collected");
                Assert.Contains("Click the badge to share / save it", badges);
                Assert.Contains("(share My SoltaTix Bronze Badge", app.Tap("Bronze"));
                var cpd = app.Tap("CPD/CEUs");
                // The points line sits just under the current year's heading.
                var points = Line(cpd, "Points attained during " + DateTime.Now.Year) + 1;
                // The CPD point counts only when the current year is the one the seeded quiz
                // counts toward.
                Assert.Equal(DateTime.Now.Year == 2026 ? "1" : "0", Text(cpd, points));
            }
        }

        [Fact]
        public void StoreIsAskedForARatingAfterSixReviewsReadToTheEnd()
        {
            using (var app = HostSession.Start(_api))
            {
                app.LogIn("anna@example.com", "anna-pass");
                // The first For You review sits three lines under its heading.
                var first = Text(app.WaitFor("Dr "), Line(app.Screen, "For You") + 3);
                if (app.Tap(first).Contains("[Got it]"))
                    app.Tap("Got it");
                // Six times over, no rating request may appear before the review is scrolled to
                // its end and next_white moves on.
                for (var read = 1; read <= 6; read++)
                {
                    Assert.DoesNotContain("[StoreReview]", app.Log);
                    app.Do("scroll");
                    app.Tap("next_white");
                }
                // After the sixth review, the rating request must show in the log.
                app.WaitForLog("[StoreReview] RequestReview");
            }
        }
    }
}
