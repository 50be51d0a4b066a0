/*
 * Gives the ROS pages one shared access point to the RFT, RSR, RSR-request and RFU caches. Each
 * getter returns the demo instance or the live instance, depending on DemoModeHelper.IsInDemoMode
 * at the moment of access, and each cache is built lazily on first use. The static constructor
 * waits for the CloudManager and hearing model, then subscribes to hearing-system configuration
 * and fitting changes. Those changes wipe the live RFT and RSR caches unless an RFT is being
 * applied between BeginApplyRft and EndApplyRft.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cloud;
using Common;
using Gandalf.Classes;
using Gandalf.ROS.RFU;
using Gandalf.ROS.RSR;
using Model;
using MvvmCross.Platform;
using ReSound.XPlatform.Common;

namespace Gandalf.ROS.Common
{
    public static class ROSCacheHelper
    {
        const string DebugPrefix = "#### ROSCacheHelper: ";

        /// <summary>
        /// Live and demo caches live in separate lazies, so switching demo mode swaps the whole
        /// instance rather than its contents.
        /// </summary>
        private static readonly Lazy<RftCache> rftCacheLazy = new Lazy<RftCache>(() => new RftCache());
        private static readonly Lazy<RsrCache> rsrCacheLazy = new Lazy<RsrCache>(() => new RsrCache());
        private static readonly Lazy<Gandalf.ROS.RSR.RsrRequestCache> rsrRequestsCacheLazy = new Lazy<Gandalf.ROS.RSR.RsrRequestCache>(() => new Gandalf.ROS.RSR.RsrRequestCache());
        private static readonly Lazy<Gandalf.ROS.RFU.RfuCache> rfuCacheLazy = new Lazy<Gandalf.ROS.RFU.RfuCache>(() => new Gandalf.ROS.RFU.RfuCache());

        private static readonly Lazy<RftCache> demoRftCacheLazy = new Lazy<RftCache>(() => new DemoRftCache());
        private static readonly Lazy<RsrCache> demoRsrCacheLazy = new Lazy<RsrCache>(() => new DemoRsrCache());
        private static readonly Lazy<Gandalf.ROS.RSR.RsrRequestCache> demoRsrRequestCacheLazy = new Lazy<Gandalf.ROS.RSR.RsrRequestCache>(() => new DemoRsrRequestCache());
        private static readonly Lazy<Gandalf.ROS.RFU.RfuCache> demoRfuCacheLazy = new Lazy<Gandalf.ROS.RFU.RfuCache>(() => new DemoRfuCache());

        static readonly IFileSystemAdapter fileSysAdapter;
        /// <summary>
        /// Returns true when either the RFx flow manager or the RFU cache has work in progress. If
        /// resolving or reading either source fails, that source counts as not ongoing and the
        /// exception does not propagate.
        /// </summary>
        internal static bool HasOngoingInstallations()
        {
            var rftIsOngoing = false;
            try
            {
                var rftSingleton = Mvx.GetSingleton<RfxFlowManager>();
                rftIsOngoing = rftSingleton.HasOngoingInstallations;
            }
            catch (Exception) { }

            var rfuIsOngoing = false;

            try
            {
                rfuIsOngoing = RfuCache.StartedFlows.Any();
            } catch (Exception) { }


            return rftIsOngoing || rfuIsOngoing;
        }

        /// <summary>
        /// Runs once, on first use of the class, and waits synchronously on the singleton tasks. If
        /// no IFileSystemAdapter singleton can be resolved, the stub adapter is used instead.
        /// </summary>
        static ROSCacheHelper()
        {
            var task = Singleton.Get<CloudManager>();
            task.Wait();
            CloudManager = task.Result;

            try
            {
                fileSysAdapter = Mvx.GetSingleton<IFileSystemAdapter>();
            }
            catch (Exception)
            {
                fileSysAdapter = new DummyFileSystemAdapter();
            }

            IHearingModel model = Singleton.Get<IHearingModel>().Result;
            model.LiveHearingSystem.HearingSystemConfigurationChanged += LiveHearingSystem_HearingSystemConfigurationChanged;
            model.LiveHearingSystem.HearingSystemFittingChanged += LiveHearingSystem_HearingSystemFittingChanged;
        }

        public static RftCache RftCache
        {
            get { return DemoModeHelper.IsInDemoMode ? demoRftCacheLazy.Value : rftCacheLazy.Value; }
        }

        public static RsrCache RsrCache
        {
            get { return DemoModeHelper.IsInDemoMode ? demoRsrCacheLazy.Value : rsrCacheLazy.Value; }
        }

        public static Gandalf.ROS.RSR.RsrRequestCache RsrRequestCache
        {
            get { return DemoModeHelper.IsInDemoMode ? demoRsrRequestCacheLazy.Value : rsrRequestsCacheLazy.Value; }
        }

        public static Gandalf.ROS.RFU.RfuCache RfuCache
        {
            get { return DemoModeHelper.IsInDemoMode ? demoRfuCacheLazy.Value : rfuCacheLazy.Value; }
        }

        internal static CloudManager CloudManager { get; set; }

        private static bool IsApplyingRft { get; set; }

        /// <summary>
        /// The badge value is the number of new closed RSRs with no matching RFT, plus 0 or 1 for
        /// RFTs, because only the first active RFT is checked for IsNew. For example, a new first
        /// RFT and two new closed RSRs, one of them answered by an RFT, give 1 + 1 = 2. The push
        /// counter is reset to zero and both counts are saved together.
        /// </summary>
        public static void UpdateNotificationsCount()
        {
            BadgeManager badgeManager = Mvx.GetSingleton<BadgeManager>();
            string name = "CloudUpdatesAndRequests";
            int count = RftCache.ActiveItems.Take(1).Count(x => x.IsNew);
            int newRsrsWithoutUpdates = 0;
            foreach (RsrViewModel rsr in RsrCache.ActiveItems.Where(x => x.IsNew &&
                                                                    x.RsrData?.Status == RSRStatus.Closed))
            {
                if (!RftCache.HasRftForRsr(rsr)) newRsrsWithoutUpdates++;
            }

            badgeManager.SetCount(count + newRsrsWithoutUpdates, name);

            name = "RftPushCountKey";
            badgeManager.SetCount(0, name);
            
            badgeManager.Save();
        }

        public static void BeginApplyRft()
        {
            IsApplyingRft = true;
        }

        public static void EndApplyRft()
        {
            IsApplyingRft = false;
        }

        /// <summary>
        /// Gets the number of RSR's received in the last 30 days that are not closed
        /// </summary>
        /// <returns>The number of RSR's received in the last 30 days that are not closed</returns>
        public static int GetRsrCount()
        {
            // A request counts when it is not closed and was received on or after this instant
            // minus 30 days, so one received 31 days ago is excluded.
            DateTimeOffset startDate = DateTimeOffset.Now.Subtract(TimeSpan.FromDays(30));
            return RsrCache.Items.Count(x => !x.IsClosed && x.RsrData.ReceivedDate >= startDate);
        }

        /// <summary>
        /// Synchronizes local RSR information with what is in cloud
        /// </summary>
        public async static Task SynchronizeRsrCount()
        {
            CloudManager cm = await Singleton.Get<CloudManager>();
            var rsrData = await cm.GetRSRStatusListAsync();
            // Merges the cloud status list into whichever RSR cache is current, demo or live, and
            // persists it.
            RsrCache.Update(rsrData.Select(x => new RsrViewModel(x)));
            RsrCache.Save();
        }

        private static void LiveHearingSystem_HearingSystemFittingChanged()
        {
            HandleRefittedInstruments();
        }

        private static void LiveHearingSystem_HearingSystemConfigurationChanged(HearingSystemConfiguration hearingSystemConfiguration)
        {
            HandleRefittedInstruments();
        }

        /// <summary>
        /// While an RFT is being applied, the caches are left intact. Otherwise only the live RFT
        /// and RSR caches are cleared and saved, through their lazies, even when demo mode is
        /// active.
        /// </summary>
        private static void HandleRefittedInstruments()
        {
            if (IsApplyingRft)
                return;
            rftCacheLazy.Value.Items.Clear();
            rftCacheLazy.Value.Save();
            rsrCacheLazy.Value.Items.Clear();
            rsrCacheLazy.Value.Save();
        }

    }
}
