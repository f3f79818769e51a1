/*
 * Subscription item model, kept in UserProfile.subscriptions. Its dates are strings, so parsing
 * them is left to callers.
 */
namespace TalsaTia.APIClient
{
    /// <summary>
    /// User subscription item model
    /// </summary>
    public class Subscription
    {
        public string subscription_id { get; set; }
        public string plan_code { get; set; }
        public string plan_status { get; set; }
        public string bill_length { get; set; } // period length
        public string bill_period { get; set; }
        /// <summary>
        /// is_primary is a plain bool, so a value that is never set reads as false.
        /// </summary>
        public bool is_primary { get; set; }
        public string activated_date { get; set; }
        public string cancelled_date { get; set; }
        public string expired_date { get; set; }
        public string trial_end_date { get; set; }

        //only for returned subscription items
        public string plan_type { get; set; }
        public string plan_service { get; set; }
        public string receipt_id { get; set; }
    }
}
