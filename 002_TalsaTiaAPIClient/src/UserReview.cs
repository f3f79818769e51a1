/*
 * Per-user state for one review, linking user_id to review_id, with nullable favorite and download
 * flags.
 */
namespace TalsaTia.APIClient
{
    public class UserReview
    {        
        public int id { get; set; }
        public int review_id { get; set; }
        public int user_id { get; set; }
        public bool? is_favorite { get; set; }
        public bool? is_text_downloaded { get; set; }
        public bool? is_audio_downloaded { get; set; }        
    }
}
