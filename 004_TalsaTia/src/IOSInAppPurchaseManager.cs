/*
 * Checks, buys and lists iOS subscriptions through Plugin.InAppBilling. Every billing method
 * connects with the subscription item type, does its work and disconnects in a finally block, so
 * the connection is closed on every return path. CheckPurchasedState and BuyProduct both call
 * SetToken before PlatformDelegates.IsPurchaseValid, so a purchase without a PurchaseToken is
 * validated with the newest stored token. Results are built with Result, whose boolean argument is
 * true for monthly and false for yearly. The two public buy methods differ only in the product id
 * passed to BuyProduct.
 */
using Plugin.InAppBilling;
using TalsaTia.Models;
using TalsaTia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalsaTia
{
    internal class IOSInAppPurchaseManager : BasePurchaseManager
	{
		#region Subscription actions

		/// <summary>
		/// Returns Error if connecting fails, an exception is thrown or validation fails; otherwise
		/// the result is built from the newest matching purchase.
		/// </summary>
		public override async Task<BasePurchaseManager.StateResult> CheckPurchasedState()
		{
			var billing = CrossInAppBilling.Current;
			try
			{
				var connected = await billing.ConnectAsync(ItemType.Subscription);
				if (!connected)
				{
					return Result(SubscriptionType.Error, "Unable to connect to iTunes server to check purchase state");
				}

				GetProductsInfo();

                var purchases = await billing.GetPurchasesAsync(ItemType.Subscription);
				if (purchases == null || !purchases.Any())
				{
					return Result(SubscriptionType.None);
				}

				// Sorting newest first and then filtering means the latest transaction decides
				// when several known subscriptions exist; for example, yearly bought on day 1 and
				// monthly on day 20 leads to the monthly branch.
				var lastPurchase = purchases.OrderByDescending((InAppBillingPurchase p1) => p1.TransactionDateUtc)
					.FirstOrDefault((InAppBillingPurchase p2) =>
						p2.ProductId == "com.soltatix.demo.monthly" ||
						p2.ProductId == "com.soltatix.demo.yearly" ||
						p2.ProductId == "com.soltatix.demo.yearlynotrial"); // ios can have 2 subscription

                StateResult result = Result(SubscriptionType.None);
				if (lastPurchase?.ProductId == "com.soltatix.demo.yearly" || lastPurchase?.ProductId == "com.soltatix.demo.yearlynotrial")
				{
					// check yearly state
					Logger.Log($"CheckPurchasedState: YEARLY FOUND:\r\n\t{lastPurchase}");

					this.SetToken(lastPurchase);
					if (!PlatformDelegates.IsPurchaseValid(lastPurchase))
					{
						Logger.Log(@"YEARLY SUBSCRIPTION STATE is not purchased. Purchase date is " + lastPurchase.TransactionDateUtc);

						// An invalid purchase stores its transaction date as the expiry before
						// Error is returned.
						StorageSubscriptions.Set_SubscriptionExpired(lastPurchase.TransactionDateUtc);

						return Result(SubscriptionType.Error, "PlatformDelegates.IsPurchaseValid=false (expired)");
					}
					result = Result(lastPurchase.State.ToString(), false, lastPurchase.Id, lastPurchase.TransactionDateUtc, lastPurchase.TransactionReceipt);
				}
				else if (lastPurchase?.ProductId == "com.soltatix.demo.monthly")
				{
					// check monthly state
					this.SetToken(lastPurchase);

					Logger.Log($"CheckPurchasedState: MONTHLY FOUND:\r\n\t{lastPurchase}");

					if (!PlatformDelegates.IsPurchaseValid(lastPurchase))
					{
						Logger.Log(@"MONTHLY SUBSCRIPTION STATE is not purchased. Purchase date is " + lastPurchase.TransactionDateUtc);

						StorageSubscriptions.Set_SubscriptionExpired(lastPurchase.TransactionDateUtc);

						return Result(SubscriptionType.Error, "PlatformDelegates.IsPurchaseValid=false (expired)");
					}
					result = Result(lastPurchase.State.ToString(), true, lastPurchase.Id, lastPurchase.TransactionDateUtc, lastPurchase.TransactionReceipt);
					if (result.Subscription != SubscriptionType.None)
					{
						return result;
					}
				}
				// Also reached when purchases exist but none has one of the three known ids,
				// giving None.
				return result;
			}
			catch (Exception ex)
			{
				return Result(SubscriptionType.Error, ExceptionToStr(ex));
			}
			finally
			{
				// Runs after every return, including the early one after a failed connect and the
				// one from the catch block.
				await billing.DisconnectAsync();
			}
		}


        /// <summary>
        /// Failures are reported through Error and returned as null rather than as an Error
        /// StateResult, so callers must check for null.
        /// </summary>
        private async Task<BasePurchaseManager.StateResult> BuyProduct(string productId)
		{
			var billing = CrossInAppBilling.Current;
			try
			{
				var connected = await billing.ConnectAsync(ItemType.Subscription);
				if (!connected)
				{
					Error("Unable to connect to iTunes server for purchase. Please try again later.");
					return null;
				}

				var type = ItemType.Subscription;
				// The payload records the product id, item type and local time of the request.
				var payload = $"ProductId: {productId} | Type: {type.ToString()} | Time: {DateTime.Now.ToString()}";

				//make purchase without observer token
				InAppBillingPurchase purchase = await billing.PurchaseAsync(productId, type, payload);

				if (purchase == null)
				{
					Error("Subscription was not purchased");
					return null;
				}

				// VALIDATE YEARLY SUBSCRIPTION
				if (productId == "com.soltatix.demo.yearly")
				{
					this.SetToken(purchase);

					// A yearly purchase that fails validation starts a second purchase of the
					// no-trial yearly product with the same payload, and that second purchase is
					// not validated again.
					if (!PlatformDelegates.IsPurchaseValid(purchase))
					{
						purchase = await billing.PurchaseAsync("com.soltatix.demo.yearlynotrial", type, payload);
						if (purchase == null)
						{
							Error("Subscription was not purchased");
							return null;
						}
					}
				}

				Logger.Log("TRANSACTION RECEIPT BASE64:\r\n" + purchase.TransactionReceipt);

				// The flag comes from the requested id, so a fallback no-trial purchase is still
				// mapped as yearly.
				var mapped = Result(purchase.State.ToString(), productId == "com.soltatix.demo.monthly",
					purchase.Id, purchase.TransactionDateUtc, purchase.TransactionReceipt);

				return mapped;
			}
			catch (Exception ex)
			{
				Error(ExceptionToStr(ex));
				return null;
			}
			finally
			{
				await billing.DisconnectAsync();
			}
		}

		public override async Task<StateResult> BuyMonthlySubscription()
		{
			return await BuyProduct("com.soltatix.demo.monthly");
		}
		public override async Task<StateResult> BuyYearlySubscription()
		{
			return await BuyProduct("com.soltatix.demo.yearly");
		}

        /// <summary>
        /// Returns null when connecting fails or an exception is caught; otherwise one entry for
        /// each product the store returns for BasePurchaseManager.ProductIds.
        /// </summary>
        public override async Task<List<PNBillingProduct>> GetProductsInfo()
		{
			IInAppBilling billing = CrossInAppBilling.Current;
			try
			{
				var isSupported = CrossInAppBilling.IsSupported;
				var connected = await billing.ConnectAsync(ItemType.Subscription);
				if (!connected)
				{
					return null;
				}

				var productInfo = await billing.GetProductInfoAsync(ItemType.Subscription, BasePurchaseManager.ProductIds);

				var products = productInfo.Select(p => new PNBillingProduct
				{
					Name = p.Name,
					CurrencyCode = p.CurrencyCode,
					MicrosPrice = p.MicrosPrice
				}).ToList();
				return products;
			}
			catch (InAppBillingPurchaseException) {}
			catch (Exception ex)
			{
				Logger.Debug("GetProductsInfo", ex);
			}
			finally
			{
				await billing.DisconnectAsync();
			}
			return null;
		}

		/// <summary>
		/// Picks the stored token with the latest DateTime value; for tokens A and B expiring in 5
		/// and 9 days, B is chosen. It fills the purchase only when the purchase has no token and
		/// returns whether it now has one.
		/// </summary>
		private bool SetToken(InAppBillingPurchase purchase)
		{
			if (BaseInAppBilling.ProductTokens.Count > 0)
			{
				KeyValuePair<string, DateTime> transaction =
					(from t in BaseInAppBilling.ProductTokens
						orderby t.Value descending
						select t).First();

				Logger.Log("InAppPurchaseManager.SetToken: Token FOUND, expires at " + transaction.Value.ToString(), level: "INFO");
				if (string.IsNullOrEmpty(purchase.PurchaseToken))
				{
					purchase.PurchaseToken = transaction.Key;
				}
			}
			else
			{
				Logger.Log("InAppPurchaseManager.SetToken: Token NOT found", level: "INFO");
			}
			return (!string.IsNullOrEmpty(purchase?.PurchaseToken));
		}
		#endregion

	}
}
