/*
 * Holds the menu groups and turns a tap on an item into navigation, a command run or a dialog.
 * HandleTap finds the item by group and item index, while MenuItemClick passes the item itself to
 * OnMenuItemClick after CanClickItem checks UserDisabled. Both paths run the same ordered checks:
 * special destination types first, then CommandMenuItemViewModel commands, then the fitting rating
 * screen. Anything left goes to a generic ShowViewModel with the item's ParameterValues.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Gandalf.Consent.ViewModels;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.FittingRating;
using Gandalf.ViewModels.Nudging;

namespace Gandalf
{
    public class MenuViewModel : MvxViewModel
    {
        private bool showInGroups;
        private ObservableCollection<MenuItemGroupViewModel> groups = new ObservableCollection<MenuItemGroupViewModel>();
        public bool ShowInGroups
        {
            get { return showInGroups; }
            set
            {
                if (!Equals(value, showInGroups))
                {
                    showInGroups = value;
                    RaisePropertyChanged(() => ShowInGroups);
                }
            }
        }

        public ObservableCollection<MenuItemGroupViewModel> Groups
        {
            get { return groups; }
            set
            {
                if (!Equals(value, groups))
                {
                    groups = value;
                    RaisePropertyChanged(() => Groups);
                }
            }
        }

        public MvxCommand<MenuItemViewModel> MenuItemClick { get; set; }

        public MenuViewModel()
        {
            MenuItemClick = new MvxCommand<MenuItemViewModel>(OnMenuItemClick, CanClickItem);
        }

        public virtual void HandleTap(int groupIndex, int itemIndex)
        {
            // Both indices go straight into the collections, so an index outside Groups or the
            // group's Items throws ArgumentOutOfRangeException.
            var group = Groups[groupIndex];
            var item = group.Items[itemIndex];
            // Items with no destination type stop here, including shortcut and command items.
            // Those items therefore need a non-null DestinationViewModelType to reach their checks
            // below.
            if (item.DestinationViewModelType == null) return;

            // Tracking only; control continues to the generic navigation at the end.
            if (item.DestinationViewModelType == typeof(Gandalf.ViewModels.Terms.TermsViewModel))
                Common.Tracking.TermsAndConditionTracker.EnterFrom("FromMenu");

            if (item.DestinationViewModelType == typeof(NudgingArchiveViewModel))
            {
                // Expects ParameterValues to be a PersonalViewModel. After SetupHandler, the
                // generic ShowViewModel at the end still navigates with that same object.
                var viewModel = item.ParameterValues as PersonalViewModel;
                viewModel.SetupHandler();
            }

            if (item is ViewModels.More.ShortcutViewModel)
            {
                (item as ViewModels.More.ShortcutViewModel)?.SelectedCommand?.Execute();
                return;
            }

            if (item.DestinationViewModelType == typeof(ConsentDetailsViewModel))
            {
                // The tapped item's index within its group becomes the consent page's Item.
                ShowViewModel<ConsentDetailsViewModel>(new ConsentPageViewModelInitArguments { Item = itemIndex });
                return;
            }

            if (item is CommandMenuItemViewModel)
            {
                var commandItem = item as CommandMenuItemViewModel;
                // Commands get a null parameter; an AbstractCommand turns that into default(T) as
                // its model.
                if (commandItem.Command.CanExecute(null))
                    commandItem.Command.Execute(null);
                return;
            }
            else if (item.DestinationViewModelType == typeof(FittingRatingParentViewModel))
            {
                ShowViewModel<FittingRatingParentViewModel>(new FittingRatingParentViewModel.Source { Caller = "Menu" });
            }
            else
                ShowViewModel(item.DestinationViewModelType, item.ParameterValues);
        }

        /// <summary>
        /// Serves as MenuItemClick's can-execute check: an item is clickable unless the user
        /// disabled it.
        /// </summary>
        private bool CanClickItem(MenuItemViewModel item)
        {
            return !item.UserDisabled;
        }

        private void OnMenuItemClick(MenuItemViewModel item)
        {
            // An item with neither a destination type nor parameters is ignored. An item with only
            // ParameterValues passes and goes on to the checks below.
            if (item == null || (item.DestinationViewModelType == null && item.ParameterValues == null)) return;

            if (item.DestinationViewModelType == typeof(Gandalf.ViewModels.Nudging.NudgingArchiveViewModel))
            {
                var viewModel = item.ParameterValues as PersonalViewModel;
                viewModel.SetupHandler();
            }

            if (item.DestinationViewModelType == typeof(ConsentDetailsViewModel))
            {
                // Without an index, the position is recovered by matching Text: the first group
                // holding an item with that text, then the first such item in it. For example, if
                // the groups hold "A","B" and "C","B", clicking either "B" gives index 1 from the
                // first group. With no match at all, the page opens at 0.
                MenuItemGroupViewModel group = groups.FirstOrDefault(g => g.Items.Any(menuItem => menuItem.Text == item.Text));
                MenuSimpleItemViewModel clickedItem = group?.Items.FirstOrDefault(g => g.Text == item.Text);
                int? itemIndex = group?.Items.IndexOf(clickedItem);
                ShowViewModel<ConsentDetailsViewModel>(new ConsentPageViewModelInitArguments { Item = itemIndex ?? 0 });
                return;
            }

            if (item.DestinationViewModelType == typeof(BondedDeviceDialogViewModel))
            {
                var ignoreButton = DialogViewModelInitArguments.CreateDefaultButton(
                    Resources.Strings.ErrorGettingConnectedIgnoreButtonText,
                    new MvxCommand(CloseDialog), true);
                var settingsButton = DialogViewModelInitArguments.CreateDefaultButton(
                    Resources.Strings.ErrorGettingGoToSettingsButtonText,
                    new MvxCommand(OpenBluetoothSettings), true);
                string title = Resources.Strings.ErrorGettingConnectedBluetoothAlreadyConnectedTitle;
                string msg = Resources.Strings.ErrorGettingConnectedBluetoothAlreadyConnectedBody;
                // This branch returns, so the item does not go on to the command or
                // navigation steps below.
                DialogViewModel.ShowDialog(title, msg, new[] { ignoreButton, settingsButton });
                return;
            }

            if (item is CommandMenuItemViewModel)
            {
                var commandItem = item as CommandMenuItemViewModel;
                if (commandItem.Command.CanExecute(null))
                    commandItem.Command.Execute(null);
            }
            else if (item.DestinationViewModelType == typeof(FittingRatingParentViewModel))
            {
                // Passes a Source with Caller "Menu" instead of the item's ParameterValues.
                ShowViewModel<FittingRatingParentViewModel>(new FittingRatingParentViewModel.Source { Caller = "Menu" });
            }
            else
                ShowViewModel(item.DestinationViewModelType, item.ParameterValues);
        }

        private void CloseDialog() { }

        private void OpenBluetoothSettings()
        {
            // Resolves the registered IDeviceBondedHandler from the Mvx container on each call and
            // asks it to show the bonded-device information.
            IDeviceBondedHandler handler = Mvx.GetSingleton<IDeviceBondedHandler>();
            handler.ShowDeviceBondedInfo();
        }
    }
}
