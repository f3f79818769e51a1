/*
 * Request body that carries one free-text feedback string.
 */
namespace TalsaTia.APIClient
{
    public class FeedbackBody
    {
        public string feedback { get; set; }
    }
}
