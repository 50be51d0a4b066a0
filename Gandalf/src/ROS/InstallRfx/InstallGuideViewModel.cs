/*
 * Shows the setup instructions for installing a remote fitting as one step of a wizard. The
 * constructor attaches the wizard status to the navigation flow manager, resets the wizard to its
 * first step and adds a continue button that leads to PleaseStayViewModel. Init keeps the launch
 * arguments, and just before navigation their RFX id, item type and install action are copied into
 * StateData for the pages that follow. CreateItemsAsync builds a single billboard whose texts
 * depend on how many instruments are paired and whether any of them supports charging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Tracking;
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Model;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.ROS.InstallRfx {
    [NavigationFlow(true)]
    public class InstallGuideViewModel : RfxPageViewModel {
        private PageViewModelInitArguments args;

        public InstallGuideViewModel() {
            // The `as` cast gives null unless the registered manager is an
            // AutoNavigationFlowManager, and the next line would then throw.
            var navflowMgr = Mvx.GetSingleton<INavigationFlowManager>() as AutoNavigationFlowManager;
            // The handler is static, so removing it before adding it keeps a single subscription
            // even when this page is constructed many times.
            navflowMgr.CurrentStepChanged -= WizardStatusViewModel.OnCurrentStepChanged;
            navflowMgr.CurrentStepChanged += WizardStatusViewModel.OnCurrentStepChanged;
            navflowMgr.StartListeningToViewModelChanges(this.GetType());
            WizardStatusViewModel.ShowView = true;
            WizardStatusViewModel.CurrentStep = 0;

            ToolbarButtonViewModel button = this.CreateDynamicStartButton(() => typeof(PleaseStayViewModel));
            button.Label.Text = Strings.ROSRftDetailsContinueButton;
            this.Footer.AddButton(button);
            NavigationTracker.Navigation("ApplyRemoteFittingsInstallGuide");
        }

        /// <summary>
        /// NavigationWillOccur reads the stored arguments, so Init must run before any navigation
        /// away from this page.
        /// </summary>
        public override void Init(PageViewModelInitArguments args) {
            base.Init(args);
            this.args = args;
        }

        protected override void NavigationWillOccur() {
            // When StateData is missing, the problem is only traced and nothing is copied.
            if(this.StateData != null) {
                this.StateData.RfxId = this.args.RfxId;
                this.StateData.ItemType = this.args.ItemType;
                this.StateData.Action = this.args.InstallAction;
            } else {
                MvvmCross.Binding.MvxBindingTrace.Trace(MvvmCross.Platform.Platform.MvxTraceLevel.Error, "StateData is null in StateData!");
            }
            
        }

        protected override System.Threading.Tasks.Task<PageElementViewModel[]> CreateItemsAsync() {
            // Result blocks the calling thread until the hearing model singleton is available.
            IHearingModel hearingModel = Singleton.Get<IHearingModel>().Result;
            IReadOnlyList<IHearingInstrument> aidList = hearingModel.CurrentHearingSystem.GetPairedHearingInstruments();
            // Zero or one paired instrument counts as a single aid. For example, a count of 1
            // selects the "Single" strings, while 2 selects the plural ones.
            bool isSingleAid = aidList.Count < 2;

            // One rechargeable instrument is enough to choose the charged-battery texts. For
            // example, a rechargeable left aid and a disposable-battery right aid give
            // ROSInstallNewFittingPlaceChargedBatteries.
            string batteryType = aidList.Any(x => x.BatteryChargingSupported) ?
                    isSingleAid  ? Strings.ROSInstallNewFittingPlaceChargedBatteriesSingle : Strings.ROSInstallNewFittingPlaceChargedBatteries
                    : isSingleAid  ? Strings.ROSInstallNewFittingPlaceFreshBatteriesSingle : Strings.ROSInstallNewFittingPlaceFreshBatteries;

            this.BillboardViewModel = BillboardViewModel.CreateDefault(
                                                                       Strings.RemoteOptimizationRFXInstallationInstructionsTitleInstructionSteps,
                                                                       isSingleAid ? Strings.ROSInstallNewFittingPlaceSingle : Strings.ROSInstallNewFittingPlace,
                                                                       "place_near_mobile",
                                                                       batteryType
                                                                      );

            return System.Threading.Tasks.Task.FromResult(new PageElementViewModel[] { this.BillboardViewModel });
        }
        protected override string LeaveView() {
            return "RFTInstallGuide1";
        }

        public BillboardViewModel BillboardViewModel {
            get;
            set;
        }


    }
}
