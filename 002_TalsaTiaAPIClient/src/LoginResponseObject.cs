/*
 * Login and signup reply, whose data carries the user profile, a token and a status.
 */
using Newtonsoft.Json;
using System.Net.Mime;

namespace TalsaTia.APIClient
{
    /// <summary>
    /// Response wrapper for login/signup.
    /// </summary>
    public class LoginResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; } //optional
        /// <summary>
        /// Unlike the list wrappers, data has no initializer, so it stays null until it is
        /// assigned.
        /// </summary>
        public Data data { get; set; }

        public class Data
        {
            public UserProfile user { get; set; }
            public string token { get; set; }
            public string status { get; set; }
        }
    }
}
