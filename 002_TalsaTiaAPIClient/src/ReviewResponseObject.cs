/*
 * Response wrapper for reviews: data holds a status, the reviews and one userReview, and
 * pagination gives the totals and the current page. When the wrapper is constructed, every nested
 * object starts non-null.
 */
using System.Collections.Generic;

namespace TalsaTia.APIClient
{
    public class ReviewResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; }
        public Data data { get; set; } = new Data();

        public class Data
        {
            public string status { get; set; }
            public List<ReviewResponse> reviews { get; set; } = new List<ReviewResponse>();
            public UserReview userReview { get; set; } = new UserReview();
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
