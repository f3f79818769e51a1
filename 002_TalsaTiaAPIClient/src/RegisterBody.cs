/*
 * Registration request. Email and password each come with a confirmation field, and nothing in
 * this class compares them.
 */
namespace TalsaTia.APIClient
{
    /// <summary>
    /// Registration request
    /// </summary>
    public class RegisterBody
    {
        public string email { get; set; }
        public string confirm_email { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string password { get; set; }
        public string confirm_password { get; set; }
    }
}
