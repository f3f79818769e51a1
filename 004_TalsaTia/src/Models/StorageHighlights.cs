/*
 * Keeps an in-memory cache of highlights keyed by review id. The cache is filled from a per-user
 * JSON record in the local database or, failing that, from the backend, and the whole cache is
 * written back as JSON after changes. Reads return the cached list at once while a background task
 * compares it with the server copy and refreshes that list in place. Adding and deleting edit the
 * cache first, save it, then send the change to the server on a background task. The JSON record
 * used is chosen by the current user's email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalsaTia.APIClient;
using SolvaVan.DAL;
using TalsaTia.Services;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public abstract class StorageHighlights
    {
        /// <summary>
        /// Maps a review id to that review's highlights. The lists are handed out by reference, so
        /// edits made by callers show up in the cache and in what UpdateHighlightsAsJson saves.
        /// Both loaders replace the whole dictionary.
        /// </summary>
        public static Dictionary<int, List<HighlightModel>> Highlights { get; set; } = new Dictionary<int, List<HighlightModel>>();

        /// <summary>
        /// Loads only while the loaded flag is unset, trying the database copy first and the
        /// backend only if that fails. Any exception is logged and gives false.
        /// </summary>
        public static bool EnsureHighlightsLoaded() { try { if (!StorageUsers.IsHighlightsLoaded && !TryLoadHighlightsFromDB()) return LoadHighlightsFromBackend(); return true; } catch (Exception ex) { Logger.Error("EnsureHighlightsLoaded: Unable to load highlights", ex); return false; } }

        [TraceCall]
        public static bool TryLoadHighlightsFromDB()
        {
            try
            {
                // Cleared before reading, so a missing record or a failed parse leaves it false
                // and EnsureHighlightsLoaded falls back to the backend.
                StorageUsers.IsHighlightsLoaded = false;

                var userEmail = StorageUsers.Me?.email;
                var jsonConfig = MainRepository.LibraryAsJson.FirstOrDefault(u => u.user_email == userEmail);

                if (jsonConfig is null || string.IsNullOrEmpty(jsonConfig?.highlights_json))
                {
                    Logger.Log("StorageHighlights.TryLoadHighlightsFromDB: No highlights content was cached as json within database.");
                    return false;
                }

                Logger.Log("StorageHighlights.TryLoadHighlightsFromDB: has cache. De-serialize Issues and Reviews from it");
                // Replaces the dictionary outright, so lists handed out before this call are no
                // longer part of the cache.
                Highlights = JsonConvert.DeserializeObject<Dictionary<int, List<HighlightModel>>>(jsonConfig.highlights_json);
                Logger.Log($"StorageHighlights.TryLoadHighlightsFromDB: Highlights - {Highlights.Count}");

                StorageUsers.IsHighlightsLoaded = true;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to load highlights", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the cached list itself; for an unknown review it returns a new empty list that
        /// is not added to the cache.
        /// </summary>
        public static List<HighlightModel> GetHighlightsForReview(int reviewId) => Highlights.TryGetValue(reviewId, out var hlts) ? hlts : new List<HighlightModel>();

        [TraceCall]
        public static List<HighlightModel> SyncAndShowHighlights(int reviewId, Action<List<HighlightModel>> UpdateHighlightsUI)
        {
            // The cached list is returned at once and the same instance is synced in the
            // background, so the UI callback receives that list after it has been refreshed in
            // place; the list is changed and saved on the main thread, where the UI reads it.
            var result = new List<HighlightModel>();
            try
            {
                // Fetch Cache or empty list
                if (Highlights.ContainsKey(reviewId))
                    result = Highlights[reviewId];
                else
                    Highlights.Add(reviewId, result);

                // Not awaited. The callback runs on this background thread after the sync
                // finishes, whether or not anything changed, and the cache is saved only when the
                // sync reports a replacement.
                Task.Run(() =>
                {
                    // in the background, fetch highlights in the backend and sync with cache
                    if (SyncHighlightsWithBackend(reviewId, result))
                        Device.InvokeOnMainThreadAsync(UpdateHighlightsAsJson).Wait();

                    // When it's done, update UI with (fresh cache)
                    UpdateHighlightsUI(result);
                });

                // return first the cache
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to load highlights", ex);
                return result;
            }
        }

        /// <summary>
        /// Has no try/catch of its own, so exceptions reach the caller; EnsureHighlightsLoaded
        /// catches them.
        /// </summary>
        public static bool LoadHighlightsFromBackend()
        {
            StorageUsers.IsHighlightsLoaded = false;

            var apiHighlights = Api.Instance.GetAllHighlights();
            // A null response or null data leaves the flag false and the old cache untouched.
            if (apiHighlights?.data == null) return false;

            // One request covers all reviews; grouping by ReviewId gives each review a single
            // list.
            Highlights = apiHighlights.data.Select(h => new HighlightModel(h, DateTime.Now))
                .GroupBy(h => h.ReviewId).ToDictionary(h => h.Key, hlts => hlts.ToList());

            StorageUsers.IsHighlightsLoaded = true;
            return true;
        }

        /// <summary>
        /// Returns true only when the cached list was replaced with server data, which tells
        /// SyncAndShowHighlights to save the cache.
        /// </summary>
        private static bool SyncHighlightsWithBackend(int reviewId, List<HighlightModel> cacheHighlights)
        {
            try
            {
                var firstCacheSync = false;
                // Throttle check, applied only when the list is non-empty and every item has a
                // sync time. Example: oldest sync 12:00, now 12:05, so 12:05 < 12:10 and the
                // server is not asked; at 12:11 the request goes ahead. An empty list, or any item
                // without a sync time, always queries the server.
                if (cacheHighlights.Any() && cacheHighlights.All(h => h.LastSynced.HasValue))
                {
                    var oldestSyncDt = cacheHighlights.Min(h => h.LastSynced.Value);
                    if (DateTime.Now < oldestSyncDt.AddMinutes(10))
                    {
                        Logger.Log($"Highlights for review with id {reviewId} already synced less than 10 minutes ago");
                        return false;
                    }
                    firstCacheSync = true;
                }

                var apiHighlights = Api.Instance.GetReviewHighlights(reviewId);
                // An empty server list is handled like a failed call: the cache is left as it is
                // and false is returned.
                if (apiHighlights is null || apiHighlights.data?.Any() != true) return false;

                var liveHighlights = apiHighlights.data;

                bool sameLen = liveHighlights.Count == cacheHighlights.Count;
                // Compares only the count and the sum of start plus end positions. Example: cached
                // (0,5),(10,20) and server (0,15),(10,10) both give a count of 2 and a sum of 35,
                // so they count as the same data.
                bool sameData = sameLen && liveHighlights.Sum(h => h.start_position + h.end_position) == cacheHighlights.Sum(h => h.StartPos + h.EndPos);

                if (!sameData)
                {
                    // Select is lazy, so the models are built when AddRange enumerates them on the
                    // main thread; every cached item is replaced by server data.
                    var newHighlights = liveHighlights.Select(h => new HighlightModel(h, DateTime.Now));
                    // The shared list is changed on the main thread and the call waits for it,
                    // because the UI reads the same instance there.
                    Device.InvokeOnMainThreadAsync(() =>
                    {
                        cacheHighlights.Clear();
                        cacheHighlights.AddRange(newHighlights);
                    }).Wait();
                }
                else if (firstCacheSync)
                {
                    // The data matches but the window has expired, so only the sync times are
                    // renewed. They are saved here because returning false means the caller will
                    // not save.
                    Device.InvokeOnMainThreadAsync(() =>
                    {
                        cacheHighlights.ForEach(h => h.LastSynced = DateTime.Now);
                        UpdateHighlightsAsJson();
                    }).Wait();
                }

                return !sameData;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to sync highlights with backend", ex);
                return false;
            }
        }

        [HandleExceptions]
        public static List<HighlightModel> ClearIntersectedHighlights(int reviewId, int start, int end, string labelId, List<HighlightModel> existingHighlights = null)
        {
            // A passed-in list is used as is without checking the cache; otherwise a review
            // missing from the cache yields an empty list.
            if (existingHighlights is null && !Highlights.TryGetValue(reviewId, out existingHighlights))
            {
                Logger.Error($"ClearIntersectedHighlights: review with id {reviewId} not found");
                return new List<HighlightModel>();
            }

            // Overlap is inclusive at both ends and limited to the same label. For the range 5–10,
            // a highlight at 10–15 matches but one at 11–15 does not.
            var existingOverlaps = existingHighlights.Where(h => labelId == h.LabelId && (start <= h.EndPos && end >= h.StartPos)).ToList();
            foreach (var c in existingOverlaps)
            {
                // Zero-length highlights are returned but not deleted. Each DeleteHighlight call
                // searches the cache again, saves the cache and starts its own server delete.
                if (c.StartPos != c.EndPos)
                    DeleteHighlight(c.StartPos, c.EndPos, reviewId, labelId);
            }

            return existingOverlaps;
        }

        [LogCall, HandleExceptionsAlert(true)]
        public static List<HighlightModel> AddHighlight(int start, int end, int reviewId, string text, string colorHex, int labelId)
        {
            var review = StorageLibrary.Reviews.FirstOrDefault(r => r.Id == reviewId);
            // The review must exist in the library; if it does not, an empty list is returned and
            // nothing is stored.
            if (review is null) return new List<HighlightModel>();

            if (!Highlights.TryGetValue(reviewId, out var highlights))
            {
                highlights = new List<HighlightModel>();
                Highlights.Add(reviewId, highlights);
            }

            // The numeric label id is compared and stored in its string form.
            var clearedHighlights = ClearIntersectedHighlights(reviewId, start, end, labelId.ToString(), highlights);

            var newHighlight = new HighlightModel
            {
                ReviewId = review.Id,
                ReviewStudyTitle = review.StudyTitle,
                Text = text,
                StartPos = start,
                EndPos = end,
                LabelId = labelId.ToString(),
                ColorAsHex = colorHex,
                Categories = review.Categories,
                CreatedAt = DateTime.Now,
                LastSynced = DateTime.Now
            };

            // Added to the cache and saved before the server call. Its Id is never set here, so it
            // stays 0, which DeleteHighlight handles by searching the server list.
            highlights.Add(newHighlight);
            UpdateHighlightsAsJson();

            // Not awaited; a failed create is only logged and the local highlight stays in the
            // cache.
            Task.Run(() => { if (Api.Instance.CreateReviewHighlight(newHighlight.ToApiObject(), App.IsDebug)) Logger.Log($"Highlight added:\r\n\t{newHighlight}"); else Logger.Error($"Error adding highlight for review '{review.Title}'"); });

            // Returns null when nothing was cleared, otherwise the full updated list, so a
            // non-null result tells the caller that other highlights were removed.
            return clearedHighlights?.Any() != true ? null : highlights;
        }

        [LogCall, HandleExceptionsAlert(true)]
        public static HighlightModel DeleteHighlight(int start, int end, int reviewId, string labelId = null)
        {
            if (!Highlights.TryGetValue(reviewId, out var highlights)) return null;
            // A highlight with exactly these bounds is removed first, else the first one overlapping
            // the range, both in the given label (each label counts its positions from 1), or in
            // any label when none is given.
            var inLabel = highlights.Where(h => labelId == null || h.LabelId == labelId);
            var highlight = inLabel.FirstOrDefault(h => h.StartPos == start && h.EndPos == end) ?? inLabel.FirstOrDefault(h => start <= h.EndPos && end >= h.StartPos);

            if (highlight is null) return null;
            // The highlight is removed from the cache and the cache is saved before the server
            // call, so local state changes even if the server delete fails.
            highlights.Remove(highlight);

            UpdateHighlightsAsJson();

            Task.Run(() =>
            {
                // A highlight created locally keeps Id 0 until the server assigns one, so the
                // server list is searched for the same bounds and label, else with the overlap rule
                // in that label; if nothing matches, the server delete is skipped.
                if (highlight.Id == 0)
                {
                    // Try to obtain highlight Id from the backend
                    var apiHighlights = Api.Instance.GetReviewHighlights(reviewId);
                    if (apiHighlights?.data is null) return;
                    highlight.Id = (apiHighlights.data.FirstOrDefault(h => h.start_position == highlight.StartPos && h.end_position == highlight.EndPos && h.label_id == highlight.LabelId)
                        ?? apiHighlights.data.FirstOrDefault(h => h.label_id == highlight.LabelId && start <= h.end_position && end >= h.start_position))?.id ?? 0;
                    if (highlight.Id == 0) return;
                }

                // A failed delete is only logged; the highlight is not put back into the cache.
                if (Api.Instance.DeleteReviewHighlight(reviewId, highlight.Id, App.IsDebug))
                    Logger.Log($"Highlight successfully deleted - {highlight.StartPos}");
                else
                    Logger.Error($"Error deleting highlight for review with id '{reviewId}'");
            });

            // Returns the removed highlight, or null when the review or a match is missing.
            return highlight;
        }

        [HandleExceptions]
        public static void ResetCache()
        {
            // Empties only the stored JSON. The in-memory dictionary and the loaded flag are kept,
            // so the cache is reloaded from the backend only when the flag is unset and
            // TryLoadHighlightsFromDB then finds no JSON.
            var userEmail = StorageUsers.Me?.email;
            var userConfig = MainRepository.LibraryAsJson.FirstOrDefault(u => u.user_email == userEmail);
            if (userConfig != null)
            {
                userConfig.highlights_json = "";
                // Writes through _DB.Update directly, not through the retry helpers used by
                // UpdateHighlightsAsJson.
                MainRepository._DB.Update(userConfig);
            }
        }

        [TraceCall, HandleExceptions]
        public static void UpdateHighlightsAsJson()
        {
            // Serializes the whole dictionary on every change, so the cost grows with the
            // highlights of all reviews, not only the one changed.
            var userEmail = StorageUsers.Me?.email;
            var userConfig = MainRepository.LibraryAsJson.FirstOrDefault(u => u.user_email == userEmail);
            if (userConfig != null)
            {
                userConfig.highlights_json = JsonConvert.SerializeObject(Highlights);
                MainRepository.UpdateRetry(userConfig);
            }
            else
            {
                // A new record is created when none exists for this email, stamped with the
                // current time.
                userConfig = new MainRepository.LocalLibraryJson
                {
                    highlights_json = JsonConvert.SerializeObject(Highlights),
                    updated_time = DateTime.Now,
                    user_email = userEmail
                };
                MainRepository.InsertRetry(userConfig);
            }
        }
    }
}
