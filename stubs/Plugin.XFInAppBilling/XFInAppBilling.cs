// Stand-in for Plugin.XFInAppBilling: there is no store here. It always answers unpaid: no purchases,
// no products, no active subscription, and a purchase attempt ends without a purchase. Only a test may
// add a purchase, through XFInAppBillingTestPurchases.Add; nothing in the app calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.XFInAppBilling
{
	public enum ItemType
	{
		InAppPurchase,
		Subscription
	}

	public enum PurchaseState
	{
		Unknown,
		Purchased,
		Pending,
		Canceled,
		Failed
	}

	public class PurchaseResult
	{
		public string Sku { get; set; }
		public string OrderId { get; set; }
		public PurchaseState PurchaseState { get; set; }
		public DateTimeOffset PurchaseDate { get; set; }
		public string PurchaseToken { get; set; }

		public override string ToString() => $"Sku:{Sku} | OrderId:{OrderId} | State:{PurchaseState} | Date:{PurchaseDate}";
	}

	public class InAppBillingProduct
	{
		public string Name { get; set; }
		public string ProductId { get; set; }
		public string CurrencyCode { get; set; }
		public long MicrosPrice { get; set; }
	}

	public interface IXFInAppBilling
	{
		Task<bool> ConnectAsync();
		void Disconnect();
		Task<bool> CheckIfUserHasActiveSubscriptionAsync(string subscriptionId, ItemType itemType = ItemType.Subscription);
		Task<List<InAppBillingProduct>> GetProductsAsync(List<string> productIds, ItemType itemType = ItemType.InAppPurchase);
		Task<List<PurchaseResult>> GetPurchasesAsync(ItemType itemType);
		Task<PurchaseResult> PurchaseAsync(string productId, ItemType itemType = ItemType.InAppPurchase, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
	}

	public static class CrossXFInAppBilling
	{
		public static bool IsSupported => true;

		public static IXFInAppBilling Current { get; } = new global::XFInAppBilling.XFInAppBillingImplementation();
	}

	/// <summary>For tests only: the purchases that the store reports. Empty unless a test adds one.</summary>
	public static class XFInAppBillingTestPurchases
	{
		internal static readonly List<PurchaseResult> Purchases = new List<PurchaseResult>();

		public static void Add(PurchaseResult purchase) => Purchases.Add(purchase);

		public static void Clear() => Purchases.Clear();
	}
}

namespace XFInAppBilling
{
	using Plugin.XFInAppBilling;

	public class XFInAppBillingImplementation : IXFInAppBilling
	{
		static void Log(string text) => Console.WriteLine("[XFInAppBilling] " + text);

		public Task<bool> ConnectAsync()
		{
			Log("Connect");
			return Task.FromResult(true);
		}

		public void Disconnect() => Log("Disconnect");

		/// <summary>True only for a purchase a test added: any one when the id is null, else one with that sku or order id.</summary>
		public Task<bool> CheckIfUserHasActiveSubscriptionAsync(string subscriptionId, ItemType itemType = ItemType.Subscription)
		{
			var active = XFInAppBillingTestPurchases.Purchases.Any(p => p.PurchaseState == PurchaseState.Purchased
				&& (subscriptionId == null || p.Sku == subscriptionId || p.OrderId == subscriptionId));
			Log("CheckIfUserHasActiveSubscription " + subscriptionId + ": " + active);
			return Task.FromResult(active);
		}

		public Task<List<InAppBillingProduct>> GetProductsAsync(List<string> productIds, ItemType itemType = ItemType.InAppPurchase)
		{
			Log("GetProducts " + string.Join(", ", productIds) + ": none");
			return Task.FromResult(new List<InAppBillingProduct>());
		}

		public Task<List<PurchaseResult>> GetPurchasesAsync(ItemType itemType)
		{
			Log("GetPurchases " + itemType + ": " + XFInAppBillingTestPurchases.Purchases.Count);
			return Task.FromResult(XFInAppBillingTestPurchases.Purchases.ToList());
		}

		/// <summary>No payment can be made here: the attempt ends without a purchase.</summary>
		public Task<PurchaseResult> PurchaseAsync(string productId, ItemType itemType = ItemType.InAppPurchase, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
		{
			Log("Purchase " + productId + ": not purchased");
			return Task.FromResult<PurchaseResult>(null);
		}
	}
}
