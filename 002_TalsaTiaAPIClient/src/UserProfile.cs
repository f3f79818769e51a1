/*
 * User profile as carried in login data: identity, profile picture, connection flags, notification
 * setting, token and its expiry, a podcast and a list of subscriptions.
 */
using System;
using System.Collections.Generic;

namespace TalsaTia.APIClient
{
    public class UserProfile
    {
        public int id { get; set; }
        public string email { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string image_url { get; set; }
        public string pn_id { get; set; }
        public string job_title { get; set; }
        public string location { get; set; }
        public string referral_link_url { get; set; }
        public string interest_categories { get; set; }
        public bool rr_connected { get; set; }
        public bool mc_connected { get; set; }
        /// <summary>
        /// Nullable, so a value that was never set stays distinct from false.
        /// </summary>
        public bool? notifications_enabled { get; set; }
        public string critical_version_ios { get; set; }
        public string critical_version_android { get; set; }
        public string last_issue_number { get; set; }
        /// <summary>
        /// Dates here are nullable DateTime, unlike the string dates in Subscription.
        /// </summary>
        public DateTime? referral_expiry { get; set; }
        public string token { get; set; }
        public DateTime? token_expires_date { get; set; }        
        public string profile_picture { get; set; }
        public string profile_picture_name { get; set; }

        public Podcast podcast { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null when the profile is constructed.
        /// </summary>
        public List<Subscription> subscriptions { get; set; } = new List<Subscription>();
    }
}
