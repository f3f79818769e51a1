/*
 * Maps an API UserProfile into a LocalUserProfile, copying most fields across and deriving status,
 * plan and user type from one chosen subscription.
 */
using System.Linq;
using TalsaTia.APIClient;
using static SolvaVan.DAL.MainRepository;

namespace SolvaVan.DAL
{
    public static class ConverterExtensions
    {
        public static LocalUserProfile ToRegisteredUser(this UserProfile userProfile)
        {
            // First subscription that is primary with plan_service "rr"; a null list or no match
            // falls back to a new Subscription, so the mappings below read its default values
            // instead of failing.
            var subscription = userProfile.subscriptions?.FirstOrDefault(s => s.is_primary && s.plan_service == "rr") ?? new Subscription();
            // membership_plan is "monthly" only when bill_length is exactly "1"; anything else,
            // including the fallback's value, gives "yearly", and == true turns a null
            // notifications flag into false.
            LocalUserProfile u = new LocalUserProfile
            {
                first_name = userProfile.first_name,
                last_name = userProfile.last_name,
                email = userProfile.email,
                account_id = userProfile.pn_id,
                occupation = userProfile.job_title,
                status = subscription.plan_status,
                location = userProfile.location,
                membership_plan = subscription.bill_length == "1" ? "monthly" : "yearly",
                user_type = subscription.plan_type,
                referral_link = userProfile.referral_link_url,
                image_url = userProfile.image_url,
                is_notifications_enabled = userProfile.notifications_enabled == true,
                token = userProfile.token,
                token_expired = userProfile.token_expires_date,
                categories = userProfile.interest_categories,
                critical_version_android = userProfile.critical_version_android,
                critical_version_ios = userProfile.critical_version_ios,
                last_issue_number = userProfile.last_issue_number,
                referral_expiry = userProfile.referral_expiry,
            };
            return u;
        }
    }
}
