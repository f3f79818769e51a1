namespace TalsaTia.APIClient
{
    /// <summary>
    /// Login request
    /// </summary>
    public class LoginBody
    {
        public string email { get; set; }
        /// <summary>
        /// Property names are the JSON keys of the login request.
        /// </summary>
        public string password { get; set; }
    }
}
