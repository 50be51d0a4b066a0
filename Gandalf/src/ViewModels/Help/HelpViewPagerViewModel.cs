/*
 * Shows one help group full screen. Init fetches its arguments by id from the shared
 * HelpViewModelStateManager, takes the help group from them, and builds a dark header that uses
 * the group's header text as its title. It also adds a close button that closes this view model.
 * The footer is the group's own, so the group's CreateFooter must have run before FooterVM is
 * read.
 */
using System;
using System.Linq;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Gandalf.ROS;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Resources;

namespace Gandalf.ViewModels.Help
{
    public class HelpViewPagerViewModel : MvxViewModel
    {
        private HelpViewModelInitArguments InitArguments;

        public FrameBackground Background { get; } = new FrameBackground();

        public HelpViewPagerViewModel()
        {
            CloseViewCommand = new MvxCommand(() => Close(this));
        }

        public void Init(Guid id)
        {
            HelpViewModelStateManager stateManager = Mvx.GetSingleton<HelpViewModelStateManager>();

            // The id must already be registered in the state manager before navigation; this view
            // only reads the entry.
            InitArguments = stateManager[id];

            Group = InitArguments.HelpGroup;

            HeaderVM = HeaderViewModelFactory.CreateHeader(Group.Header.Text,
                ColorStyles.Dark);
            HeaderVM.AddButton(string.Empty, CloseViewCommand, Alignment.Right);
            // The button was added with empty text; setting the icon name on the header's first
            // button gives it the close icon.
            HeaderVM.ButtonList.FirstOrDefault().Icon.IconName = "icon_close_m";

        }


        private void GoBack()
        {
            Close(this);
        }

        public IMvxCommand CloseViewCommand { get; private set; }

        public HelpGroupsViewModel Group { get; set; }

        public FooterViewModel FooterVM => Group.FooterViewModel;

        public HeaderViewModel HeaderVM { get; private set; }
    }
}
