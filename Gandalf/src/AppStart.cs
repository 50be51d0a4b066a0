/*
 * On app start, asks the startup manager singleton to show the next view if one is required.
 */
using Gandalf.Managers;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Gandalf
{
    public class AppStart : MvxNavigatingObject, IMvxAppStart
    {
        public void Start(object hint = null)
        {
            Mvx.GetSingleton<IStartupManager>().ShowNextViewIfRequired();
        }
    }
}
