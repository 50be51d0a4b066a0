/*
 * Dialog view model type with no members beyond DialogViewModel's.
 */
using Gandalf.ViewModels;

namespace Gandalf.ROS.Common
{
    public class BondedDeviceDialogViewModel : DialogViewModel
    {
    }
}
