/*
 * Wraps the cross-platform in-app billing plugin to list subscription products, work out the
 * user's current subscription and buy a monthly or yearly plan. Each method takes the shared
 * CrossXFInAppBilling.Current instance, connects, does its work and disconnects in a finally
 * block, so every call opens and closes its own connection. Failures come back as return values
 * rather than exceptions: false, null or an Error StateResult, depending on the method. Both
 * public buy methods go through BuyProduct, which builds its StateResult with the same Result
 * arguments that CheckPurchasedState uses.
 */
using System;
using Plugin.XFInAppBilling;
using System.Threading.Tasks;
using System.Linq;
using TalsaTia.Services;

namespace TalsaTia
{
    public class AndroidInAppPurchaseManager : BasePurchaseManager
    {
        /// <summary>
        /// Every plugin call in this class asks about subscriptions only, never one-time items.
        /// </summary>
        private const ItemType TypeSubscription = ItemType.Subscription;

        [AsyncErrorHandlerAspect]
        public static async Task<bool> HasActiveSubscription()
        {
            var inAppBilling = CrossXFInAppBilling.Current;
            try
            {
                var connected = await inAppBilling.ConnectAsync();
                if (!connected)
                {
                    return false;
                }

                //check purchases
                return await inAppBilling.CheckIfUserHasActiveSubscriptionAsync(null, TypeSubscription);
            }
            catch
            {
                return false;
            }
            finally
            {
                inAppBilling.Disconnect();
            }
        }

        [AsyncErrorHandlerAspect]
        public override async Task<System.Collections.Generic.List<PNBillingProduct>> GetProductsInfo()
        {
            var inAppBilling = CrossXFInAppBilling.Current;
            try
            {
                var connected = await inAppBilling.ConnectAsync();
                if (!connected)
                {
                    return null;
                }

                // Queries every id in ProductIds as a subscription product.
                var productInfo = await inAppBilling.GetProductsAsync(
                    ProductIds.ToList(), ItemType.Subscription);

                // Copies only the name, currency code and micro-unit price of each product; a null
                // product list makes Select throw, and the catch turns that into a null result.
                return productInfo.Select(
                    p =>
                    {
                        return new PNBillingProduct
                        {
                            Name = p.Name,
                            CurrencyCode = p.CurrencyCode,
                            MicrosPrice = p.MicrosPrice
                        };
                    })?.ToList();
            }
            catch
            {
                return null;
            }
            finally
            {
                inAppBilling.Disconnect();
            }
        }

        [AsyncErrorHandlerAspect]
        public override async Task<StateResult> CheckPurchasedState()
        {
            var inAppBilling = CrossXFInAppBilling.Current;

            try
            {
                var connected = await inAppBilling.ConnectAsync();
                // A failed connection is reported as an Error result instead of None, so the
                // caller does not mistake it for an unsubscribed user.
                if (!connected)
                {
                    return Result(SubscriptionType.Error, "Unable to connect to Play Store to check purchase state");
                }

                // GetProductsInfo triggers a code path that makes the subsequent GetPurchasesAsync call work.
                GetProductsInfo();
                await Task.Delay(2000);

                var purchases = await inAppBilling.GetPurchasesAsync(TypeSubscription);

                //check purchases
                if (purchases == null || !purchases.Any())
                {
                    // A null or empty purchase list means no subscription (None), which is
                    // distinct from the "Expired" error used further down.
                    return Result(SubscriptionType.None);
                }

                // Sorted newest first so FirstOrDefault picks the most recent matching purchase;
                // for example, a monthly purchase followed later by a yearly one resolves to the
                // yearly one.
                var orderedPurchases = purchases.OrderByDescending(p1 => p1.PurchaseDate);

                var activePurchased = orderedPurchases.FirstOrDefault(
                    p2 =>
                        p2.Sku == "com.soltatix.demo.monthly"
                        || p2.Sku == "com.soltatix.demo.yearly"
                        || p2.Sku == "com.soltatix.demo.yearlynotrial");

                var result = Result(SubscriptionType.None);

                // Both yearly SKUs share this branch and pass false as the second Result argument,
                // while the monthly branch passes true, matching how BuyProduct sets that flag.
                if (activePurchased?.Sku == "com.soltatix.demo.yearly" || activePurchased?.Sku == "com.soltatix.demo.yearlynotrial")
                {
                    Logger.Log($"CheckPurchasedState: YEARLY FOUND:\r\n\t{activePurchased}");

                    var isSubscribed = await inAppBilling.CheckIfUserHasActiveSubscriptionAsync(
                        activePurchased.OrderId,
                        TypeSubscription);

                    if (isSubscribed)
                    {
                        result = Result(activePurchased.PurchaseState.ToString(),
                                        false,
                                        activePurchased.OrderId,
                                        activePurchased.PurchaseDate.DateTime);
                    }
                    else
                    {
                        result = Result(SubscriptionType.Error, "Expired");
                    }
                }

                else if (activePurchased?.Sku == "com.soltatix.demo.monthly")
                {
                    var isSubscribed = await inAppBilling.CheckIfUserHasActiveSubscriptionAsync(
                        activePurchased.OrderId, TypeSubscription);

                    if (isSubscribed)
                    {
                        result = Result(activePurchased.PurchaseState.ToString(),
                            true,
                            activePurchased.OrderId,
                            activePurchased.PurchaseDate.DateTime);

                    }

                    else
                    {
                        result = Result(SubscriptionType.Error, "Expired");
                    }
                }
                else
                {
                    // Purchases exist but none has one of the three known SKUs, so the state is
                    // reported as expired rather than None.
                    result = Result(SubscriptionType.Error, "Expired");
                }

                return result;
            }
            catch (Exception ex)
            {
                // The exception message becomes the Error text instead of propagating.
                return Result(SubscriptionType.Error, ex.Message);
            }
            finally
            {
                inAppBilling.Disconnect();
            }
        }

        [AsyncErrorHandlerAspect]
        private async Task<StateResult> BuyProduct(string productId)
        {
            var inAppBilling = CrossXFInAppBilling.Current;

            try
            {
                var connected = await inAppBilling.ConnectAsync();
                if (!connected)
                {
                    //Could not connect to Play Store
                    Error("Unable to connect to Play Store. Please try again later.");
                    // Error reports the failure and null signals it to the caller; every failure
                    // path in this method follows that pattern.
                    return null;
                }

                //try to purchase 
                var purchase = await inAppBilling.PurchaseAsync(productId, TypeSubscription);
                PurchaseResult purchasedItem = purchase;

                // A missing result or a result without a Sku both count as a purchase that did not
                // happen.
                if (purchasedItem?.Sku == null)
                {
                    Error("Subscription was not purchased");
                    return null;
                }

                // Applies only to the yearly plan: if the plugin does not report it as active
                // after the purchase, a second purchase of the no-trial yearly SKU is started and
                // its result replaces the first.
                if (productId == "com.soltatix.demo.yearly" &&
                    !await inAppBilling.CheckIfUserHasActiveSubscriptionAsync(productId, TypeSubscription))
                {
                    purchase = await inAppBilling.PurchaseAsync(
                        "com.soltatix.demo.yearlynotrial", 
                        TypeSubscription, null, null);
                    purchasedItem = purchase;
                    if (purchasedItem == null)
                    {
                        Error("Subscription was not purchased");
                        return null;

                    }
                }

                // The flag is true only for the monthly id; after the yearly fallback, productId
                // is still the yearly id, so the flag stays false.
                var result = Result(
                        purchasedItem.PurchaseState.ToString(),
                        productId == "com.soltatix.demo.monthly",
                        purchasedItem.OrderId,
                        purchasedItem.PurchaseDate.DateTime);

                return result;
            }
            catch (Exception ex)
            {
                // Any exception is turned into an Error message via ExceptionToStr, and the caller
                // receives null.
                Error(ExceptionToStr(ex));
                return null;
            }
            finally
            {
                inAppBilling.Disconnect();
            }
        }

        [AsyncErrorHandlerAspect]
        public override async Task<StateResult> BuyMonthlySubscription()
        {
            // Thin wrapper that fixes the SKU; all logic and error reporting live in BuyProduct.
            return await BuyProduct("com.soltatix.demo.monthly");
        }

        [AsyncErrorHandlerAspect]
        public override async Task<StateResult> BuyYearlySubscription()
        {
            return await BuyProduct("com.soltatix.demo.yearly");
        }
    }
}
