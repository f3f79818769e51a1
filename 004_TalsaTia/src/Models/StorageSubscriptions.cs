/*
 * Decides whether the current user counts as paid, free or on a referral, and keeps the server and
 * the UI in step with that. EnsureSubscriptionChecked runs the check once, until
 * ResetSubscriptionChecked clears the flag. The check reads the stored profile status. When
 * online, it schedules a store check 40 seconds later that tells the server about a lapsed
 * subscription and brings up the plans popup. Purchases are saved locally first and then sent to
 * the server, with a failed send queued as an offline event. Several helpers turn any exception
 * into a logged false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalsaTia.APIClient;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using TalsaTia.Views;
using TalsaTia.Views.Startup;

using MethodBoundaryAspect.Fody.Attributes;
using SolvaVan.DAL;
using static SolvaVan.DAL.MainRepository;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public class StorageSubscriptions
    {
        /// <summary>
        /// Status values compared with the profile's status field; both active and canceled count
        /// as subscribed.
        /// </summary>
        private const string Active = "active";
        private const string Canceled = "canceled";
        private const string Expired = "expired";
        /// <summary>
        /// Year and Month are the values written to and read from the profile's ios_subscription
        /// field.
        /// </summary>
        private const string Year = "year";
        private const string Month = "month";
        
        private const string SubscriptionNotUpdated = "!SUBSCRIPTION NOT UPDATED ON SERVER FOR: ";
        /// <summary>
        /// Cache for Is_Any_SubscriptionStarted: null means the database has not been read yet.
        /// Saving or expiring a subscription sets it to true.
        /// </summary>
        private static bool? _isAnySubscriptionsStarted = null;

        public static bool? IsSubscriptionChecked { get; set; } = null;
        public static void ResetSubscriptionChecked()
        {
            // Sets false rather than null, so the next EnsureSubscriptionChecked call runs the
            // full check again.
            IsSubscriptionChecked = false;
        }

        [TraceCall]
        [HandleExceptions]
        internal static void EnsureSubscriptionChecked()
        {
            // The flag is set only after a check reaches its end, so a check that stops early is
            // tried again on the next call.
            if (IsSubscriptionChecked == true) return;

            var isFreeBefore = StorageUsers.IsFreeUser;

            // CheckSubscription also updates the user type and push segments and may schedule the
            // store check, so calling this has side effects beyond the flag.
            StorageUsers.IsFreeUser = !CheckSubscription(StorageUsers.Me);

            bool isMembershipTypeChange = isFreeBefore != StorageUsers.IsFreeUser;

            if (StorageUsers.IsFreeUser)
            {
                StorageUsers.IsReferralProgamActive = CheckReferralProgramActive(StorageUsers.Me);
                if (StorageUsers.IsReferralProgamActive)
                {
                    StorageUsers.IsFreeUser = false;
                }

                // A free result always counts as a change, so the profile page is switched on
                // every free check, even when nothing changed.
                isMembershipTypeChange = true;
            }
            else
            {
                StorageUsers.IsReferralProgamActive = false;
            }

            if (isMembershipTypeChange)
            {
                // The profile page is changed on the main thread because this check may run on a
                // background thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!StorageUsers.IsFreeUser || StorageUsers.IsReferralProgamActive)
                    ProfilePage.ChangeMembershipPlanToPaid(StorageUsers.IsYearlyMembership);
                    else
                    ProfilePage.ChangeMembershipPlanToFree();
                });
            }

            IsSubscriptionChecked = true;
        }

        [TraceCall]
        public static bool CheckSubscription(LocalUserProfile user)
        {
            if (user == null) return false;
            bool result = user.status == Active || user.status == Canceled;
            bool trialActive = Is_YearlyTrialActive();

            // The user type is updated from the stored status before any store check, so it
            // reflects only what the profile already holds.
            StorageUsers.UpdateUserType(result, trialActive);

            StorageNotifications.SyncPushNotificationsUserSegmentWithDB(StorageUsers.UserTypeAC);

            if (!OfflinePopup.CheckInternet(false))
            {
                Logger.Log("CheckSubscription: no internet, continue without subscription checking");
                // With no connection the stored status alone decides the result and no store check
                // is scheduled.
                return result; // do not check IAP, continue
            }
            // On iOS the result depends only on the stored status, since the scheduler returns
            // false for any other status. Android follows the same rule below and only schedules
            // on Android, so other platforms get the status result without a store check.
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (Schedule_Check_iOS_Subscription(user))
                return true;
                return false;
            }

            if (user.status != Active && user.status != Canceled) return false;
            if (Device.RuntimePlatform == Device.Android) Schedule_Check_Android_Subscription();
            return true;
        }

        private static bool Is_InApp_SubscriptionActive()
        {
            try
            {
                BasePurchaseManager inappPurchaseMgr;

                if (!App.IsiOS) inappPurchaseMgr = new AndroidInAppPurchaseManager();
                else inappPurchaseMgr = new IOSInAppPurchaseManager();

                // The async store query is run on the thread pool and blocked on with Result, so
                // this method waits for the store to answer. Any exception, including a failed
                // query, is read as not active.
                BasePurchaseManager.StateResult state = Task.Run(async () => await inappPurchaseMgr.CheckPurchasedState()).Result;

                return (state.Subscription == BasePurchaseManager.SubscriptionType.Monthly ||
                        state.Subscription == BasePurchaseManager.SubscriptionType.Yearly);
            }
            catch (Exception ex)
            {
                Logger.Error("IsSubscriptionsActive error", ex);
                return false;
            }
        }

        private static bool Schedule_Check_iOS_Subscription(LocalUserProfile user)
        {
            if (user.status != Active && user.status != Canceled)
            {
                Logger.Error("Check_iOS_Subscription: no active subscriptions, stop", null);
                return false;
            }

            // The callback returns false, so the timer fires once; the check itself runs on the
            // thread pool to keep the store call off the timer's thread.
            Device.StartTimer(TimeSpan.FromSeconds(40), () =>
            {
                Task.Run(() =>
                {
                    Check_CanceledInAppPurchases();
                });
                return false;
            });
            return true;
        }

        private static void Schedule_Check_Android_Subscription()
        {
            Device.StartTimer(TimeSpan.FromSeconds(40), () =>
            {
                Task.Run(() =>
                {
                    Check_CanceledInAppPurchases();
                });
                return false;
            });
        }

        private static NewSubscriptionBody BuildSubscriptionBody(string subscriptionId, bool isYearly, string status = Active, string receiptPayload = "")
        {
            // Both dates use the device's local time at the moment of the call, not the purchase
            // time. A yearly body expires one year later and a monthly one a month later.
            string activatedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string expiredDate = (isYearly ? DateTime.Now.AddYears(1) : DateTime.Now.AddMonths(1)).ToString("yyyy-MM-dd HH:mm:ss");
            // An empty or whitespace receipt is sent as null.
            string receipt = string.IsNullOrWhiteSpace(receiptPayload) ? null : receiptPayload;

            return new NewSubscriptionBody
            {
                subscription_id = subscriptionId,
                plan_code = isYearly ? "yse" : "mse",
                plan_name = isYearly ? "Research Reviews - Yearly Subscription" : "Research Reviews - Monthly Subscription",
                status = status,
                platform = App.IsiOS ? "ios" : "android",
                email = StorageUsers.Me?.email ?? "example@example.com",
                activated_at = activatedDate,
                receipt_id = receipt,
                cancelled_at = null,
                expired_at = expiredDate,
                trial_ends_at = null
            };
        }


        [HandleExceptions]
        public static void Set_SubscriptionExpired(DateTime transactionDate)
        {
            var me = StorageUsers.Me;
            // Falls back to the first stored profile when no user is signed in.
            if (me == null) me = MainRepository.LocalUserProfiles.FirstOrDefault();

            if (me == null)
            {
                Logger.Error("Set_SubscriptionStarted: no active profile", new Exception());
                return;
            }
            _isAnySubscriptionsStarted = true;
            me.ios_subscription_started = true;
            // The started flag is saved before the server call, so it stays set even if the
            // notification below fails.
            MainRepository._DB.Update(me);

            Task.Run(() =>
                {
                    try
                    {
                        Logger.Error($"Set_SubscriptionExpired: got EXPIRED subscription: {me.ios_subscription_id} / {me.ios_subscription}. Notify server", new AC.SubscriptionExpiredException());
                        var isMonthly = me.ios_subscription == Month;
                        DateTime? expireDate = me?.ios_subscription_expired;
                        // Goes back one period from the stored expiry to estimate when the
                        // subscription began, e.g. a monthly expiry a month after purchase gives
                        // back the purchase moment.
                        if (isMonthly) expireDate = expireDate?.AddMonths(-1);
                        else expireDate = expireDate?.AddYears(-1);

                        AC.TrackSubscriptionExpired(isMonthly ? "Monthly" : "Yearly", expireDate?.ToString(), me?.ios_subscription_expired?.ToString());

                        bool isYearly = !isMonthly;
                        var subscriptionBody = BuildSubscriptionBody(me.ios_subscription_id, isYearly, Expired);
                          // Runs on a background task, so any failure is only logged and the
                          // caller is not told.
                          Api.Instance.UpdateSubscription(subscriptionBody, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Set_SubscriptionExpired: Unable to notify backend.", ex);
                    }
                });
        }

        [HandleExceptions]
        private static void Check_CanceledInAppPurchases()
        {
            var me = StorageUsers.Me;
            // Users with no recorded in-app subscription are skipped, so only stored purchases are
            // checked against the store.
            if (string.IsNullOrEmpty(me.ios_subscription)) return;

            if (Is_InApp_SubscriptionActive()) return; // OK, no sign for expired purchase

            // notify server about not worked state
            Logger.Error($"Check_iOS_Subscription: got Canceled subscription: {me.ios_subscription_id} / {me.ios_subscription}. Notify server", new AC.SubscriptionExpiredException());
            var isMonthly = me.ios_subscription == Month;

            bool isYearly = !isMonthly;
            // No receipt is passed, so the body carries a null receipt_id and expiry dates
            // computed from now.
            var subscriptionBody = BuildSubscriptionBody(me.ios_subscription_id, isYearly, Expired); // empty receipt
            Api.Instance.UpdateSubscription(subscriptionBody, false);

            // show subscription popup
            Device.InvokeOnMainThreadAsync(async () =>
            {
                AppShell.Goto<LoginPage>(null);
                await PayAllPlansPopup.Show(false);
            });
        }

        public static void Save_InApp_Subscription(bool isYearly, string subscriptionId, DateTime purchasedDate, string receiptPayload)
        {
            try
            {
                Logger.Log($"Save_iOS_Subscription: year={isYearly}/{subscriptionId}/{purchasedDate}");

                // The expiry is counted from the purchase date, e.g. a monthly purchase expires
                // one month after purchasedDate.
                StorageUsers.Me.ios_subscription = isYearly ? Year : Month;
                StorageUsers.Me.ios_subscription_id = subscriptionId;
                StorageUsers.Me.ios_subscription_expired = isYearly ? purchasedDate.AddYears(1) : purchasedDate.AddMonths(1);
                StorageUsers.Me.ios_subscription_started = true;

                MainRepository.UpdateRetry(StorageUsers.Me);
                _isAnySubscriptionsStarted = true;
            }
            catch (Exception ex)
            {
                App.Error(ex.Message, "Save subscription error");
                Logger.Error("Save subscription error", ex);
            }

            // Kept separate from the local save so the server is still told even if saving the
            // profile failed.
            try
            {
                var subscriptionBody = BuildSubscriptionBody(subscriptionId, isYearly, receiptPayload: receiptPayload);

                // Only a false return is queued for a later retry as an offline event; an
                // exception is reported and logged but not queued.
                if (!Api.Instance.CreateOrUpdateSubscription(subscriptionBody))
                {
                    Logger.Error(SubscriptionNotUpdated + StorageUsers.Me.email, new DivideByZeroException());
                    OfflineEventsService.AddSubscriptionPaidEvent(isYearly, subscriptionBody);
                }
            }
            catch (Exception ex)
            {
                App.Error(ex.Message, "Update subscription error");
                Logger.Error(SubscriptionNotUpdated + StorageUsers.Me.email, ex);
            }
        }

        public static bool Is_Any_SubscriptionStarted()
        {
            try
            {
                if (_isAnySubscriptionsStarted == null)
                {
                    // True if any stored profile, not just the current one, has started a
                    // subscription.
                    var hasAnyStarted = MainRepository.LocalUserProfiles.FirstOrDefault(u => u.ios_subscription_started) != null;
                    _isAnySubscriptionsStarted = hasAnyStarted;
                }

                return _isAnySubscriptionsStarted == true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Is_Any_SubscrioptionStarted", ex);
                return false;
            }
        }

        public static bool Has_iOS_MonthlyActiveSubscription()
        {
            try
            {
                // The free-user check is included so a monthly subscription that has lapsed does
                // not count.
                return (StorageUsers.Me?.ios_subscription == Month && !StorageUsers.IsFreeUser);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool Is_YearlyTrialActive()
        {     
            try
            {
                if (StorageUsers.Me?.ios_subscription_expired == null) return false;

                // The trial window is the first seven days of a yearly term. For a yearly expiry
                // one year after purchase, this gives seven days after purchase. For a monthly
                // expiry one month after purchase, it lands about eleven months before purchase,
                // so it is already past.
                DateTime trialExpired = StorageUsers.Me.ios_subscription_expired.Value.AddYears(-1).AddDays(7);
                if (DateTime.Now < trialExpired)
                {
                    Logger.Log("Is_YearlyTrialActive: User has ACTIVE TRIAL");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Is_YearlyTrialActive: unable to check active trial", ex);
                return false;
            }
        }

        public static bool CheckReferralProgramActive(LocalUserProfile user)
        {
            try
            {
                // A user with no referral expiry never counts as referred. A null user throws here
                // and ends in the catch, which gives false.
                if (user.referral_expiry == null)
                {
                    return false;
                }

                if (DateTime.Now > user.referral_expiry)
                {
                    Logger.Log($"Referral program EXPIRED at {user.referral_expiry}");
                    return false;
                }
                Logger.Log($"Referral program is ACTIVE. Expire date: {user.referral_expiry}");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to check referral program", ex);
                return false;
            }
        }
    }
}
