/*
 * Wraps a single quiz; data has no initializer, so it stays null until it is set.
 */
using System.Net.Mime;

namespace TalsaTia.APIClient
{
    public class QuizResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; } //optional
        public QuizResponse data { get; set; }
    }
}
