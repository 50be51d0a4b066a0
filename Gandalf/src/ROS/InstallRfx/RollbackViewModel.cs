/*
 * Lists the rollback options for the connected HI pair, using rollback info from RftCache. When no
 * available entry has a rollback package, only the dispenser version can be restored. In that case
 * the page starts a new flow state and adds a continue button that opens the install guide.
 * Otherwise it shows a package element for the chosen entry. In demo mode every cached entry is
 * shown, and the dispenser-only path is skipped.
 */
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using Resources;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Gandalf.ROS.InstallRfx
{
    public class RollbackViewModel : RfxPageViewModel
    {
        public RollbackViewModel()
        {
            // Hides the wizard status view on this page.
            WizardStatusViewModel.ShowView = false;
        }

        protected override void OnInitComplete()
        {
            base.OnInitComplete();

            Title = CreateTitle(Strings.RFTRestoreTitle);
        }

        protected override void OnItemsCreated()
        {
            base.OnItemsCreated();

            RftRollBackInfo[] infos = AvailableRollbackInfos.ToArray();

            // Dispenser-only case: outside demo mode, with at least one entry, and none of them
            // carrying a rollback package.
            if (!IsInDemoMode &&
                infos.Length != 0 &&
                infos.All(x => x.RollbackPackage == null))
            {
                var args = new PageViewModelInitArguments
                {
                    RfxId = infos[0].RftId,
                    ItemType = HIUpdateItemType.RFT,
                    InstallAction = PageViewModelAction.RollBackDispenser
                };

                // A fresh flow id starts new state data for this restore, and this page is
                // recorded as the flow's launcher. The flow id is then copied into the arguments
                // so the install guide continues the same flow.
                StateData = StateDataManager.StartNew(System.Guid.NewGuid());
                StateData.LauncherParent = this;
                StateData.ItemType = HIUpdateItemType.RFT;
                StateData.RfxId = args.RfxId;
                StateData.Action = args.InstallAction;

                args.FlowId = StateData.Id;

                // GetByRftId throws if the first entry's RFT id is not in the cache or appears
                // more than once.
                HIUpdateItemViewModel item = RftCache.GetByRftId(args.RfxId);
                StateData.InstallData = RftInstallationData.Create(item);

                var button = CreateButton(new SimplePageButtonCommand(a => ShowViewModel<InstallGuideViewModel>(args), a => true),
                                          CreateAlternateButtonLabel(Strings.ROSRollbackContinueButtonLabel),
                                          null,
                                          ToolbarButtonType.Standard,
                                          Alignment.Center,
                                          Alignment.Left);

                Footer.AddButton(button);
            }

        }

        private IEnumerable<RftRollBackInfo> AvailableRollbackInfos
        {
            get
            {
                // Demo mode has no registration to filter by, so every cached rollback entry is
                // offered.
                if (IsInDemoMode)
                {
                    foreach (var rollbackInfo in RftCache.RollbackInfos)
                    {
                        yield return rollbackInfo;
                    }
                }
                else
                {
                    //filter out only those items, that correspond to current hearing instrument pair
                    var currentHiids = CloudManager.CurrentRegistrationInfo.HearingInstrumentInfos.Select(x => x.HIIDAsString).ToArray();

                    foreach (var x in RftCache.RollbackInfos)
                    {
                        // Keeps an entry only when its HIID belongs to one of the instruments in
                        // the current registration.
                        if (currentHiids.Contains(x.HIID))
                            yield return x;
                    }
                }
            }
        }

        protected override async Task<ViewModels.Common.Pages.PageElementViewModel[]> CreateItemsAsync()
        {
            var messageElement = MessagePageElementViewModel.CreateHeaderMessageWithText(Strings.ROSRollbackMessageLabel);

            // The list is rebuilt on each read, so this array and the one in OnItemsCreated are
            // filtered separately.
            var infos = AvailableRollbackInfos.ToArray();

            // Prefers an entry that has a rollback package and falls back to the first entry. For
            // example, with [A without a package, B with one], B is chosen.
            RftRollBackInfo info = infos.FirstOrDefault(x => x.RollbackPackage != null);

            if (info == null && infos.Length != 0)
                info = infos[0];

            // When the chosen entry has no rollback package, the dispenser-only text replaces the
            // default message.
            if (info != null && info.RollbackPackage == null)
            {
                messageElement.Message.Text = Strings.ROSRollbackDispenserOnlyMessageLabel;
            }
            

            List<PageElementViewModel> result = new List<PageElementViewModel>
                {
                    MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                    MessagePageElementViewModel.CreateHeaderWithText(Strings.ROSRollbackTitleLabel),
                    messageElement,
                    MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty)
                };

            if (info != null)
            {
                // Outside demo mode, package elements appear only when a rollback package exists.
                // In demo mode, a dispenser package is shown even when there is no rollback
                // package.
                if (IsInDemoMode || info.RollbackPackage != null)
                {
                    if (info.RollbackPackage != null)
                    {
                        result.Add(new UpdatesAndRequests.UpdateAndRequestPageElementViewModel(info.RollbackPackage, info.RftId, StateDataManager, this));
                    }

                    if (info.DispenserPackage != null)
                    {
                        result.Add(new UpdatesAndRequests.UpdateAndRequestPageElementViewModel(info.DispenserPackage, info.RftId, StateDataManager, this));
                    }
                }
            }

            return await Task.FromResult<PageElementViewModel[]>(result.ToArray());
        }

        protected override string LeaveView()
        {
            return "RollBackPreviousRFTPackageInstallation";
        }
    }
}
