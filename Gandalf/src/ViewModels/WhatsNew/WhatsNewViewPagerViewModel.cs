/*
 * Hosts the what's-new pager: its header close button and CloseViewCommand both lead to
 * CloseParentView, and Init loads the items from the use case and builds their footer. Init must
 * run before FooterVM is read, since FooterVM reads through WhatsNewItems.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.ViewModels.WhatsNew
{
    public class WhatsNewViewPagerViewModel : MvxViewModel
    {
        public FrameBackground Background { get; } = new FrameBackground();

        public WhatsNewViewPagerViewModel(IGetWhatsNewUseCase getWhatsNewUseCase)
        {
            GetWhatsNewUseCase = getWhatsNewUseCase;

            HeaderVM = HeaderViewModelFactory.CreateHeader(Strings.MoreHelpSubmenuWhatsNewLabel, ColorStyles.Dark);
            HeaderVM.AddCloseButton(CloseParentView);
            CloseViewCommand = new MvxCommand(CloseParentView);
        }

        private readonly IGetWhatsNewUseCase GetWhatsNewUseCase;
        private bool _shownAsPartOfEntryFlow = false;

        public void Init(bool shownAsPartOfEntryFlow = false)
        {
            _shownAsPartOfEntryFlow = shownAsPartOfEntryFlow;
            WhatsNewItems = new WhatsNewItemsViewModel(GetWhatsNewUseCase.Execute());
            WhatsNewItems.FooterViewModel = WhatsNewItems.CreateFooter();
            WhatsNewItems.CloseAction = CloseParentView;
        }

        public WhatsNewItemsViewModel WhatsNewItems { get; set; }
        public IMvxCommand CloseViewCommand { get; private set; }
        public FooterViewModel FooterVM { get => WhatsNewItems.FooterViewModel; }

        public void CloseParentView()
        {
            // Within the entry flow, closing goes through a presentation hint whose callback asks
            // the startup manager to show the next view if required; otherwise the view model
            // simply closes.
            if (_shownAsPartOfEntryFlow)
            {
                ChangePresentation(new Gandalf.EntryFlowClosePresentationHint(this, () => Mvx.GetSingleton<Managers.IStartupManager>().ShowNextViewIfRequired()));
            }
            else
                Close(this);
        }

        public HeaderViewModel HeaderVM { get; private set; }

    }
}
