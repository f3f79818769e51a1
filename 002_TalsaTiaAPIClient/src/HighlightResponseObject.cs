/*
 * Response wrapper that pairs a status code and an optional message with a list of highlights;
 * data starts empty rather than null.
 */
using System.Collections.Generic;

namespace TalsaTia.APIClient
{
    /// <summary>
    /// Response wrapper for highlights
    /// </summary>
    public class HighlightResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; } //optional
        public List<HighlightResponse> data { get; set; } = new List<HighlightResponse>();
    }
}
