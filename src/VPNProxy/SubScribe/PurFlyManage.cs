using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace VPNProxy.SubScribe
{
    /// <summary>
    /// The app's subscription add-ons in the Microsoft Store.
    /// </summary>
    public class PurFlyManage
    {
        public static PurFlyManage Instance { get; } = new PurFlyManage();

        private PurFlyManage()
        {
        }

        public async Task<IReadOnlyList<StoreProduct>> GetProductsAsync()
        {
            // Subscription add-ons are durables in the Store.
            StoreProductQueryResult result = await StoreContext.GetDefault().GetAssociatedStoreProductsAsync(new[] { "Durable" });
            return result.Products.Values.ToList();
        }

        /// <summary>
        /// True when the purchase succeeded or had already been made.
        /// </summary>
        public async Task<bool> PurchaseProduct(StoreProduct product)
        {
            StorePurchaseResult result = await StoreContext.GetDefault().RequestPurchaseAsync(product.StoreId);
            return result.Status == StorePurchaseStatus.Succeeded || result.Status == StorePurchaseStatus.AlreadyPurchased;
        }
    }
}
