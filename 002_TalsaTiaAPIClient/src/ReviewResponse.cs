/*
 * Review model filled from a Review by name-matched reflection, plus per-user flags that stay null
 * until they are set.
 */
namespace TalsaTia.APIClient
{
    public class ReviewResponse : Review
    {
        public ReviewResponse() { }
        public ReviewResponse(Review review)
        {
            ObjectHelpers.Map(this, review);
        }

        //detail only
        public bool? is_favorite { get; set; }
        public bool? is_text_downloaded { get; set; }
        public bool? is_audio_downloaded { get; set; }
        public bool? read { get; set; }
    }
}
