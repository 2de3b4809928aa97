using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DalbeNia.Emvvm.Base;

using BooruNav.Services;

using Plugin.InAppBilling;

namespace BooruNav.Helpers
{
    /// <summary>
    /// The store side of the app: what the user owns, the subscription that makes the app ad-free,
    /// and the prices shown on the store buttons. Product ids are the tags of those buttons.
    /// Not in BooruNav.Services: files importing that namespace and State's members statically
    /// name State.IAPManager bare, which the type's name would make ambiguous.
    /// </summary>
    internal class IAPManager : ObservableObject
    {
        private readonly Dictionary<string, InAppBillingProduct> products = new Dictionary<string, InAppBillingProduct>();
        private readonly HashSet<string> requestedProducts = new HashSet<string>();
        private HashSet<string> ownedProducts = new HashSet<string>();
        private bool isInitializing;

        internal IAPManager(ApiService apiService)
        {
        }

        private bool isInitialized;
        public bool IsInitialized { get => isInitialized; private set => SetProperty(ref isInitialized, value); }

        private bool initializationFailed;
        public bool InitializationFailed { get => initializationFailed; private set => SetProperty(ref initializationFailed, value); }

        private bool isAdFree;
        public bool IsAdFree { get => isAdFree; private set => SetProperty(ref isAdFree, value); }

        private SubscriptionStatus subscriptionStatus;
        public SubscriptionStatus SubscriptionStatus { get => subscriptionStatus; private set => SetProperty(ref subscriptionStatus, value); }

        private string activeSubscriptionValue = "$0.00";
        /// <summary>
        /// The price of the active subscription; "$0.00" while there is none.
        /// </summary>
        public string ActiveSubscriptionValue { get => activeSubscriptionValue; private set => SetProperty(ref activeSubscriptionValue, value); }

        private string currency;
        public string Currency { get => currency; private set => SetProperty(ref currency, value); }

        /// <summary>
        /// Connects to the store and reads what the user owns. A failure is not thrown: it sets
        /// <see cref="InitializationFailed"/>, which the settings screen offers to retry.
        /// </summary>
        public async Task Initialize()
        {
            if (isInitializing) return;
            isInitializing = true;
            InitializationFailed = false;
            try
            {
                var billing = CrossInAppBilling.Current;
                if (!await billing.ConnectAsync())
                    throw new InvalidOperationException("The store could not be reached.");
                try
                {
                    var owned = new HashSet<string>();
                    string activeSubscription = null;
                    foreach (var purchase in await billing.GetPurchasesAsync(ItemType.Subscription) ?? Enumerable.Empty<InAppBillingPurchase>())
                    {
                        if (purchase?.State != PurchaseState.Purchased) continue;
                        owned.Add(purchase.ProductId);
                        activeSubscription ??= purchase.ProductId;
                    }
                    foreach (var purchase in await billing.GetPurchasesAsync(ItemType.InAppPurchase) ?? Enumerable.Empty<InAppBillingPurchase>())
                        if (purchase?.State == PurchaseState.Purchased) owned.Add(purchase.ProductId);
                    ownedProducts = owned;

                    if (activeSubscription != null)
                        await FetchProductsAsync(billing, ItemType.Subscription, activeSubscription);
                    ApplyOwnership(activeSubscription);
                }
                finally
                {
                    await billing.DisconnectAsync();
                }
                IsInitialized = true;
            }
            catch (Exception)
            {
                IsInitialized = false;
                InitializationFailed = true;
            }
            finally
            {
                isInitializing = false;
            }
        }

        /// <summary>
        /// Ad-free follows the subscription alone; donations grant nothing.
        /// </summary>
        private void ApplyOwnership(string activeSubscription)
        {
            SubscriptionStatus = activeSubscription != null ? SubscriptionStatus.Active : SubscriptionStatus.NoSubscription;
            ActiveSubscriptionValue = activeSubscription != null && products.TryGetValue(activeSubscription, out var product) && product.LocalizedPrice != null ? product.LocalizedPrice : "$0.00";
            IsAdFree = SubscriptionStatus == SubscriptionStatus.Active;
        }

        private async Task FetchProductsAsync(IInAppBilling billing, ItemType itemType, params string[] productIds)
        {
            foreach (var product in await billing.GetProductInfoAsync(itemType, productIds) ?? Enumerable.Empty<InAppBillingProduct>())
            {
                if (product?.ProductId == null) continue;
                lock (products)
                    products[product.ProductId] = product;
                if (!string.IsNullOrEmpty(product.CurrencyCode)) Currency = product.CurrencyCode;
            }
        }

        /// <summary>
        /// The store's price for a product, or "-" while it is not known yet. The first request
        /// for a product fetches it in the background; when it arrives, IsInitialized is raised
        /// again so the store buttons read their prices anew.
        /// </summary>
        public string GetPriceFor(ItemType itemType, string productId)
        {
            lock (products)
                if (productId != null && products.TryGetValue(productId, out var product) && product.LocalizedPrice != null)
                    return product.LocalizedPrice;

            if (productId != null && IsInitialized && requestedProducts.Add(productId))
                _ = FetchPriceAsync(itemType, productId);
            return "-";
        }

        private async Task FetchPriceAsync(ItemType itemType, string productId)
        {
            try
            {
                var billing = CrossInAppBilling.Current;
                if (!await billing.ConnectAsync()) return;
                try
                {
                    await FetchProductsAsync(billing, itemType, productId);
                }
                finally
                {
                    await billing.DisconnectAsync();
                }
                bool known;
                lock (products)
                    known = products.ContainsKey(productId);
                if (known) OnPropertyChanged(nameof(IsInitialized));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A product can be bought once the store is ready, unless it is a subscription or
        /// one-time item the user already owns.
        /// </summary>
        public bool CanPurchaseItem(ItemType itemType, string productId) =>
            IsInitialized && !string.IsNullOrEmpty(productId) && !ownedProducts.Contains(productId);

        /// <summary>
        /// Starts the store's purchase flow without waiting for it; a completed purchase updates
        /// ownership, a cancelled or failed one changes nothing.
        /// </summary>
        public void PurchaseItem(ItemType itemType, string productId)
        {
            _ = PurchaseItemAsync(itemType, productId);
        }

        private async Task PurchaseItemAsync(ItemType itemType, string productId)
        {
            try
            {
                var billing = CrossInAppBilling.Current;
                if (!await billing.ConnectAsync()) return;
                try
                {
                    var purchase = await billing.PurchaseAsync(productId, itemType);
                    if (purchase?.State != PurchaseState.Purchased) return;
                    // Donations are consumable and stay purchasable.
                    if (itemType == ItemType.Subscription)
                    {
                        ownedProducts.Add(purchase.ProductId);
                        await FetchProductsAsync(billing, itemType, purchase.ProductId);
                        ApplyOwnership(purchase.ProductId);
                    }
                }
                finally
                {
                    await billing.DisconnectAsync();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
