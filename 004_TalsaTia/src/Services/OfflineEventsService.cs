/*
 * Queues user actions made without a connection as LocalOfflineEvent rows and replays them to the
 * server once the device reports internet access. Each Add method writes one row with a type
 * string. Its key_data is a review study title or, for subscriptions, a JSON-serialized object.
 * Init subscribes to connectivity changes, and on each change to internet access
 * UpdateBackendWhenOnline runs RestoreEvent on every stored row. Only rows the server accepted are
 * deleted, so failed events wait for the next change.
 */
using MethodBoundaryAspect.Fody.Attributes;
using Newtonsoft.Json;
using SolvaVan.DAL;
using TalsaTia.APIClient;
using TalsaTia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace TalsaTia.Services
{
    public abstract class OfflineEventsService
    {
        public static void Init()
        {
            // Replay is triggered only by a later connectivity change, not by this call, so events
            // already stored wait until then.
            Xamarin.Essentials.Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        private static void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (Xamarin.Essentials.Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            // Runs the replay as a thread-pool task and discards it, so the handler returns at
            // once.
            _ = Task.Run(async () => await UpdateBackendWhenOnline());
        }

        [HandleExceptions]
        public static bool AddFavoriteEvent(string studyTitle, bool doFavorite)
        {
            var e = new MainRepository.LocalOfflineEvent
            {
                type = doFavorite ? "favorite" : "unfavorite",
                key_data = studyTitle
            };

            // The insert result goes back to the caller; false means no event was queued.
            var success = MainRepository.InsertRetry(e);

            if (success)
                Logger.Log($"OfflineEventsService.AddFavoriteEvent: review with study title {studyTitle} ({e.type}) successfully saved to DB");

            return success;
        }

        [HandleExceptions]
        public static bool AddMarkAsReadEvent(string studyTitle, bool isRead)
        {
            var e = new MainRepository.LocalOfflineEvent
            {
                type = isRead ? "read" : "unread",
                key_data = studyTitle
            };

            var success = MainRepository.InsertRetry(e);

            if (success)
                Logger.Log($"OfflineEventsService.AddMarkAsReadEvent: review with study title {studyTitle} ({e.type}) successfully saved to DB");

            return success;
        }

        [HandleExceptions]
        internal static void AddSubscriptionPaidEvent(bool isYearly, object subscriptionObject)
        {
            // Unlike the other Add methods, this one does not return the insert result.
            var e = new MainRepository.LocalOfflineEvent
            {
                type = isYearly ? "subscribed_yearly" : "subscribed_monthly",
                key_data = JsonConvert.SerializeObject(subscriptionObject)
            };

            MainRepository.InsertRetry(e);
        }

        [HandleExceptions]
        private static async Task<bool> RestoreEvent(MainRepository.LocalOfflineEvent le)
        {
            // An event whose type matches none of the branches below keeps this true and is
            // therefore deleted as done.
            var success = true;

            if (le.type == "subscribed_monthly" || le.type == "subscribed_yearly")
            {
                // The object serialized in AddSubscriptionPaidEvent is read back here as
                // NewSubscriptionBody, so its JSON shape must match.
                var subscriptionInfo = JsonConvert.DeserializeObject<NewSubscriptionBody>(le.key_data);

                success = Api.Instance.CreateOrUpdateSubscription(subscriptionInfo);

                return success;
            }

            var studyTitle = le.key_data;
            // Matched by study title against locally stored reviews; a missing review returns
            // false, so the event stays queued.
            var review = StorageLibrary.Reviews.FirstOrDefault(r => r.StudyTitle == studyTitle);

            if (review == null)
            {
                Logger.Error($"OfflineEventsService.RestoreEvent: Can't find review '{studyTitle}'");
                return false;
            }

            if (le.type == "favorite" || le.type == "unfavorite")
            {
                var isFavorite = le.type == "favorite";

                // The server receives the whole state: only the favorite flag comes from the
                // event, and the rest comes from the local review as it is now.
                success = await Api.Instance.UpdateReviewState(review.Id, isFavorite, review.IsTextDownloaded, review.IsAudioDownloaded, review.IsRead);
            }
            else if (le.type == "read" || le.type == "unread")
            {
                var isReaded = le.type == "read";

                success = await Api.Instance.UpdateReviewState(review.Id, review.IsFavorite, review.IsTextDownloaded, review.IsAudioDownloaded, isReaded);
            }

            if (success)
                Logger.Log($"OfflineEventsService.RestoreEvent: review with study title {studyTitle} ({le.type}) successfully updated on server");

            return success;
        }

        [HandleExceptions]
        private static async Task<List<MainRepository.LocalOfflineEvent>> RestoreAllEvents()
        {
            var list = new List<MainRepository.LocalOfflineEvent>();

            // Events are replayed one at a time, each awaited before the next.
            foreach (var le in MainRepository.LocalOfflineEvents)
            {
                if (await RestoreEvent(le))
                {
                    list.Add(le);
                }
            }

            return list;
        }

        [HandleExceptions]
        private static async Task UpdateBackendWhenOnline()
        {
            if (MainRepository.LocalOfflineEvents.Count() == 0)
                return;

            // Rows are deleted only after every event has been tried; a failed delete is logged
            // and that event is replayed again next time.
            var doneLE = await RestoreAllEvents();

            foreach (var le in doneLE)
            {
                try
                {
                    MainRepository._DB.Delete(le);
                }
                catch (Exception e)
                {
                    Logger.Error(nameof(UpdateBackendWhenOnline), e);
                }
            }
        }
    }
}
