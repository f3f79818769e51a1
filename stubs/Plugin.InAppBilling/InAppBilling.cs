// Stand-in for Plugin.InAppBilling: there is no store here. It always answers unpaid: no purchases,
// no products, and a purchase attempt ends without a purchase. Only a test may add a purchase,
// through InAppBillingTestPurchases.Add; nothing in the app calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	public enum ItemType
	{
		InAppPurchase,
		Subscription
	}

	public enum PurchaseState
	{
		Purchased,
		Canceled,
		Refunded,
		Purchasing,
		Failed,
		Restored,
		Deferred,
		FreeTrial,
		PaymentPending,
		Unknown
	}

	public enum PurchaseError
	{
		BillingUnavailable,
		DeveloperError,
		ItemUnavailable,
		GeneralError,
		UserCancelled,
		AppStoreUnavailable,
		PaymentNotAllowed,
		PaymentInvalid,
		InvalidProduct,
		ProductRequestFailed,
		RestoreFailed,
		ServiceUnavailable,
		AlreadyOwned,
		NotOwned
	}

	public class InAppBillingPurchaseException : Exception
	{
		public PurchaseError PurchaseError { get; }

		public InAppBillingPurchaseException(PurchaseError error, string message = null) : base(message ?? error.ToString())
		{
			PurchaseError = error;
		}
	}

	public class InAppBillingPurchase
	{
		public string Id { get; set; }
		public DateTime TransactionDateUtc { get; set; }
		public string ProductId { get; set; }
		public PurchaseState State { get; set; }
		public string PurchaseToken { get; set; }
		public string TransactionReceipt { get; set; }

		public override string ToString() =>
			BaseInAppBilling.ToJsonConverter?.Invoke(this) ?? $"ProductId:{ProductId} | State:{State} | Id:{Id} | Date:{TransactionDateUtc}";
	}

	public class InAppBillingProduct
	{
		public string Name { get; set; }
		public string ProductId { get; set; }
		public string CurrencyCode { get; set; }
		public long MicrosPrice { get; set; }
	}

	public interface IInAppBilling
	{
		Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase);
		Task DisconnectAsync();
		Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
		Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
		Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload);
	}

	public class BaseInAppBilling : IInAppBilling
	{
		/// <summary>Set by the app: turns a purchase into text for the log.</summary>
		public static Func<object, string> ToJsonConverter { get; set; }

		/// <summary>Purchase tokens seen by the store with their expiry. The store here issues none.</summary>
		public static List<KeyValuePair<string, DateTime>> ProductTokens { get; } = new List<KeyValuePair<string, DateTime>>();

		static void Log(string text) => Console.WriteLine("[InAppBilling] " + text);

		public Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase)
		{
			Log("Connect " + itemType);
			return Task.FromResult(true);
		}

		public Task DisconnectAsync()
		{
			Log("Disconnect");
			return Task.CompletedTask;
		}

		public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
		{
			Log("GetProductInfo " + string.Join(", ", productIds) + ": none");
			return Task.FromResult(Enumerable.Empty<InAppBillingProduct>());
		}

		public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
		{
			Log("GetPurchases " + itemType + ": " + InAppBillingTestPurchases.Purchases.Count);
			return Task.FromResult<IEnumerable<InAppBillingPurchase>>(InAppBillingTestPurchases.Purchases.ToList());
		}

		/// <summary>No payment can be made here: the attempt ends without a purchase.</summary>
		public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
		{
			Log("Purchase " + productId + ": not purchased");
			return Task.FromResult<InAppBillingPurchase>(null);
		}
	}

	public static class CrossInAppBilling
	{
		public static bool IsSupported => true;

		public static IInAppBilling Current { get; } = new BaseInAppBilling();
	}

	/// <summary>For tests only: the purchases that GetPurchasesAsync reports. Empty unless a test adds one.</summary>
	public static class InAppBillingTestPurchases
	{
		internal static readonly List<InAppBillingPurchase> Purchases = new List<InAppBillingPurchase>();

		public static void Add(InAppBillingPurchase purchase) => Purchases.Add(purchase);

		public static void Clear() => Purchases.Clear();
	}
}
