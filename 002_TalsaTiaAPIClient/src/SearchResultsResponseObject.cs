/*
 * Search reply: data holds an integer found and the matching reviews as ReviewResponse items, and
 * pagination sits at the top level with the totals and the current page. Both start as new
 * objects.
 */
using System.Collections.Generic;
namespace TalsaTia.APIClient
{
    public class SearchResultsResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; }
        public Pagination pagination { get; set; } = new Pagination();
        public Data data { get; set; } = new Data();

        public class Data
        {
            public int found { get; set; }
            public List<ReviewResponse> reviews { get; set; } = new List<ReviewResponse>();
        }
        public class Pagination
        {
            public int total_records { get; set; }
            public int total_pages { get; set; }
            public int current_page { get; set; }
        }
    }
}
