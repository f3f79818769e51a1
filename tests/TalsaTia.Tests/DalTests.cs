/*
 * Tests the static MainRepository on a throwaway SQLite file, and the conversion of a user
 * profile's subscriptions into a registered user. xUnit makes a new class instance per test, so
 * each test gets its own database from the constructor and loses it in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using SolvaVan.DAL;
using TalsaTia.APIClient;
using Xunit;
using static SolvaVan.DAL.MainRepository;

namespace TalsaTia.Tests
{
    // MainRepository is static and the app opens it too: these run in the app tests' collection, one after another.
    [Collection("Forms")]
    public class MainRepositoryTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, so no two tests share a database file.
        /// </summary>
        readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public MainRepositoryTests()
        {
            InitDatabase(_path);
        }

        public void Dispose()
        {
            // Closed first so the file is no longer held open when it is deleted.
            _DB.Close();
            File.Delete(_path);
        }

        [Fact]
        public void InitDatabase_creates_the_tables()
        {
            // Counts the schema's tables without SQLite's internal sqlite_ ones; adding or
            // removing a table changes the expected 15.
            Assert.Equal(15, _DB.ExecuteScalar<int>("select count(*) from sqlite_master where type = 'table' and name not like 'sqlite_%'"));
        }

        [Fact]
        public void InsertRetry_and_UpdateRetry_write_rows()
        {
            var user = new LocalUserProfile { email = "anna@example.com", first_name = "Anna" };
            Assert.True(InsertRetry(user));

            user.first_name = "Anne";
            Assert.True(UpdateRetry(user));

            // Read back through the repository, so the update must have reached the table.
            Assert.Equal("Anne", LocalUserProfiles.Single(u => u.email == "anna@example.com").first_name);
        }
    }

    public class ConverterExtensionsTests
    {
        [Fact]
        public void The_primary_rr_subscription_decides_status_plan_and_user_type()
        {
            var profile = new UserProfile();
            profile.subscriptions.Add(new Subscription { plan_service = "rr", is_primary = false, plan_status = "expired", bill_length = "12", plan_type = "regular" });
            profile.subscriptions.Add(new Subscription { plan_service = "mc", is_primary = true, plan_status = "expired", bill_length = "12", plan_type = "regular" });
            // Only this third subscription is both "rr" and primary: the first is rr but not
            // primary, the second primary but "mc". So status is "active", bill_length "1" becomes
            // "monthly" and plan_type "clinic" becomes user_type.
            profile.subscriptions.Add(new Subscription { plan_service = "rr", is_primary = true, plan_status = "active", bill_length = "1", plan_type = "clinic" });

            var user = profile.ToRegisteredUser();

            Assert.Equal(("active", "monthly", "clinic"), (user.status, user.membership_plan, user.user_type));
        }

        [Fact]
        public void Without_a_subscription_the_defaults_are_kept()
        {
            var user = new UserProfile().ToRegisteredUser();

            // With no subscription status and user_type stay null and membership_plan keeps
            // "yearly".
            Assert.Equal((null, "yearly", null), (user.status, user.membership_plan, user.user_type));
        }
    }
}
