/*
 * Tests how VPNDataManager loads the country list from the loopback backend, what it does when no
 * backend answers, and how a country picks a node of the user's kind. Load subscribes to the
 * manager's Tick event, starts a load and returns the first event's arguments. The tests expect
 * null after a good load and arguments with a message after a failed one. The weighting test sets
 * the shared weights directly, so it depends on no backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrariLio.Managers;
using VPNProxy.Model;
using Xunit;

namespace VPNProxy.Tests
{
    public class ServerListTests
    {
        internal static async Task<VPNDataManagerEventArgs> Load()
        {
            var manager = VPNDataManager.Instance;
            var done = new TaskCompletionSource<VPNDataManagerEventArgs>();
            // Only the first Tick completes the task; TrySetResult ignores any later ones.
            EventHandler<VPNDataManagerEventArgs> handler = (s, e) => done.TrySetResult(e);
            manager.Tick += handler;
            try
            {
                manager.startLoadData();
                return await Backend.Within(done.Task);
            }
            finally
            {
                manager.Tick -= handler;
            }
        }

        [Fact]
        public async Task LoadsTheCountriesAndWeightsFromTheBackend()
        {
            Backend.Start();
            var manager = VPNDataManager.Instance;

            Assert.Null(await Load());

            Assert.Equal(new[] { "gb", "jp", "us" }, manager.dataList.Select(c => c.CountryCode).OrderBy(c => c));
            VPNCountryModel us = manager.dataList[manager.IndexOfUS()];
            Assert.Equal("us", us.CountryCode);
            // Passing the node already chosen excludes it, so the two calls name both VIP nodes;
            // sorting makes the check independent of which comes first.
            VPNNodeModel first = us.VIPNodeToConnect(null);
            Assert.Equal(new[] { "us-dal-1", "us-ny-1" }, new[] { first.tagname, us.VIPNodeToConnect(first).tagname }.OrderBy(t => t));
            Assert.Equal("us-sea-free", us.FreeNodeToConnect(null).tagname);
            // The jp entry has no free node, so nothing is offered.
            Assert.Null(manager.dataList.Single(c => c.CountryCode == "jp").FreeNodeToConnect(null));

            // The app info arrives on its own request.
            for (int i = 0; i < 100 && manager.appNodeChooseInfo.countWeight != 5; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(2, manager.appNodeChooseInfo.pingWeight);
            Assert.Equal(5, manager.appNodeChooseInfo.countWeight);
            Assert.Equal(3, manager.appNodeChooseInfo.reviewAfterStartTimes);
        }

        [Fact]
        public async Task AnAbsentBackendReportsAndKeepsTheList()
        {
            var manager = VPNDataManager.Instance;
            // A copy, since the manager's own list is what a failed load must leave unchanged.
            var before = manager.dataList.ToList();
            Backend.Absent();

            VPNDataManagerEventArgs e = await Load();

            Assert.False(string.IsNullOrEmpty(e.Msg));
            Assert.Equal(before, manager.dataList);
        }

        private static VPNNodeModel Node(bool free, long ping, int count)
        {
            return new VPNNodeModel { free = free, ping = ping, count = count };
        }

        [Fact]
        public void ChoosesTheLowestWeightedNodeOfTheUsersKind()
        {
            var weights = VPNDataManager.Instance.appNodeChooseInfo;
            weights.pingWeight = 10;
            weights.countWeight = 30;
            // fast has the higher ping (20 against 5) but fewer users (10 against 40); with
            // countWeight at 30 the user count decides and fast wins.
            VPNNodeModel fast = Node(false, 20, 10), crowded = Node(false, 5, 40), free = Node(true, 1, 0);
            var country = new VPNCountryModel("de", new List<VPNNodeModel> { crowded, free, fast });

            Assert.Same(fast, country.VIPNodeToConnect(null));
            // Excluding fast leaves crowded as the only other VIP node.
            Assert.Same(crowded, country.VIPNodeToConnect(fast));
            Assert.Same(free, country.FreeNodeToConnect(null));
            // The only free node is offered again even when it is the one passed in.
            Assert.Same(free, country.FreeNodeToConnect(free));
            // Node kinds never mix: a country with only VIP nodes offers no free node, and the
            // reverse.
            Assert.Null(new VPNCountryModel("jp", new List<VPNNodeModel> { fast }).FreeNodeToConnect(null));
            Assert.Null(new VPNCountryModel("fr", new List<VPNNodeModel> { free }).VIPNodeToConnect(null));

            weights.countWeight = 0;
            // With the count weighing nothing, crowded's lower ping decides.
            Assert.Same(crowded, country.VIPNodeToConnect(null));
        }
    }
}
