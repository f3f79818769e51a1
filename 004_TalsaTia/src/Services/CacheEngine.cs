/*
 * Keeps local copies of remote images, Markdown text and audio, keyed by URL in MainRepository's
 * CacheFiles table. Every getter goes through DownloadOrGetFilePath, which reuses a recorded file
 * if it still exists. Otherwise it derives a path under the app data directory, downloads into it,
 * and inserts or updates the row. The getters catch their own errors and return a fallback value
 * instead of throwing. Rows flagged is_downloaded_by_user are spared by ClearCache, and
 * MarkAsDownloadedByUser, DeletedByUser and DeleteRelatedContent set or clear that flag and the
 * related_content_id link between rows.
 */
using SolvaVan.DAL;
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xamarin.Essentials;

namespace TalsaTia.Services
{
    public class CacheEngine : ReviewRenderer.ICacheEngine
    {
        /// <summary>
        /// The private constructor and the static Instance make this one shared object, reached
        /// only through Instance.
        /// </summary>
        private CacheEngine() { }
        public static CacheEngine Instance { get; } = new CacheEngine();

        private string UrlToFilename(string url)
        {
            // Taken from the parsed path before the rewriting below, so a query string does not
            // affect it; a URL that Uri cannot parse throws here and the calling getter's catch
            // handles it.
            var ext = System.IO.Path.GetExtension(new Uri(url).LocalPath);

            // Because every dot is replaced, the extension added back on the next line is the only
            // dot left in the name.
            url = url
                .Replace("https://resources.example/", "")
                .Replace("http://api-simulator.example/content/app_content", "")
                .Replace("https://www.publisher.example/", "")
                .Replace("https://", "")
                .Replace("http://", "")
                .Replace(".png", "")
                .Replace(".md", "")
                .Replace(".mp3", "")
                .Replace(" ", "_")
                .Replace("%20", "_")
                .Replace(".", "_");

            url += ext;

            var invalids = System.IO.Path.GetInvalidFileNameChars();
            // RemoveEmptyEntries drops empty pieces, so adjacent invalid characters collapse into
            // a single underscore.
            return String.Join("_", url.Split(invalids, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
        }

        private string UrlToFilePath(string url)
        {
            var filename = UrlToFilename(url);
            // Downloads are stored in the app data directory; audio may later be moved out of it
            // by MoveFileToCache.
            var deviceCachePath = Xamarin.Essentials.FileSystem.AppDataDirectory;
            var result = System.IO.Path.Combine(deviceCachePath, filename);

            return result;
        }

        /// <summary>
        /// Returns filePath once a non-empty file is there. On any failure an image yields the
        /// string "empty" and leaves an empty file at filePath, while text and audio failures
        /// rethrow to the caller.
        /// </summary>
        private string SafeDownloadFile(string url, string filePath, string type)
        {
            try
            {
                // A non-empty file already on disk is treated as complete and returned without
                // checking its content.
                if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
                    return filePath;

                // WebClient.DownloadFile writes straight to filePath, replacing the empty file
                // left by an earlier failed image attempt.
                using (var client = new WebClient())
                    client.DownloadFile(url, filePath);

                return filePath;
            }
            catch (Exception)
            {
                if (type == "image")
                {
                    // The stream is closed so a later call can download over the empty file; any
                    // error here is ignored so the "empty" sentinel is still returned.
                    try { File.Create(filePath).Dispose(); } catch { };
                    return "empty";
                }

                throw;
            }
        }

        /// <summary>
        /// Looks up the row for the URL. When there is no row or its file is gone, it downloads to
        /// a path derived from the URL and records whatever SafeDownloadFile returned, which for a
        /// failed image is the string "empty".
        /// </summary>
        private string DownloadOrGetFilePath(string url, string type)
        {
            var localFileCache = MainRepository.CacheFiles.FirstOrDefault(cf => cf.url == url);
            var filePath = localFileCache?.file_path ?? "";

            // A new row is inserted only for a URL without one; when the recorded file is missing
            // the existing row's path is updated instead.
            if (localFileCache == null || filePath == null || !File.Exists(filePath))
            {
                filePath = UrlToFilePath(url);
                filePath = SafeDownloadFile(url, filePath, type);

                // Built on every download but used only for the insert when no row exists yet.
                var localFile = new MainRepository.LocalCacheFile
                {
                    url = url,
                    file_path = filePath,
                    type = type
                };
                if (localFileCache != null)
                {
                    localFileCache.file_path = filePath;
                    MainRepository._DB.Update(localFileCache);
                }
                else
                    MainRepository._DB.Insert(localFile);
            }
            else
            {
                if (!File.Exists(filePath))
                {
                    SafeDownloadFile(url, filePath, type);
                }
            }

            return filePath;
        }

        public string GetImage(string url)
        {
            try
            {
                return DownloadOrGetFilePath(url, "image");
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to get Image from url {url}", e);
                return null;
            }
        }

        /// <summary>
        /// Explicit interface implementation for ReviewRenderer; forwarding to GetImage gives it
        /// the same logging and null-on-failure result.
        /// </summary>
        string ReviewRenderer.ICacheEngine.GetImageFile(string url)
        {
           return GetImage(url);
        }

        public string GetMdText(string url)
        {
            try
            {
                // A text download failure rethrows from SafeDownloadFile and lands in the catch
                // below, as does a read error.
                return File.ReadAllText(DownloadOrGetFilePath(url, "text"));
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to get MD text from url {url}", e);
                return "Text not found on server";
            }
        }

        private string MoveFileToCache(string filePath, string ext)
        {
            try
            {
                // The target name is fixed, so each call overwrites the audio copied by the
                // previous one; on failure the original path is returned and the file stays where
                // it was.
                var newFilePath = System.IO.Path.Combine(Xamarin.Essentials.FileSystem.CacheDirectory, "cached_audio_review" + ext);

                File.Copy(filePath, newFilePath, true);
                // The CacheFiles row still points to the deleted file, so the next request for
                // this URL downloads it again.
                File.Delete(filePath);
                return newFilePath;
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to move file to cache folder", e);
                return filePath;
            }
        }

        /// <summary>
        /// With isDownloadAudio false the downloaded file is moved to the shared cache slot instead
        /// of being kept. On any error the URL itself is returned in place of a local path.
        /// </summary>
        public string GetAudio(string url, bool isDownloadAudio)
        {
            try
            {
                string filePath = null;
                filePath = DownloadOrGetFilePath(url, "audio");

                if (!isDownloadAudio)
                {
                    filePath = MoveFileToCache(filePath, ".mp3");
                }
                return filePath;
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to get audio from url {url}", e);
                return url;
            }
        }

        /// <summary>
        /// Sets the flag and overwrites related_content_id with the given value, null included; an
        /// unknown URL returns null and changes nothing.
        /// </summary>
        public MainRepository.LocalCacheFile MarkAsDownloadedByUser(string url, int? relatedContentId = null, bool mark = true)
        {
            if (url == null)
                return null;

            var localFileCache = MainRepository.CacheFiles.FirstOrDefault(cf => cf.url == url);

            if (localFileCache != null)
            {
                localFileCache.is_downloaded_by_user = mark;
                localFileCache.related_content_id = relatedContentId;
                MainRepository._DB.Update(localFileCache);
            }

            return localFileCache;
        }

        /// <summary>
        /// Clears the flag and the link, then deletes the file but keeps the row; errors from
        /// either step are swallowed and the row found, if any, is returned.
        /// </summary>
        public MainRepository.LocalCacheFile DeletedByUser(string url, int? relatedContentId = null)
        {
            if (url == null)
                return null;

            MainRepository.LocalCacheFile localFile = null;
            try
            {
                localFile = MarkAsDownloadedByUser(url, relatedContentId, false);
                if (localFile != null)
                    File.Delete(localFile.file_path);
            }
            catch { }
            return localFile;
        }

        public void DeleteRelatedContent(string url)
        {
            // Deletes the files of every row whose related_content_id equals this row's id; the
            // file for url itself is left alone.
            var localFile = MainRepository.CacheFiles.FirstOrDefault(cf => cf.url == url);

            if (localFile == null)
                return;

            // ToList takes a snapshot before DeletedByUser updates the rows being enumerated.
            foreach (var cf in MainRepository.CacheFiles.Where(cf => cf.related_content_id == localFile.id).ToList())
            {
                DeletedByUser(cf.url);
            }
        }

        /// <summary>
        /// Works in two passes, deleting files first and then rows; with textOnly only entries of
        /// type "text" are touched. A file that cannot be deleted is skipped, but its row is still
        /// removed in the second pass.
        /// </summary>
        internal void ClearCache(bool textOnly)
        {
            try
            {
                Logger.Log("Clearing cache");
                foreach (var fileCached in MainRepository.CacheFiles)
                {
                    try
                    {
                        if (textOnly)
                        {
                            if (fileCached.type != "text")
                                continue;
                        }

                        // Files of entries kept by the user are left in place, matching the rows
                        // with is_downloaded_by_user false that are removed below.
                        if (fileCached.is_downloaded_by_user == true)
                            continue;
                        File.Delete(fileCached.file_path);
                    }
                    catch { }
                }
                if (textOnly)
                    MainRepository.CacheFiles.Delete(cf => cf.is_downloaded_by_user == false && cf.type == "text");
                else
                    MainRepository.CacheFiles.Delete(cf => cf.is_downloaded_by_user == false);
            }
            catch (Exception e)
            {
                Logger.Error("Clearing cache error", e);
            }
        }
    }
}
