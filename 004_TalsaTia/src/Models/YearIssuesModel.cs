/*
 * Groups issues under one year label; the second constructor copies the given sequence's items
 * into its own list.
 */
using System.Collections.Generic;

namespace TalsaTia.Models
{
    public class YearIssuesModel
    {
        public string Year { get; set; }
        
        public List<IssueModel> Issues { get; set; } = new List<IssueModel>();

        public YearIssuesModel() { }
        public YearIssuesModel(string year, IEnumerable<IssueModel> items)
        {
            Year = year;
            foreach (var item in items)
                Issues.Add(item);
        }
    }
}
