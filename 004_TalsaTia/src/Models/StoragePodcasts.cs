/*
 * Keeps the current user's podcast list in static state. The list is filled either from a per-user
 * JSON row in the local database or from the backend API, and the backend result is written back
 * to that row. Each load first clears StorageUsers.IsPodcastsLoaded and
 * IsPodcastsSyncedWithBackend and sets them again only on success. EnsurePodcastsLoaded tries the
 * cache before the backend, while SyncPodcasts reloads from the backend only while the list is not
 * marked as synced. UpdatePodcastsAsJson and ResetCache maintain the row that
 * TryLoadPodcastsFromDB reads.
 */
using MethodBoundaryAspect.Fody.Attributes;
using Newtonsoft.Json;
using TalsaTia.APIClient;
using TalsaTia.Services;
using TalsaTia.Views;
using SolvaVan.DAL;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;

namespace TalsaTia.Models
{
    /// <summary>
    /// Abstract and made up only of static members, so it is used through the type and never
    /// instantiated.
    /// </summary>
    public abstract class StoragePodcasts
    {
        /// <summary>
        /// Serialized as a whole by UpdatePodcastsAsJson, including when PodcastModel.DownloadAudio
        /// saves a new download state.
        /// </summary>
        public static List<PodcastModel> Podcasts { get; set; } = new List<PodcastModel>();
        /// <summary>
        /// Set only after a successful backend load; while it is true, SyncPodcasts makes no
        /// request.
        /// </summary>
        public static bool IsPodcastsSyncedWithBackend { get; set; }
        public static PodcastModel LatestPodcast { get; set; }
        static bool _setRandomPodcast = true;

        [TraceCall]
        public static bool TryLoadPodcastsFromDB()
        {
            return _TryReadPodcastsFromDB();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool _TryReadPodcastsFromDB()
        {
            try
            {
                // Drop flag
                StorageUsers.IsPodcastsLoaded = false;
                IsPodcastsSyncedWithBackend = false;

                // Find json and deserialize
                string email = StorageUsers.Me?.email;
                var json = MainRepository.LibraryAsJson.FirstOrDefault(u => u.user_email == email);
                // A missing row and an empty podcasts_json, as left by ResetCache, both count as
                // no cache. The false return makes EnsurePodcastsLoaded go to the backend.
                if (json == null || string.IsNullOrEmpty(json?.podcasts_json))
                {
                    Logger.Log("StoragePodcasts.TryLoadPodcastsFromDB: No podcasts content was cached as json within database. Full downloading will be started.");
                    return false;
                }

                Logger.Log($"StoragePodcasts.TryLoadPodcastsFromDB: has cache. De-serialize Issues and Reviews from it");
                // Only properties without JsonIgnore were stored, so the playing and
                // download-in-progress flags start false after a cache load.
                Podcasts = JsonConvert.DeserializeObject<List<PodcastModel>>(json.podcasts_json);
                Logger.Log($"StoragePodcasts.TryLoadPodcastsFromDB: Podcasts - {Podcasts.Count}");

                // An empty cached list counts as not loaded, so EnsurePodcastsLoaded still fetches
                // from the backend.
                StorageUsers.IsPodcastsLoaded = ((Podcasts.Count > 0) ? true : false);
                return StorageUsers.IsPodcastsLoaded;
            }
            catch(Exception ex)
            {
                Logger.Error("Unable to load podcasts", ex);
            }

            return false;
        }

        [TraceCall]
        public static void LoadPodcastsToStorage()
        {
            _LoadPodcastsToStorage();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void _LoadPodcastsToStorage()
        {
            // Drop flag
            StorageUsers.IsPodcastsLoaded = false;
            IsPodcastsSyncedWithBackend = false;

            // Ensure that Api has Bearer Token
            StorageLibrary.EnsureApiEngineHasToken();

            // Go to backend
            try
            {
                PodcastsResponseObject response = Api.Instance.GetPodcasts();
                Logger.Log($"StoragePodcasts.LoadPodcastsToStorage: Api.Instance.GetPodcasts: {response?.data?.podcasts?.Count ?? 0}");
                if (response?.data?.podcasts == null)
                {
                    Logger.Error("Unable to load PODCASTS from backend. No data.");
                    // Missing data is only logged before returning. Both flags stay false and
                    // Podcasts is unchanged, and no exception is raised, unlike the failures
                    // below.
                    return;
                }

                // Make sort by Number desc
                Podcasts = response.data.podcasts
                    .Select(p => new PodcastModel(p))
                    .OrderByDescending(p => p.Number)
                    .ToList();
                Logger.Log($"StoragePodcasts.LoadPodcastsToStorage: Podcasts - {Podcasts.Count}");
                // Fewer than two episodes is treated as a failed load. The list is already
                // assigned at this point, but the flags stay false.
                if (Podcasts.Count < 2) throw new Exception($"no podcasts obtained from backend");

                // Complete
                StorageUsers.IsPodcastsLoaded = true;
                IsPodcastsSyncedWithBackend = true;
                UpdatePodcastsAsJson();
            }
            catch (Exception ex)
            {
                Logger.Error("UNABLE TO LOAD PODCASTS", ex);
                // Any failure in this block, including the count check, reaches callers as an
                // UnauthorizedAccessException asking the user to log in again.
                throw new UnauthorizedAccessException("No podcasts obtained from backend. Please login again", ex);
            }
        }

        public static void SetLatestPodcastFromProfile(UserProfile userProfile)
        {
            try
            {
                // A missing profile or podcast is thrown and caught at once, so it is only logged
                // and LatestPodcast keeps its previous value.
                if (userProfile?.podcast == null) throw new ArgumentNullException("userProfile.podcast is null");
                LatestPodcast = new PodcastModel(userProfile.podcast);
                LatestPodcast.IsNew = true;
            }
            catch (Exception ex) { Logger.Error("Unable to set latest podcast from profile - " + ex.Message); }
        }

        internal static PodcastModel GetLatestPodcast()
        {
            try
            {
                // After a backend load the first item has the highest Number. It is flagged as new
                // in place, so the shared list entry shows the change.
                var lp = Podcasts?.FirstOrDefault();
                if (lp == null) return null;
                lp.IsNew = true;
                return lp;
            }
            catch { return null; }
        }

        public static void EnsurePodcastsLoaded(bool useCache)
        {
            try
            {
                // An already loaded list is kept, so useCache matters only while IsPodcastsLoaded
                // is false.
                if (StorageUsers.IsPodcastsLoaded) return;

                // When useCache is false the cache is skipped and the list always comes from the
                // backend.
                if (!useCache || !TryLoadPodcastsFromDB())
                {
                    // Exceptions from the backend load, including the UnauthorizedAccessException,
                    // are logged here and never reach the caller.
                    LoadPodcastsToStorage();
                }
            }
            catch (Exception ex) { Logger.Error("Unable to load podcasts", ex); }
        }

        public static bool SyncPodcasts()
        {
            try
            {
                // Being offline or already synced returns false without making a request.
                if (!OfflinePopup.CheckInternet(true)) return false;
                if (IsPodcastsSyncedWithBackend) return false;
                var count = Podcasts.Count;
                LoadPodcastsToStorage();
                // Compares counts only. Ten episodes before and twelve after returns true; an
                // unchanged count, a failed load or an exception returns false.
                bool isUpdated = (Podcasts.Count() > count);
                return isUpdated;
            }
            catch (Exception ex) { Logger.Error("Unable to sync podcasts", ex); }
            return false;
        }

        [TraceCall]
        [HandleExceptions]
        public static void UpdatePodcastsAsJson()
        {
            _UpdatePodcastsAsJson();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void _UpdatePodcastsAsJson()
        {
            string email = StorageUsers.Me?.email;
            var json = MainRepository.LibraryAsJson.FirstOrDefault(u => u.user_email == email);

            if (json != null)
            {
                // Overwrites the JSON of the existing row and leaves its updated_time as it was.
                json.podcasts_json = JsonConvert.SerializeObject(Podcasts);
                MainRepository.UpdateRetry(json);
            }
            else
            {
                // The first save for this email inserts a new row stamped with the current local
                // time.
                json = new MainRepository.LocalLibraryJson
                {
                    podcasts_json = JsonConvert.SerializeObject(Podcasts),
                    updated_time = DateTime.Now,
                    user_email = email
                };
                MainRepository.InsertRetry(json);
            }
        }

        [HandleExceptions]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ResetCache()
        {
            string email = StorageUsers.Me?.email;
            var json = MainRepository.LibraryAsJson.FirstOrDefault(u => u.user_email == email);
            if (json != null)
            {
                // Blanking the JSON instead of deleting the row makes the next
                // TryLoadPodcastsFromDB report no cache. The row stays for UpdatePodcastsAsJson to
                // reuse.
                json.podcasts_json = "";
                MainRepository._DB.Update(json);
            }
        }
    }
}
