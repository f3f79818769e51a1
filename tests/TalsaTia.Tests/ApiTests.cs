using System;
using System.Linq;
using System.Threading.Tasks;
using TalsaTia.APIClient;
using Xunit;

namespace TalsaTia.Tests
{
    public class ApiTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture _server;

        public ApiTests(ApiServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Logs in and fails the test at once if Auth gives null, so later steps run with a token
        /// set.
        /// </summary>
        async Task<Api> LoggedIn(string email, string password)
        {
            var api = _server.NewApi();
            Assert.NotNull(await api.Auth(email, password));
            return api;
        }

        [Fact]
        public async Task Login_with_the_right_password_gives_a_token_the_server_accepts()
        {
            var api = _server.NewApi();

            var result = await api.Auth("anna@example.com", "anna-pass");

            // The token is given twice in the answer and kept on the client, which the profile
            // call then uses.
            Assert.False(string.IsNullOrEmpty(result.data.token));
            Assert.Equal(result.data.token, result.data.user.token);
            Assert.Equal(result.data.token, api.Token);
            Assert.Equal("anna@example.com", api.GetProfile().data.user.email);
        }

        [Fact]
        public async Task Login_with_a_wrong_password_is_refused_with_the_server_message()
        {
            var api = _server.NewApi();
            string error = null;
            // Routes the server's error to a local variable instead of the app's UI.
            api.ShowError = e => error = e.message;

            // A refused login gives null and leaves Token unset.
            Assert.Null(await api.Auth("anna@example.com", "wrong-pass"));
            Assert.Null(api.Token);
            Assert.Equal("The email or password is incorrect.", error);
        }

        [Fact]
        public async Task Reviews_and_issues_are_read_to_the_last_page()
        {
            var api = await LoggedIn("anna@example.com", "anna-pass");

            var reviews = api.GetReviews().data.reviews;
            var issues = api.GetIssues().data.issues;

            // The app counts the library as loaded only above 50 reviews and 10 issues.
            Assert.True(reviews.Select(r => r.id).Distinct().Count() > 50);
            Assert.True(issues.Select(i => i.id).Distinct().Count() > 10);
            // Every review must point at an issue in the list, which holds only if both were read
            // through all their pages.
            Assert.All(reviews, r => Assert.Contains(issues, i => i.id == r.issue_connected_id));
        }

        [Fact]
        public async Task A_highlight_is_created_updated_and_deleted()
        {
            var api = await LoggedIn("anna@example.com", "anna-pass");
            // start 10 and end 24 span 14 characters, the length of "three sessions".
            var highlight = new Highlight { review_id = 103, text = "three sessions", start_position = 10, end_position = 24, color = "#FFF2C8", label_id = "1001", created_at = DateTime.Now };

            Assert.True(api.CreateReviewHighlight(highlight));
            // Single requires review 103 to have no other highlight when this runs.
            var saved = Assert.Single(api.GetReviewHighlights(103).data);
            Assert.Equal("three sessions", saved.text);

            saved.color = "#C8F2FF";
            Assert.True(api.UpdateReviewHighlight(saved.id, saved));
            Assert.Equal("#C8F2FF", Assert.Single(api.GetAllHighlights().data, h => h.id == saved.id).color);

            Assert.True(api.DeleteReviewHighlight(103, saved.id));
            Assert.Empty(api.GetReviewHighlights(103).data);
            // Deleting the same id a second time is refused.
            Assert.False(api.DeleteReviewHighlight(103, saved.id));
        }

        [Fact]
        public async Task A_profile_change_is_read_back()
        {
            var api = await LoggedIn("ben@example.com", "ben-pass");
            var profile = api.GetProfile().data.user;
            profile.job_title = "Osteopath";
            profile.location = "Cardiff";
            profile.notifications_enabled = true;

            Assert.True(api.UpdateProfile(profile));

            var read = api.GetProfile().data.user;
            Assert.Equal(("Osteopath", "Cardiff", true), (read.job_title, read.location, read.notifications_enabled));
        }

        [Fact]
        public async Task Register_adds_a_user_and_refuses_a_taken_email()
        {
            var api = _server.NewApi();
            string error = null;
            api.ShowError = e => error = e.message;

            Assert.Equal("Cara", (await api.Register("cara@example.com", "cara-pass", "Cara", "Diaz")).data.user.first_name);
            Assert.NotNull(await _server.NewApi().Auth("cara@example.com", "cara-pass"));

            Assert.Null(await api.Register("CARA@example.com", "other-pass", "Cara", "Diaz"));
            Assert.Equal("An account with this email already exists.", error);
        }

        [Fact]
        public void A_missing_or_unknown_token_sends_the_user_to_login()
        {
            var api = _server.NewApi();
            var toLogin = 0;
            api.GotoLogin = () => toLogin++;
            var view = new BlockCounter();

            // Without a token the call gives null and sends the user to login once.
            Assert.Null(api.GetProfile(view));
            // The refused call releases the view it blocked.
            Assert.Equal(0, view.Blocked);
            api.Token = "unknown";
            // An unknown token gives an empty list rather than null, and a second login request,
            // for a total of 2.
            Assert.Empty(api.GetReviews().data.reviews);

            Assert.Equal(2, toLogin);
        }

        /// <summary>
        /// Counts net blocks: 0 means every BlockContent was matched by an UnblockContent.
        /// </summary>
        class BlockCounter : IUIBridge
        {
            public int Blocked;
            public void BlockContent() => Blocked++;
            public void UnblockContent() => Blocked--;
        }
    }
}
