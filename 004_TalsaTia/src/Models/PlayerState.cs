using System.IO;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace TalsaTia.Models
{
    /// <summary>
    /// What the review player last played and where, kept in a file in the app data folder.
    /// </summary>
    public class PlayerState
    {
        public double SliderPosition { get; set; }
        public string AudioUrl { get; set; }
        public string Type { get; set; }
        public string CoverImageUrl { get; set; }
        public string Title { get; set; }
        public string DurationAsStr { get; set; }

        static string ListenReviewFile => Path.Combine(FileSystem.AppDataDirectory, "listen_review_player_state.json");

        /// <summary>
        /// The saved state, or null when none was saved.
        /// </summary>
        public static PlayerState LoadListenReviewPlayerState()
        {
            return File.Exists(ListenReviewFile) ? JsonConvert.DeserializeObject<PlayerState>(File.ReadAllText(ListenReviewFile)) : null;
        }

        public static void SaveListenReviewPlayerState(PlayerState state)
        {
            File.WriteAllText(ListenReviewFile, JsonConvert.SerializeObject(state));
        }
    }
}
