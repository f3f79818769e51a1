/*
 * Base class for platform purchase managers: subclasses check, buy and list subscriptions, and
 * every outcome is reported as a StateResult built through the Result helpers. The static
 * constructor hands a Newtonsoft.Json serializer to BaseInAppBilling before any member is used.
 * Failures go through ExceptionToStr and then Error. The CANCELLED marker links the two:
 * ExceptionToStr returns it for cancellations, and Error then shows no alert.
 */
using Plugin.InAppBilling;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TalsaTia
{
    public abstract class BasePurchaseManager
    {
        public enum SubscriptionType
        {
            Monthly,
            Yearly,
            Error,
            None
        }

        /// <summary>
        /// Marker string rather than display text; Error compares against it to skip the alert, so
        /// it must not match any real message.
        /// </summary>
        private const string CANCELLED = "<cancelled>";

        public const string MonthlySubscriptionId = "com.soltatix.demo.monthly";
        public const string YearlySubscriptionId = "com.soltatix.demo.yearly";
        public const string NoTrialYearlySubscriptionId = "com.soltatix.demo.yearlynotrial";
        /// <summary>
        /// Only the yearly and monthly ids are listed, in that order; the no-trial yearly id is not
        /// included.
        /// </summary>
        public static readonly string[] ProductIds = new string[] { YearlySubscriptionId, MonthlySubscriptionId };

        /// <summary>
        /// Shared result whose type is None and whose string fields are empty.
        /// </summary>
        public static readonly StateResult NoSubscription = Result(SubscriptionType.None);

        public abstract Task<StateResult> CheckPurchasedState();

        public abstract Task<StateResult> BuyMonthlySubscription();

        public abstract Task<StateResult> BuyYearlySubscription();

        public abstract Task<List<PNBillingProduct>> GetProductsInfo();

        static BasePurchaseManager()
        {
            // Runs once, before the first use of this class, so BaseInAppBilling can serialize
            // objects to JSON.
            BaseInAppBilling.ToJsonConverter = ToJsonConverter;
        }

        private static string ToJsonConverter(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public class PNBillingProduct
        {
            public string Name { get; set; }
            public string CurrencyCode { get; set; }
            public long MicrosPrice { get; set; }
        }

        public class StateResult
        {
            public SubscriptionType Subscription { get; set; } = SubscriptionType.None;
            public DateTime? PurchasedDate { get; set; }
            public string Data { get; set; } = "";
            public string SubscriptionId { get; set; } = "";
            public string ReceiptPayload { get; set; } = "";

            /// <summary>
            /// The text leaves out ReceiptPayload.
            /// </summary>
            public override string ToString()
            {
                return new StringBuilder()
                    .AppendLine($"Subscription: {Subscription}")
                    .AppendLine("Data: " + Data)
                    .AppendLine("SubscriptionId: " + SubscriptionId)
                    .AppendLine($"PurchasedDate: {PurchasedDate}")
                    .ToString();
            }
        }

        /// <summary>
        /// A null receiptPayload becomes an empty string, but subscriptionId is stored exactly as
        /// given.
        /// </summary>
        public static StateResult Result(SubscriptionType subscription,
            string data = "",
            string subscriptionId = "",
            DateTime? purchaseDate = null,
            string receiptPayload = null)
        {
            return new StateResult()
            {
                Subscription = subscription,
                Data = data,
                SubscriptionId = (subscriptionId),
                PurchasedDate = purchaseDate,
                ReceiptPayload = (receiptPayload ?? "")
            };
        }
        /// <summary>
        /// Maps a boolean to the plan type, with false giving Yearly. The raw purchase state is
        /// kept in Data, so Result("Purchased", false, YearlySubscriptionId, date) yields
        /// Subscription Yearly with Data "Purchased".
        /// </summary>
        public static StateResult Result(string purchaseState,
            bool isMonthly,
            string subscriptionId,
            DateTime? purchasedDate,
            string receiptPayload = null)
        {
            return Result(isMonthly ? SubscriptionType.Monthly : SubscriptionType.Yearly,
                purchaseState,
                subscriptionId,
                purchasedDate,
                receiptPayload);
        }

        protected static void Error(string message)
        {
            // The alert is queued on the UI thread, so callers can report errors from background
            // tasks; the method returns before the alert is shown.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                // A null, empty or whitespace message is replaced with a generic text, so the user
                // never sees a blank alert.
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = "Unexpected error during processing In-App Purchase. Please try again later.";
                }
                // Cancellations come through as the CANCELLED marker from ExceptionToStr and end
                // silently here.
                if (message == CANCELLED)
                {
                    return;
                }
                App.Alert(message, "Error", "OK");
            });
        }

        protected static string ExceptionToStr(Exception purchaseEx)
        {
            // The exception's own message is the fallback, kept for billing errors with no case
            // below.
            string message = purchaseEx.Message;
            // Billing exceptions are translated by their PurchaseError value into user-facing
            // text.
            if (purchaseEx is InAppBillingPurchaseException)
            {
                var billingEx = purchaseEx as InAppBillingPurchaseException;
                switch (billingEx.PurchaseError)
                {
                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.DeveloperError:
                        message = "Error inside app. Please Report a problem on Profile page.";
                        break;
                    case PurchaseError.ItemUnavailable:
                        message = "Subscription unavailable. Please Report a problem on Profile page.";
                        break;
                    // The user backing out is not treated as a failure; the marker makes Error
                    // stay silent.
                    case PurchaseError.UserCancelled:
                        message = CANCELLED;
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently AppStore seems to be unavailable. Try again later.";
                        break;
                    case PurchaseError.InvalidProduct:
                        message = "The requested product is invalid";
                        break;
                    case PurchaseError.ProductRequestFailed:
                        message = "The product request failed";
                        break;
                    case PurchaseError.RestoreFailed:
                        message = "Restoring the transaction failed";
                        break;
                    case PurchaseError.ServiceUnavailable:
                        message = "Service Unavailable. Network connection is down";
                        break;
                    case PurchaseError.AlreadyOwned:
                        message = "Product or subscription is already owned";
                        break;
                    case PurchaseError.NotOwned:
                        message = "Item is not owned and can not be consumed";
                        break;
                    default:
                        break;
                }
            }
            else if (purchaseEx is TaskCanceledException)
            {
                // A cancelled task is reported the same way as a user cancellation.
                return CANCELLED;
            }
            else if (purchaseEx?.Message?.Contains("Unable to") == true)
            {
                // Any other exception whose message contains "Unable to" is also treated as a
                // cancellation, so no alert is shown for it.
                return CANCELLED;
            }
            return message;
        }
    }
}
