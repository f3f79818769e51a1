namespace TalsaTia.APIClient
{
    public class PodcastsResponse : Podcast
    {
        //For ui serialization
        public PodcastsResponse() { }
        //For local instantiation
        public PodcastsResponse(Podcast podcast)
        {
            // Copies same-named writable properties by reflection. podcast must not be null.
            ObjectHelpers.Map(this, podcast);
        }
    }
}
