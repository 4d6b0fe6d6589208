/*
 * Tests that drive the shared VPNConnectManager through real dials against the loopback backend
 * and record each status its Tick event reports, plus one check of FlyTool's torrent detection.
 * Dial subscribes, starts the connection and waits up to Backend.Within's 20 seconds for a chosen
 * status. It hangs up if that status is Connected, then pauses briefly before unsubscribing.
 * Because the manager is a singleton, the constructor creates it once under a synchronization
 * context, and each test leaves it disconnected for the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DotRas;
using DrariLio.Managers;
using VPNProxy.Model;
using VPNProxy.Tool;
using Xunit;

namespace VPNProxy.Tests
{
    public class ConnectTests
    {
        public ConnectTests()
        {
            // The main page makes the manager on the UI thread, which has a synchronization context.
            if (SynchronizationContext.Current == null)
            {
                // A base SynchronizationContext posts its work to the thread pool, so the manager
                // gets a context to capture without a UI thread that has to pump it.
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            }
            // Reading Instance creates the singleton now, while the context set above is current.
            _ = VPNConnectManager.Instance;
        }

        /// <summary>
        /// Dials the node and waits until Tick reports the given status; returns every status reported.
        /// </summary>
        private static async Task<List<VPNConnectStatus>> Dial(VPNNodeModel node, VPNConnectStatus until)
        {
            var manager = VPNConnectManager.Instance;
            // The manager checks the active connection half a second after it starts.
            await Task.Delay(1000);
            var statuses = new List<VPNConnectStatus>();
            var reached = new TaskCompletionSource<bool>();
            EventHandler<VPNConnectManagerEventArgs> handler = (s, e) =>
            {
                // The handler may run on another thread while an earlier call is still adding, so
                // the list is only changed under its lock.
                lock (statuses)
                {
                    statuses.Add(e.Status);
                }
                if (e.Status == until)
                {
                    // TrySetResult, not SetResult, because the target status can be reported again
                    // and a second SetResult would throw.
                    reached.TrySetResult(true);
                }
            };
            manager.Tick += handler;
            try
            {
                manager.ConnectToNode(node);
                await Backend.Within(reached.Task);
                if (until == VPNConnectStatus.Connected)
                {
                    manager.Disconnect();
                }
                // This pause lets the Disconnecting and Disconnected statuses that follow the
                // hang-up reach the list before the handler is removed.
                await Task.Delay(200);
            }
            finally
            {
                // Removing the handler keeps later dials on the singleton from adding to this
                // list.
                manager.Tick -= handler;
            }
            return statuses;
        }

        [Fact]
        public async Task ConnectsToAListedNodeAndDisconnects()
        {
            Backend.Start();
            Assert.Null(await ServerListTests.Load());
            var data = VPNDataManager.Instance;
            // The free node of the US entry from the list just loaded from the backend.
            VPNNodeModel node = data.dataList[data.IndexOfUS()].FreeNodeToConnect(null);

            // A second round dials the same way: each dial reports once.
            for (int round = 0; round < 2; round++)
            {
                List<VPNConnectStatus> statuses = await Dial(node, VPNConnectStatus.Connected);

                Assert.Equal("Connecting Connected Disconnecting Disconnected", string.Join(" ", statuses));
                Assert.Equal(VPNConnectStatus.Disconnected, VPNConnectManager.Instance.status);
                // No active RAS connection is left, so the dial was really hung up and not only
                // reported as disconnected.
                Assert.Empty(RasConnection.GetActiveConnections());
            }
        }

        [Fact]
        public async Task ADialWithoutCredentialsEndsDisconnected()
        {
            // Empty user name and password, so the dial cannot authenticate.
            var node = new VPNNodeModel { aname = "localhost", username = "", pass = "" };

            List<VPNConnectStatus> statuses = await Dial(node, VPNConnectStatus.Disconnected);

            Assert.DoesNotContain(VPNConnectStatus.Connected, statuses);
            Assert.Equal(VPNConnectStatus.Disconnected, VPNConnectManager.Instance.status);
        }

        [Fact]
        public void WithoutItsPortListTheTorrentCheckFindsNothing()
        {
            var tool = new FlyTool();
            tool.InitData();
            // InitData alone leaves the tool without its port list, so CheckTorrent has nothing to
            // match.
            Assert.False(tool.CheckTorrent());
        }
    }
}
