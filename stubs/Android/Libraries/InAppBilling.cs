// Stands in for Plugin.InAppBilling (Google Play Billing): a store that answers unpaid. Nothing is owned and nothing
// can be bought; only a test's own call (InAppBillingStandIn.SetOwned) makes a product owned.
namespace Plugin.InAppBilling
{
	/// <summary>
	/// The kind of product.
	/// </summary>
	public enum ItemType
	{
		InAppPurchase,
		Subscription,
	}

	/// <summary>
	/// The state of a purchase.
	/// </summary>
	public enum PurchaseState
	{
		Purchased,
		Canceled,
		Purchasing,
		Failed,
		Restored,
		Deferred,
		FreeTrial,
		PaymentPending,
		Unknown,
	}

	/// <summary>
	/// Access to the platform's billing.
	/// </summary>
	public static class CrossInAppBilling
	{
		private static readonly Lazy<IInAppBilling> _current = new Lazy<IInAppBilling>(() => new InAppBillingStandIn());

		/// <summary>Whether billing exists on this platform.</summary>
		public static bool IsSupported => true;

		/// <summary>The billing implementation.</summary>
		public static IInAppBilling Current => _current.Value;
	}

	/// <summary>
	/// Billing: connection, products, purchases.
	/// </summary>
	public interface IInAppBilling : IDisposable
	{
		/// <summary>Whether connected to the store.</summary>
		bool IsConnected { get; }

		/// <summary>Connects to the store.</summary>
		Task<bool> ConnectAsync(bool enablePendingPurchases = true);

		/// <summary>Disconnects from the store.</summary>
		Task DisconnectAsync();

		/// <summary>The store's details of the products.</summary>
		Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);

		/// <summary>The purchases the user owns.</summary>
		Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);

		/// <summary>Buys a product; null when not bought.</summary>
		Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null);

		/// <summary>Consumes a consumable purchase.</summary>
		Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier);

		/// <summary>Acknowledges purchases.</summary>
		Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
	}

	/// <summary>
	/// A product in the store.
	/// </summary>
	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string LocalizedPrice { get; set; }
		public string CurrencyCode { get; set; }
		public long MicrosPrice { get; set; }
	}

	/// <summary>
	/// A purchase the user made.
	/// </summary>
	public class InAppBillingPurchase
	{
		public string Id { get; set; }
		public string ProductId { get; set; }
		public IList<string> ProductIds { get; set; }
		public DateTime TransactionDateUtc { get; set; }
		public bool AutoRenewing { get; set; }
		public string PurchaseToken { get; set; }
		public PurchaseState State { get; set; }
		public bool? IsAcknowledged { get; set; }
		public int Quantity { get; set; } = 1;
	}

	/// <summary>
	/// The stand-in store: unpaid. Tests may mark products owned; nothing else does.
	/// </summary>
	public sealed class InAppBillingStandIn : IInAppBilling
	{
		private static readonly Dictionary<string, ItemType> Owned = new();

		/// <summary>Test hook: marks a product owned (a subscription unless said otherwise).</summary>
		public static void SetOwned(string productId, ItemType itemType = ItemType.Subscription)
		{
			lock (Owned) Owned[productId] = itemType;
		}

		/// <summary>Test hook: forgets every owned product.</summary>
		public static void ClearOwned()
		{
			lock (Owned) Owned.Clear();
		}

		/// <inheritdoc/>
		public bool IsConnected { get; private set; }

		/// <inheritdoc/>
		public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(IsConnected = true);

		/// <inheritdoc/>
		public Task DisconnectAsync()
		{
			IsConnected = false;
			return Task.CompletedTask;
		}

		/// <inheritdoc/>
		/// <remarks>The stand-in store lists no products.</remarks>
		public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
		{
			Android.StandIn.Host.Record("billing", "prices asked: " + string.Join(",", productIds));
			return Task.FromResult(Enumerable.Empty<InAppBillingProduct>());
		}

		/// <inheritdoc/>
		public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
		{
			lock (Owned)
			{
				return Task.FromResult<IEnumerable<InAppBillingPurchase>>(Owned.Where(o => o.Value == itemType).Select(o => new InAppBillingPurchase
				{
					Id = "test-" + o.Key,
					ProductId = o.Key,
					ProductIds = new[] { o.Key },
					PurchaseToken = "test-" + o.Key,
					State = PurchaseState.Purchased,
					AutoRenewing = itemType == ItemType.Subscription,
					IsAcknowledged = true,
					TransactionDateUtc = DateTime.UtcNow,
				}).ToList());
			}
		}

		/// <inheritdoc/>
		/// <remarks>Nothing can be bought here: always null.</remarks>
		public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null)
		{
			Android.StandIn.Host.Record("billing", "purchase " + productId + " not completed");
			return Task.FromResult<InAppBillingPurchase>(null);
		}

		/// <inheritdoc/>
		public Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier) => Task.FromResult(false);

		/// <inheritdoc/>
		public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier) =>
			Task.FromResult<IEnumerable<(string Id, bool Success)>>(transactionIdentifier.Select(t => (t, false)).ToList());

		/// <inheritdoc/>
		public void Dispose() => IsConnected = false;
	}
}
