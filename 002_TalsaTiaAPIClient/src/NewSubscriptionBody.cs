/*
 * Request body that describes a subscription to register. Every field, including the activation,
 * cancellation, expiry and trial dates, is a plain string, so the caller chooses the format.
 */
namespace TalsaTia.APIClient
{
    public class NewSubscriptionBody
    {
        public string subscription_id { get; set; }
        public string plan_code { get; set; }
        public string plan_name { get; set; }
        public string status { get; set; }
        public string platform { get; set; }
        public string email { get; set; }
        public string receipt_id { get; set; }
        public string activated_at { get; set; }
        public string cancelled_at { get; set; }
        public string expired_at { get; set; }
        public string trial_ends_at { get; set; }
    }
}
