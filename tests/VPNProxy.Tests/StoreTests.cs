/*
 * Tests the store purchases through PurFlyManage and a store context whose Paid flag decides
 * whether a purchase succeeds. It also checks that AppVersion reports no review in progress, both
 * with the backend up and with none listening.
 */
using System.Linq;
using System.Threading.Tasks;
using VPNProxy.SubScribe;
using Windows.Services.Store;
using WinCoreLib.Core.Store;
using Xunit;

namespace VPNProxy.Tests
{
    public class StoreTests
    {
        [Fact]
        public async Task ListsThePlansAndBuysOnlyOncePaid()
        {
            var products = await PurFlyManage.Instance.GetProductsAsync();

            Assert.Equal(
                new[] { "com.mellano.OneMonthSubscription $4.99", "com.mellano.OneYearSubscription $35.99", "com.mellano.ThreeMonthSubscription $11.99" },
                products.Select(p => p.InAppOfferToken + " " + p.Price.FormattedRecurrencePrice).OrderBy(p => p));
            StoreProduct year = products.Single(p => p.InAppOfferToken == "com.mellano.OneYearSubscription");
            Assert.False(await PurFlyManage.Instance.PurchaseProduct(year));

            StoreContext store = StoreContext.GetDefault();
            // Paid is set on the shared default context and cleared in finally, so other tests
            // still see an unpaid store.
            store.Paid = true;
            try
            {
                Assert.True(await PurFlyManage.Instance.PurchaseProduct(year));
            }
            finally
            {
                store.Paid = false;
            }
        }

        [Fact]
        public async Task ThePublishedVersionIsNotUnderReview()
        {
            Backend.Start();
            Assert.False(await AppVersion.InAppReview());
            // With no backend answering, InAppReview still gives false.
            Backend.Absent();
            Assert.False(await AppVersion.InAppReview());
        }
    }
}
