/*
 * Tests how VPNDataManager keeps its counters and timestamps in LocalStore: the start count, when
 * to ask for a review, and when to hide the later button. Restarts are played out in fresh
 * application domains, whose singletons start empty and load the store file again. The other tests
 * reset the in-memory store of this domain by reflection and set values directly. Times are
 * counted in whole hours since 1970, so days are written as multiples of 24.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DrariLio.Managers;
using WinCoreLib.Core.Store;
using Windows.Storage;
using Xunit;

namespace VPNProxy.Tests
{
    public class LocalStoreTests
    {
        /// <summary>
        /// Runs one start of the program in a fresh application domain, which reads the store from its file,
        /// and gives back what the start put under "result".
        /// </summary>
        private static object StartTheProgram(CrossAppDomainDelegate start)
        {
            // Sharing the current setup lets the new domain load the same assemblies, while its
            // static fields, and so both singletons, start from nothing.
            AppDomain program = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The delegate runs inside the new domain; its answer comes back through the
                // domain's data slot, because statics do not cross domains.
                program.DoCallBack(start);
                return program.GetData("result");
            }
            finally
            {
                // Unloading in finally drops the domain even when the start throws.
                AppDomain.Unload(program);
            }
        }

        private static void CountAStart()
        {
            VPNDataManager.Instance.appStartTimesAdd();
            // Convert.ToInt64 accepts whichever integer type the store holds for the count.
            AppDomain.CurrentDomain.SetData("result", Convert.ToInt64(LocalStore.Instance.GetObject("app_start_time")));
        }

        [Fact]
        public void TheStartCountGoesOnAcrossRestarts()
        {
            long first = (long)StartTheProgram(CountAStart);
            // Whatever count the file held before, the second start sees one more, so the first
            // start's count reached the file.
            Assert.Equal(first + 1, (long)StartTheProgram(CountAStart));

            // A file cut short by an interrupted write starts the store empty.
            File.WriteAllText(Path.Combine(ApplicationData.Current.LocalFolder.Path, "app_local_data.dat"), "{\"app_start_time\":4,\"vpn_li");
            // The truncated JSON still holds 4, but the start reports 1, not 5: the unreadable
            // file leaves the store empty and one start is counted on top.
            Assert.Equal(1L, (long)StartTheProgram(CountAStart));
        }

        private static void AskForTheLaterButton()
        {
            AppDomain.CurrentDomain.SetData("result", VPNDataManager.Instance.appNeedHideLaterButton());
        }

        [Fact]
        public void TheCachedAppInfoHidesTheLaterButtonAfterARestart()
        {
            LocalStore store = EmptyStore();
            VPNDataManager.Instance.appFirstStart();
            // With disablelaterbuttonafter at 0 days, the button is due to hide as soon as a first
            // start is recorded.
            store.SetObject("app_node_choose_info", "{\"pingweight\": 2, \"countweight\": 5, \"reviewafter\": 3, \"disablelaterbuttonafter\": 0}");
            // AsyncFile is called before the restart so the new domain can find the first start
            // and the app info in the file.
            store.AsyncFile();
            Assert.True((bool)StartTheProgram(AskForTheLaterButton));
        }

        private static long HoursNow()
        {
            // Both ends are taken in local time; backdating a value by n days subtracts n * 24
            // from this.
            return (long)(DateTime.Now.ToLocalTime() - new DateTime(1970, 1, 1).ToLocalTime()).TotalHours;
        }

        /// <summary>
        /// An empty store, as at a first start; values set below are Int32, as a restart reads them back.
        /// </summary>
        private static LocalStore EmptyStore()
        {
            // Replaces the private map with a new dictionary, so values left by earlier tests in
            // this domain are gone; the file is not touched.
            typeof(LocalStore).GetField("map", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(LocalStore.Instance, new Dictionary<string, object>());
            return LocalStore.Instance;
        }

        [Fact]
        public void TheReviewIsAskedAfterEnoughStartsAndNotTooOften()
        {
            var manager = VPNDataManager.Instance;
            // A review is asked after 3 starts and then at most once in 7 days.
            manager.appNodeChooseInfo.reviewAfterStartTimes = 3;
            manager.appNodeChooseInfo.showReviewAfter = 7;
            LocalStore store = EmptyStore();

            // Counting through an empty store, then 2 and 3 starts: only 3 reaches
            // reviewAfterStartTimes.
            Assert.False(manager.appNeedShowReview());
            store.SetObject("app_start_time", 2);
            Assert.False(manager.appNeedShowReview());
            store.SetObject("app_start_time", 3);
            Assert.True(manager.appNeedShowReview());

            manager.setReviewLastShow();
            Assert.False(manager.appNeedShowReview());
            // Shown 144 hours ago is under 7 days and still too recent; 168 hours below reaches
            // the 7 days.
            store.SetObject("app_review_last_show", (int)(HoursNow() - 6 * 24));
            Assert.False(manager.appNeedShowReview());
            store.SetObject("app_review_last_show", (int)(HoursNow() - 7 * 24));
            Assert.True(manager.appNeedShowReview());

            // Once the user has reviewed, the prompt is not asked again, whatever the times.
            manager.setUserReviewed();
            Assert.False(manager.appNeedShowReview());
        }

        [Fact]
        public void TheLaterButtonGoesThatManyDaysAfterTheFirstStart()
        {
            var manager = VPNDataManager.Instance;
            LocalStore store = EmptyStore();
            manager.appNodeChooseInfo.disablelaterbuttonafter = 2;
            // Without a recorded first start, nothing is hidden.
            Assert.False(manager.appNeedHideLaterButton());

            manager.appFirstStart();
            Assert.False(manager.appNeedHideLaterButton());
            // Backdating the first start by 48 hours reaches the 2 days set above.
            store.SetObject("app_first_start_time", (int)(HoursNow() - 2 * 24));
            Assert.True(manager.appNeedHideLaterButton());

            // A later start keeps the first one.
            manager.appFirstStart();
            Assert.True(manager.appNeedHideLaterButton());

            // A negative day count turns the hiding off even though the 2 days have passed.
            manager.appNodeChooseInfo.disablelaterbuttonafter = -1;
            Assert.False(manager.appNeedHideLaterButton());
        }
    }
}
