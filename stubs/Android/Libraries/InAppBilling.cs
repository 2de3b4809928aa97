// Stands in for Plugin.InAppBilling (Google Play Billing): a store that answers unpaid. Nothing is owned and nothing
// can be bought.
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
	}

	/// <summary>
	/// Access to the platform's billing.
	/// </summary>
	public static class CrossInAppBilling
	{
		private static readonly Lazy<IInAppBilling> _current = new Lazy<IInAppBilling>(() => new InAppBillingStandIn());

		/// <summary>The billing implementation.</summary>
		public static IInAppBilling Current => _current.Value;
	}

	/// <summary>
	/// Billing: connection, products, purchases.
	/// </summary>
	public interface IInAppBilling
	{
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
	}

	/// <summary>
	/// A product in the store.
	/// </summary>
	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public string LocalizedPrice { get; set; }
		public string CurrencyCode { get; set; }
	}

	/// <summary>
	/// A purchase the user made.
	/// </summary>
	public class InAppBillingPurchase
	{
		public string ProductId { get; set; }
		public PurchaseState State { get; set; }
	}

	/// <summary>
	/// The stand-in store: unpaid.
	/// </summary>
	public sealed class InAppBillingStandIn : IInAppBilling
	{
		/// <inheritdoc/>
		public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

		/// <inheritdoc/>
		public Task DisconnectAsync() => Task.CompletedTask;

		/// <inheritdoc/>
		/// <remarks>The stand-in store lists no products.</remarks>
		public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
		{
			Android.StandIn.Host.Record("billing", "prices asked: " + string.Join(",", productIds));
			return Task.FromResult(Enumerable.Empty<InAppBillingProduct>());
		}

		/// <inheritdoc/>
		/// <remarks>Nothing is owned here.</remarks>
		public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) => Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());

		/// <inheritdoc/>
		/// <remarks>Nothing can be bought here: always null.</remarks>
		public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null)
		{
			Android.StandIn.Host.Record("billing", "purchase " + productId + " not completed");
			return Task.FromResult<InAppBillingPurchase>(null);
		}
	}
}
