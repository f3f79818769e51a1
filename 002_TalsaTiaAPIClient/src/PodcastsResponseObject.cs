/*
 * Response wrapper for podcasts: data holds the list, which starts empty, and pagination gives
 * total records, total pages and the current page.
 */
using System.Collections.Generic;

namespace TalsaTia.APIClient
{
    public class PodcastsResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; }
        public Data data { get; set; } = new Data();

        public class Data
        {
            /// <summary>
            /// Items are PodcastsResponse, which copies a Podcast's properties through
            /// ObjectHelpers.Map when it is built locally.
            /// </summary>
            public List<PodcastsResponse> podcasts { get; set; } = new List<PodcastsResponse>();
        }

        public class Pagination
        {
            public int total_records { get; set; }
            public int total_pages { get; set; }
            public int current_page { get; set; }
        }

        public Pagination pagination { get; set; } = new Pagination();
    }
}
