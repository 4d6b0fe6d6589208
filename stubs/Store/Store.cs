// Stand-in for Windows.Services.Store, the Microsoft Store's billing service. It answers unpaid: no add-on
// licence and no purchase, unless a test itself sets Paid. The catalog comes from store-catalog.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Windows.Services.Store
{
    public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, ServerError }

    public class StorePrice
    {
        public string FormattedRecurrencePrice { get; set; }
    }

    public class StoreProduct
    {
        public string StoreId { get; set; }
        public string ProductKind { get; set; }
        public string InAppOfferToken { get; set; }
        public StorePrice Price { get; set; }
    }

    public class StoreProductQueryResult
    {
        public IReadOnlyDictionary<string, StoreProduct> Products { get; internal set; }
    }

    public class StorePurchaseResult
    {
        public StorePurchaseStatus Status { get; internal set; }
    }

    public class StoreLicense
    {
        public bool IsActive { get; internal set; }
    }

    public class StoreAppLicense
    {
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; internal set; }
    }

    public class StoreContext
    {
        private static StoreContext context;

        // Set only by a test's own call: the user has paid for every add-on.
        internal bool Paid { get; set; }

        public static StoreContext GetDefault()
        {
            if (context == null)
            {
                try
                {
                    context = WithWindow();
                }
                catch (TypeLoadException)
                {
                    // Without WPF (Mono) the start page's interface can't load; nothing there casts to it.
                    context = new StoreContext();
                }
            }
            return context;
        }

        private static StoreContext WithWindow()
        {
            return new WindowStoreContext();
        }

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            var licenses = Paid ? Catalog().ToDictionary(p => p.StoreId, p => new StoreLicense { IsActive = true }) : new Dictionary<string, StoreLicense>();
            return Task.FromResult(new StoreAppLicense { AddOnLicenses = licenses });
        }

        public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        {
            var products = Catalog().Where(p => productKinds.Contains(p.ProductKind)).ToDictionary(p => p.StoreId);
            return Task.FromResult(new StoreProductQueryResult { Products = products });
        }

        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            if (!Catalog().Any(p => p.StoreId == storeId))
            {
                return Task.FromResult(new StorePurchaseResult { Status = StorePurchaseStatus.ServerError });
            }
            return Task.FromResult(new StorePurchaseResult { Status = Paid ? StorePurchaseStatus.Succeeded : StorePurchaseStatus.NotPurchased });
        }

        private static List<StoreProduct> Catalog()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "store-catalog.json");
            return JsonConvert.DeserializeObject<List<StoreProduct>>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// The context as the start page sees it: the real one is a COM object that it ties to its window.
    /// </summary>
    internal sealed class WindowStoreContext : StoreContext, VPNProxy.StartPage.IInitializeWithWindow
    {
        // No store dialog is shown, so there is no window to tie it to.
        void VPNProxy.StartPage.IInitializeWithWindow.Initialize(IntPtr hwnd)
        {
        }
    }
}
