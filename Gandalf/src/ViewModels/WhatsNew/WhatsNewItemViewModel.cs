/*
 * Empty view model for one what's-new item.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.WhatsNew
{
    public class WhatsNewItemViewModel : MvxViewModel
    {
        public WhatsNewItemViewModel() { }
    }
}
