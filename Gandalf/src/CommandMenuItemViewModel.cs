/*
 * Menu item carrying an ICommand, which MenuViewModel runs with a null parameter instead of
 * navigating to the destination type.
 */
using System.Windows.Input;

namespace Gandalf
{
    public class CommandMenuItemViewModel : MenuItemViewModel
    {
        public CommandMenuItemViewModel(System.Type destinationViewModelType, ICommand command, object parameterValues = null) : base(destinationViewModelType, parameterValues)
        {
            this.Command = command;
        }

        public ICommand Command { get; }
    }
}
