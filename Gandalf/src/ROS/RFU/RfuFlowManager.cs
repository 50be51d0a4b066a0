/*
 * Tracks firmware-update flows by Id, starting from whatever the persistent cache holds. After an
 * interrupted install it marks where recovery should begin and opens the resume page. It also asks
 * the firmware manager for the mode of each paired hearing instrument and reports the worst one.
 */
namespace Gandalf.ROS.RFU
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Common;
    using Gandalf.Classes;
    using MvvmCross.Core.ViewModels;
    using MvvmCross.Platform;
    using Model;
    using ViewModels;

    public class RfuFlowManager : NavigationStateManager<Guid, RfuFlow>
    {
        private const string DebugPrefix = "#### RfuFlowManager: ";

        public RfuFlowManager()
        {
            // Seeds the manager from the cache, keyed by each flow's Id, and skips this when the
            // cache has no items.
            if (ROSCacheHelper.RfuCache.Items != null)
                AddRange(ROSCacheHelper.RfuCache.Items.Select(x =>
                    new KeyValuePair<Guid, RfuFlow>(x.Id, x)));
        }

        public void HandleAbortedInstallation()
        {
            // Reads the cache directly, not this manager's entries, and takes only the first
            // started flow.
            var rfuFlow = Gandalf.ROS.Common.ROSCacheHelper.RfuCache.StartedFlows.FirstOrDefault();
            if (rfuFlow != null)
            {
                // Recovery begins at the package that was current when installation stopped.
                rfuFlow.RecoveryStartIndex = rfuFlow.CurrentPackageIndex;
                NavigationHelper.ShowViewModel<RfuResumeViewModel>(new PageViewModelInitArguments
                {
                    FlowId = rfuFlow.Id
                });
            }
        }

        /// <summary>
        /// The declaration order defines severity for the &lt; comparison below: NotFound is worst,
        /// then DFU mode, then normal mode.
        /// </summary>
        private enum OrderedHiMode
        {
            NotFound,
            FoundInDfuMode,
            FoundInNormalMode
        }
        /// <summary>
        /// Starts from the best mode and keeps the lowest one seen. For example, if one instrument
        /// is normal and the other is in DFU mode, the result is DFU mode. Any instrument that is
        /// not found returns NotFound at once, without querying the rest. With no paired
        /// instruments, the result is normal mode.
        /// </summary>
        public async Task<FirmwareUpdateManagerHIMode> GetWorstHiModeForPairedHearingInstruments()
        {
            var fwMgr = Mvx.GetSingleton<IFirmwareUpdateManager>();
            var hm = Mvx.GetSingleton<IHearingModel>();

            OrderedHiMode mode = OrderedHiMode.FoundInNormalMode;
            // ToArray takes a snapshot of the paired list before the awaits inside the loop.
            foreach (IHearingInstrument hi in hm.LiveHearingSystem.GetPairedHearingInstruments().ToArray())
            {
                OrderedHiMode tmpMode = AsOrderedHiMode(await fwMgr.GetFirmwareUpdateHIModeAsync(hi.Info.HIID, true));
                if (tmpMode == OrderedHiMode.NotFound)
                    return AsUnorderedHiMode(tmpMode);

                if (tmpMode < mode)
                    mode = tmpMode;
            }

            return AsUnorderedHiMode(mode);
        }

        private OrderedHiMode AsOrderedHiMode(FirmwareUpdateManagerHIMode original)
        {
            switch (original)
            {
                case FirmwareUpdateManagerHIMode.HIFoundInDFUMode:
                    return OrderedHiMode.FoundInDfuMode;
                case FirmwareUpdateManagerHIMode.HIFoundInNormalMode:
                    return OrderedHiMode.FoundInNormalMode;
                case FirmwareUpdateManagerHIMode.HINotFound:
                    return OrderedHiMode.NotFound;
                default:
                    // Any mode value without a mapping throws instead of being ranked.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private FirmwareUpdateManagerHIMode AsUnorderedHiMode(OrderedHiMode original)
        {
            switch (original)
            {
                case OrderedHiMode.NotFound:
                    return FirmwareUpdateManagerHIMode.HINotFound;
                case OrderedHiMode.FoundInDfuMode:
                    return FirmwareUpdateManagerHIMode.HIFoundInDFUMode;
                case OrderedHiMode.FoundInNormalMode:
                    return FirmwareUpdateManagerHIMode.HIFoundInNormalMode;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
