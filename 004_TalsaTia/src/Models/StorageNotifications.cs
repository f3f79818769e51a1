/*
 * Stores push and backend notifications as rows in the MainRepository notification table, and
 * registers the device push token with user-segment tags. iOS JSON payloads and Android fields are
 * reduced to a type (derived from title keywords), a text, a url and an optional issue number.
 * Each is then matched against stored rows by text or issue id: a match is overwritten, otherwise
 * a new row is inserted. When a user is logged in, the notifications view is then reloaded on the
 * main thread. SyncWithBackend pulls remote notifications newer than the last synced one, strips
 * their link markup and inserts only unmatched ones, while CleanupOldNotifications trims the table
 * to the 50 newest. The static segment methods read a token from the profile or Preferences, tag
 * it with the PNID and segment through the platform helper, and then record the segment on the
 * profile.
 */
using Microsoft.AppCenter.Analytics;
using MethodBoundaryAspect.Fody.Attributes;
using Newtonsoft.Json;
using TalsaTia.APIClient;
using TalsaTia.Services;
using SolvaVan.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public class StorageNotifications
    {


        /// <summary>
        /// Shape of an iOS push body. aps.alert holds the visible texts, and aps.url carries either
        /// a link or, for issue notifications, the issue number as digits. The nested objects are
        /// created up front, so a payload that omits aps or alert still deserializes to non-null
        /// objects whose fields are null.
        /// </summary>
        public class Payload_iOS
        {
            public class Aps
            {
                public string url { get; set; }
                public Alert alert { get; set; } = new Alert();

                public class Alert
                {
                    public string title { get; set; }
                    public string body { get; set; }
                    public string subtitle { get; set; }
                }
            }

            public Aps aps { get; set; } = new Aps();
        }


        /// <summary>
        /// Mirrors the data block of an Android push, with message, type and url as plain strings.
        /// </summary>
        public class Payload_Android
        {
            public class Data
            {
                public string message { get; set; }
                public string type { get; set; }
                public string url { get; set; }
            }

            public Data data { get; set; } = new Data();
        }

        /// <summary>
        /// Sample iOS payloads. The first carries an issue number in url, and the second a web
        /// link; AddTestNotification starts from the second.
        /// </summary>
        public const string TestPayload_NewIssue = "{\"aps\":  { \"alert\": { \"title\": \"New Issue\", \"body\": \"Issue #30 has been released!\",}, \"url\": \"30\" } }";
        public const string TestPayload_Update = "{\"aps\":  { \"alert\": { \"title\": \"Update\", \"body\": \"New Masterclass out now! Recognising & Managing Rheumatology; with Alex Doe\",}, \"url\": \"https://example.com\" } }";

        /// <summary>
        /// Segment names sent as push tags and compared against the profile's stored segment when
        /// deciding whether re-registration is needed.
        /// </summary>
        public const string PushSegmentFree = "free";
        public const string PushSegmentTrial = "trial";
        public const string PushSegmentPaid = "paid";
        public const string PushSegmentTest = "test";

        /// <summary>
        /// Extra tags sent only for test accounts. GetTestSegmentForPushNotification picks one of
        /// these, or the plain "test" tag for any other segment.
        /// </summary>
        public const string TestPushSegmentFree = "test_free";
        public const string TestPushSegmentTrial = "test_trial";
        public const string TestPushSegmentPaid = "test_paid";


        /// <summary>
        /// Shared instance for the non-static notification methods; the segment and token helpers
        /// are static and need no instance.
        /// </summary>
        public static StorageNotifications Instance { get; } = new StorageNotifications();


        /// <summary>
        /// Checks are case-insensitive and "issue" is tested before "bonus", so "Bonus Issue"
        /// becomes "new_issue". Null or blank gives "update", and anything else is returned
        /// lowercased, e.g. "Event" gives "event".
        /// </summary>
        string TitleToType(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return "update";
            if (title.ToLower().Contains("issue"))
                return "new_issue";
            if (title.ToLower().Contains("bonus"))
                return "bonus";
            return title.ToLower();                            //update or event
        }

        /// <summary>
        /// Handles an iOS push, whether it was only received or the user opened it. It stores or
        /// refreshes the row, logs an opened event to analytics, and reloads the view; onclick
        /// additionally opens the most recent notification.
        /// </summary>
        [HandleExceptions]
        public void AddNotificaiton_iOS(string payload, bool onclick)
        {
            var notification = JsonConvert.DeserializeObject<Payload_iOS>(payload);

            var type = TitleToType(notification.aps.alert.title);


            var text = notification.aps.alert.body;
            var url = notification.aps.url;
            // TitleToType yields a type containing "issue" only as "new_issue", so this flag is
            // true exactly for issue notifications.
            var issue = type.ToLower().Contains("issue");



            Logger.Debug($@"type: {type}
text: {text}
url: {url}
issue: {issue}");


            // The issue id stays null unless the url parses as an integer. For example, url "30"
            // gives 30, while a link url leaves it null.
            int? issue_id = null;
            if (issue)
            {

                if (int.TryParse(url, out int _issueId))
                    issue_id = _issueId;
            }
            AC.TrackPushNotificationOpened(type, text, deliveryType: "remote");

            // Loads every row and searches in memory. A row matches on identical text, or on the
            // same issue id when the new id is positive; a null id fails the lifted comparison.
            var n = MainRepository.Notifications.ToList().FirstOrDefault(n => n.text == text || (issue_id > 0 && n.issue_id == issue_id));


            var laocalNotification = new MainRepository.LocalNotification
            {
                type = type,
                text = text,
                issue_id = issue_id,
                url = url,
                published_date = DateTime.Now,
                is_new = true
            };

            // Only unmatched notifications create a row. A match is reused so that a re-sent push
            // does not appear twice.
            if (n == null)
            {

                MainRepository._DB.Insert(laocalNotification);
            }
            else
            {
                // Map receives a filter that rejects the id field and null values. The existing
                // row is rewritten with the new type, text, url, current time and is_new, and
                // keeps its key.
                n.Map(laocalNotification, (value, name) => name != "id" && value != null);
                MainRepository._DB.Update(n);
            }



            // The row is already saved at this point. Notifications that arrive while logged out
            // are kept and only the view refresh is skipped.
            if (!StorageUsers.IsLoggedIn())
                return;

            // View-model calls are marshalled to the UI thread. The tap handler is called after
            // ReloadNotifications inside the same callback.
            Device.BeginInvokeOnMainThread(() =>
            {
                Views.NotificationsView.ViewModel.ReloadNotifications();

                if (onclick)
                    Views.NotificationsView.ViewModel.OnRecentNotificationTapped();
            });

        }

        /// <summary>
        /// Android counterpart of AddNotificaiton_iOS with the same store-then-refresh flow. The
        /// caller passes the fields directly, and type goes through TitleToType, so a title such as
        /// "New Issue" and a type such as "bonus" both map to stored types.
        /// </summary>
        public void AddNotificaiton_Android(string text, string type, string url, bool clicked)
        {

            type = TitleToType(type);

            var issue = type.ToLower().Contains("issue");



            Logger.Debug($@"type: {type}
text: {text}
url: {url}
issue: {issue}");


            int? issue_id = null;
            if (issue)
            {

                if (int.TryParse(url, out int _issueId))
                    issue_id = _issueId;
            }
            AC.TrackPushNotificationOpened(type, text, deliveryType: "remote");

            // Unlike the iOS path, any non-null issue id takes part in matching, so an issue id of
            // 0 parsed from url "0" matches rows stored with 0.
            var n = MainRepository.Notifications.ToList().FirstOrDefault(n => n.text == text || (issue_id != null && n.issue_id == issue_id));


            var laocalNotification = new MainRepository.LocalNotification
            {
                type = type,
                text = text,
                issue_id = issue_id,
                url = url,
                published_date = DateTime.Now,
                is_new = true
            };

            if (n == null)
            {
                MainRepository._DB.Insert(laocalNotification);
            }
            else
            {
                n.Map(laocalNotification, (value, name) => name != "id" && value != null);
                MainRepository._DB.Update(n);
            }



            if (!StorageUsers.IsLoggedIn())
                return;

            Device.BeginInvokeOnMainThread(() =>
            {
                Views.NotificationsView.ViewModel.ReloadNotifications();

                if (clicked)
                    Views.NotificationsView.ViewModel.OnRecentNotificationTapped();
            });

        }
        /// <summary>
        /// Adds a locally generated notification, with reviewTitle stored in the url column. Its
        /// type is "new_issue" whenever an issue id is given, otherwise "update".
        /// </summary>
        public void AddLocalPushNotification(string text, string reviewTitle, int? issueId, DateTime? publishedTime)
        {
            string type = issueId != null ? "new_issue" : "update";
            // A duplicate here needs text, type and url all equal. In that case the method returns
            // early and does not update the existing row, unlike the push paths.
            var res = MainRepository.Notifications.Any(n => n.text == text && n.type == type && n.url == reviewTitle);
            if (res)
                return;


            var laocalNotification = new MainRepository.LocalNotification
            {
                type = type,
                text = text,
                issue_id = issueId,
                url = reviewTitle,
                published_date = publishedTime,
                is_new = true
            };

            // Inserted with the caller's publishedTime, which may be null. No analytics event is
            // logged on this path.
            MainRepository._DB.Insert(laocalNotification);

            if (!StorageUsers.IsLoggedIn())
                return;

            Device.BeginInvokeOnMainThread(() =>
            {
                Views.NotificationsView.ViewModel.ReloadNotifications();
            });


        }

        /// <summary>
        /// Runs the sample update payload through the iOS path with a fresh random query string in
        /// url. The body text is constant and the text match wins, so every call after the first
        /// rewrites the same row rather than inserting a new one.
        /// </summary>
        public void AddTestNotification()
        {

            var notification = JsonConvert.DeserializeObject<Payload_iOS>(TestPayload_Update);
            notification.aps.url = "https://google.com?q=" + Guid.NewGuid().ToString();
            var newJson = JsonConvert.SerializeObject(notification);
            AddNotificaiton_iOS(newJson, false);
        }


        /// <summary>
        /// Rewrites a backend notification in place into the local conventions. Returns false when
        /// type or text is still null afterwards, which makes SyncWithBackend skip it.
        /// </summary>
        [HandleExceptions]
        bool NormalizeNotification(Notification n)
        {

            // Non-empty category, en_description and notification_id take priority over type, text
            // and id. Only category is lowercased.
            if (!string.IsNullOrEmpty(n.category))
                n.type = n.category.ToLower();

            if (!string.IsNullOrEmpty(n.en_description))
                n.text = n.en_description;

            if (n.notification_id != null)
                n.id = n.notification_id ?? 0;

            // This check runs before any string search, so the Contains calls below never see
            // null.
            if (n.type == null || n.text == null)
            {
                return false;
            }

            // Checks run in order on the current value: "bonus_issue" becomes "new_issue" and then
            // matches neither later check. Matching is case-sensitive, so an uppercase raw type
            // that did not come from category is left as is.
            if (n.type.Contains("issue"))
                n.type = "new_issue";
            if (n.type.Contains("bonus"))
                n.type = "bonus";
            if (n.type.Contains("event"))
                n.type = "update";


            // Handles HTML anchors: the url comes from the first href="…" value. The span from
            // "<a" through "/a>" is replaced by "here", e.g. "Read more <a href=\"x\">link</a>"
            // becomes "Read more here" with url x.
            if (n.text.Contains("</a>"))
            {
                var hrefPattern = "href=\"(.*?)\"";
                var match = Regex.Match(n.text, hrefPattern);
                if (match.Success)
                {
                    n.url = match.Groups[1].Value.Replace("\" target=\"_blank", "");
                }
                var start = n.text.IndexOf("<a");
                var end = n.text.IndexOf("/a>");
                // Requires start greater than zero, so an anchor at the very beginning of the text
                // keeps its markup even though url was extracted.
                if (start > 0 && end > 0)
                {
                    var linkPart = n.text.Substring(start, end - start + 3);
                    n.text = n.text.Replace(linkPart, "here");
                }
            }

            // Handles [link url='…']label[/link] markup. The url is taken from url='…', and the
            // whole tag is replaced by its label and trimmed, e.g. "See [link url='u']our
            // page[/link] now" becomes "See our page now".
            if (n.text.Contains("[/link]"))
            {
                var hrefPattern = "url='(.*?)'";
                var match = Regex.Match(n.text, hrefPattern);
                if (match.Success)
                {
                    n.url = match.Groups[1].Value;
                }
                var start = n.text.IndexOf("[link");
                var secondOccurence = n.text.IndexOf(']', start);
                var end = n.text.IndexOf("[/link]");
                if (start > 0 && secondOccurence > 0 && end > 0)
                {
                    var linkText = n.text.Substring(secondOccurence + 1, end - secondOccurence - 1);
                    // end - start + 7 spans through the seven characters of "[/link]". The label
                    // starts just after the first ']' following "[link".
                    var linkPart = n.text.Substring(start, end - start + 7);
                    n.text = n.text.Replace(linkPart, linkText).Trim();
                }
            }

            //type to issue_id
            if (n.type == "new_issue" && int.TryParse(new string(n.text.Where(c => char.IsDigit(c)).ToArray()), out int i))
                n.issue_id = i;

            // Just before this, a new_issue text has every digit in it joined and parsed as the
            // issue id. "Issue #30 released" gives 30, "Issue 30, part 2" gives 302, and a digit
            // run too long for int leaves issue_id untouched.
            return true;
        }


        /// <summary>
        /// Registers the device notification token with the user segment tags.
        /// </summary>
        public static void UpdatePushNotificationSegment(string userSegment)
        {
            // Every failure, including a missing token, is caught and logged here, so callers
            // never see an exception. The segment is saved only if UpdateToken returned normally.
            try
            {
                Logger.Log("ENTER: UpdatePushNotificationSegment");

                var helper = DependencyService.Get<INotificationHelper>();

                var deviceToken = GetPushNotificationToken();

                if (string.IsNullOrEmpty(deviceToken))
                {
                    throw new Exception("NO NOTIFICATION TOKEN SAVED: UpdatePushNotificationGroupsAsync");
                }

                // GetPNidForPushNotifications returns an empty string when no PNID is set, and
                // that empty value is still sent as the first tag.
                var pnidfiedPNID = GetPNidForPushNotifications();

                var tags = new List<string>()
                {
                    pnidfiedPNID
                };

                if (!string.IsNullOrWhiteSpace(userSegment))
                {
                    tags.Add(userSegment);
                }

                // Test accounts get one extra tag: segment "paid" yields tags [pnid, "paid",
                // "test_paid"], and a null segment yields [pnid, "test"].
                if (App.IsTestEmail)
                {
                    var testSegment = GetTestSegmentForPushNotification(userSegment);
                    tags.Add(testSegment);
                    Logger.Log($"UPDATING notification PNID template to user segment {testSegment}  [{pnidfiedPNID}]");
                }

                Logger.Log($"UPDATING notification PNID template to user segment {userSegment}  [{pnidfiedPNID}]");

                // The platform helper resolved from DependencyService gets the token and the full
                // tag list.
                helper.UpdateToken(deviceToken, tags.ToArray());

                // Only the segment is passed, not the token, so a null or empty segment leaves the
                // profile unchanged.
                SavePushNotificationsDataToDB(userSegment);
            }
            catch (Exception ex)
            {
                Logger.Error($"UPDATING push notifications ERROR - UpdatePushNotificationGroupsAsync - {ex.Message}");
            }
            finally
            {
                Logger.Log("EXIT: UpdatePushNotificationSegment");
            }
        }

        /// <summary>
        /// Only the three known segments map to their test tags. Null, empty or any other value
        /// gets the generic "test" tag.
        /// </summary>
        private static string GetTestSegmentForPushNotification(string userSegement)
        {
            switch (userSegement)
            {
                case PushSegmentFree:
                    return TestPushSegmentFree;
                case PushSegmentPaid:
                    return TestPushSegmentPaid;
                case PushSegmentTrial:
                    return TestPushSegmentTrial;
                default:
                    return PushSegmentTest;
            }
        }

        private static string GetPNidForPushNotifications()
        {
            try
            {

                if (string.IsNullOrEmpty(App.PNID))
                    throw new Exception("PNID is EMPTY");

                // Dashes are swapped for underscores, e.g. "ab-cd" becomes "ab_cd", before the
                // value is used as a tag.
                var pnidfiedPNID = App.PNID.Replace("-", "_");
                Logger.Log($"UPDATE notification PNID template with name [{pnidfiedPNID}]");
                return pnidfiedPNID;
            }
            catch (Exception e)
            {
                Logger.Error("Error UpdatePushNotificationGroupsAsync", e);
                return "";
            }
        }

        /// <summary>
        /// Updates the push notification segment when it differs from the given user type.
        /// </summary>
        internal static void SyncPushNotificationsUserSegmentWithDB(StorageUsers.UserType userTypeAC)
        {
            // Re-registers push tags when the segment stored on the profile disagrees with the
            // given user type. Exceptions are logged and not rethrown.
            try
            {
                Logger.Debug("ENTER: SyncPushNotificationsUserSegmentWithDB");

                if (StorageUsers.Me == null)
                {
                    Logger.Error("SyncPushNotificationsUserSegmentWithDB: Profile not set");
                    return;
                }



                Logger.Log($"SyncPushNotificationsUserSegmentWithDB for [{StorageUsers.Me.email}]");

                var userSegment = StorageUsers.Me.push_notifications_segment ?? "";



                // This local function reads userSegment when it is called, so the Preferences
                // fallback assigned below is already in effect when it runs.
                StorageUsers.UserType GetUserTypeBySegment()
                {
                    if (string.IsNullOrWhiteSpace(userSegment))
                        return StorageUsers.UserType.Anonymous;
                    if (userSegment == PushSegmentFree)
                        return StorageUsers.UserType.Free;
                    if (userSegment == PushSegmentPaid)
                        return StorageUsers.UserType.Paid;
                    if (userSegment == PushSegmentTrial)
                        return StorageUsers.UserType.Trial;
                    return StorageUsers.UserType.Anonymous;
                }

                //the segment may not be set in the database; fall back to preferences
                if (string.IsNullOrEmpty(userSegment) && Preferences.ContainsKey("userSegment"))
                {
                    userSegment = Preferences.Get("userSegment", "");
                }

                var currentUserType = GetUserTypeBySegment();

                Logger.Log($"SYNC PUSH NOTIFICATION USER SEGMENTS WITH DB: from '{userSegment}' to '{userTypeAC}'");

                // Already in sync means no token call and no profile write.
                if (currentUserType == userTypeAC)
                {
                    Logger.Log("SyncPushNotificationsUserSegmentWithDB exit: ALREADY SYNCED");
                    return;
                }


                // An Anonymous target only logs, so the previous segment tags stay registered.
                switch (userTypeAC)
                {
                    case StorageUsers.UserType.Anonymous:
                        Logger.Log("SyncPushNotificationsUserSegmentWithDB exit: user has anonymous type");
                        break;
                    case StorageUsers.UserType.Free:
                        UpdatePushNotificationSegment(PushSegmentFree);
                        break;
                    case StorageUsers.UserType.Paid:
                        UpdatePushNotificationSegment(PushSegmentPaid);
                        break;
                    case StorageUsers.UserType.Trial:
                        UpdatePushNotificationSegment(PushSegmentTrial);
                        break;

                }
            }
            catch (Exception ex)
            {
                Logger.Error("SyncPushNotificationsUserSegmentWithDB: UNABLE TO UPDATE PUSH NOTIFICATION SEGMENT", ex);
            }
            finally
            {
                Logger.Debug("EXIT: SyncPushNotificationsUserSegmentWithDB");
            }

        }

        /// <summary>
        /// Writes token and segment onto the current profile. Without a profile it logs and then
        /// skips both writes.
        /// </summary>
        [HandleExceptionsAlert(silent: true)]
        public static void SavePushNotificationsDataToDB(string userSegment, string token = null)
        {
            var profile = StorageUsers.Me;
            if (profile == null)
                Logger.Error("SavePushNotificationsUserSegmentToDB WARNING: PROFILE not set");

            if (!string.IsNullOrEmpty(token) && profile != null)
            {
                profile.push_notifications_device_token = token;
                // The token write runs on a background task that is not awaited, via UpdateRetry.
                // The segment write below is synchronous on the same profile object.
                System.Threading.Tasks.Task.Run(() => MainRepository.UpdateRetry(profile));
                Logger.Log($"SavePushNotificationsUserSegmentToDB: PUSH NOTIFICATIONS TOKEN SET TO ({token})");
            }

            if (!string.IsNullOrEmpty(userSegment) && profile != null)
            {

                profile.push_notifications_segment = userSegment;

                MainRepository._DB.Update(profile);
                Logger.Log($"SavePushNotificationsUserSegmentToDB: PUSH NOTIFICATIONS USER SEGMENT set to [{userSegment}]");
            }


        }

        /// <summary>
        /// Looks first at the profile's saved token, then at the "notificationtoken" preference. It
        /// returns an empty string when neither has a value or the lookup throws.
        /// </summary>
        public static string GetPushNotificationToken()
        {
            try
            {
                var deviceToken = StorageUsers.Me?.push_notifications_device_token;
                if (string.IsNullOrEmpty(deviceToken))
                {
                    Logger.Log("Push notification token DID NOT SAVED in database. Checking Preferences");

                    deviceToken = Preferences.Get("notificationtoken", "");
                    if (string.IsNullOrEmpty(deviceToken))
                    {
                        Logger.Error("NO NOTIFICATION TOKEN SAVED: UpdatePushNotificationGroupsAsync");
                    }
                }
                return deviceToken;
            }
            catch (Exception)
            {
                Logger.Error("ERROR ON OBTAINING DEVICE NOTIFICATION TOKEN SAVED: UpdatePushNotificationGroupsAsync");
                return "";
            }
        }


        [TraceCall]
        public void SyncWithBackend()
        {

            // Asks the backend only for notifications since the newest one synced from the backend;
            // with none synced it looks back 32 days.
            var lastUpdate = MainRepository.Notifications.Where(n => n.remote_notification_id > 0).OrderByDescending(n => n.published_date).FirstOrDefault()?.published_date;
            if (lastUpdate == null)
                lastUpdate = DateTime.Now.AddDays(-32);

            // A null or empty result returns before any view reload.
            var notifications = Api.Instance.GetNotifications(DummyUIBridge.Instance, lastUpdate);
            if (notifications == null || !notifications.Any())
                return;


            // The snapshot is taken once, so rows inserted during this loop are not in it. Two
            // backend items with the same text in one batch are therefore both inserted.
            var localNotifications = MainRepository.Notifications.ToList();



            foreach (var n in notifications)
            {
                if (!NormalizeNotification(n))
                    continue;
                // Same text-or-positive-issue-id rule as the push paths, but a match is skipped
                // rather than overwritten. Existing rows keep their read state.
                var local = localNotifications.FirstOrDefault(x => x.text == n.text || (n.issue_id > 0 && x.issue_id == n.issue_id));
                if (local != null)
                    continue;

                var localNotification = new MainRepository.LocalNotification
                {
                    remote_notification_id = n.id,
                    type = n.type,
                    text = n.text,
                    issue_id = n.issue_id,
                    url = n.url,
                    published_date = n.published_date,
                    is_new = n.user_read == true ? false : true
                };

                MainRepository._DB.Insert(localNotification);

                Logger.Log($"NEW NOTIFICATION RECEIVED: \r\n\ttext: {n.text}\r\n\ttype: {n.type}\r\n\t{n.url} , {n.issue_id}");
            }

            if (!StorageUsers.IsLoggedIn())
                return;

            Device.BeginInvokeOnMainThread(() =>
            {
                Views.NotificationsView.ViewModel.ReloadNotifications();
            });
        }

        /// <summary>
        /// Keeps 50 recent notifications in the local storage.
        /// </summary>
        [TraceCall]
        [HandleExceptions]
        public void CleanupOldNotifications()

        {
            // At 50 rows or fewer nothing is deleted. With 53 rows, the 3 oldest are removed.
            if (MainRepository.Notifications.Count() <= 50)
                return;


            // Sorts newest first and deletes everything past the first 50. Rows with a null
            // published_date sort last in descending order, so they are the first to be removed.
            foreach (var n in MainRepository.Notifications.ToList().OrderByDescending(n => n.published_date).Skip(50))
            {
                // Each victim is fetched again by id before deletion. A row already gone by then
                // is simply skipped.
                var nn = MainRepository.Notifications.FirstOrDefault(x => x.id == n.id);
                if (nn != null)
                    MainRepository._DB.Delete(nn);
            }
        }


    }
}
