/*
 * Wraps a notifications list that starts empty, and defines NotificationBody, a request body that
 * names one notification and its read state.
 */
using System.Collections.Generic;

namespace TalsaTia.APIClient
{
    /// <summary>
    /// Response wrapper for notifications
    /// </summary>
    public class NotificationsResponseObject : IPNResponseObject
    {
        public string code { get; set; }
        public string message { get; set; } //optional
        public Data data { get; set; } = new Data();

        public class Data
        {
            public List<Notification> notifications { get; set; } = new List<Notification>();
        }
    }
    public class NotificationBody
    {
        public string notification_id { get; set; }
        /// <summary>
        /// read is a string, not a bool, so the text the caller sets is sent as it is.
        /// </summary>
        public string read { get; set; }
    }
}
