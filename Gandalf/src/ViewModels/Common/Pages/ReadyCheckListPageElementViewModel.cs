/*
 * Turns a ready-check list into a navigation gate. BlocksNavigation is true until the list reports
 * IsAllOk, and each OkStateChanged is re-announced through OnBlocksNavigationChanged. The element
 * owns the list: disposing it unsubscribes, disposes the list and clears it, after which
 * navigation stays blocked.
 */
using System;

namespace Gandalf.ViewModels.Common.Pages
{
    public class ReadyCheckListPageElementViewModel : PageElementViewModel
    {
        /// <summary>
        /// The argument must be non-null, because it is subscribed to right away.
        /// </summary>
        public ReadyCheckListPageElementViewModel(ReadyCheckListViewModel ErrorreadyCheck)
        {
            ErrorReadyCheck = ErrorreadyCheck;
            ErrorReadyCheck.OkStateChanged += ReadyCheck_OkStateChanged;
        }

        private void ReadyCheck_OkStateChanged(object sender, EventArgs e)
        {
            OnBlocksNavigationChanged();
        }

        public override bool BlocksNavigation
        {
            get { return (ErrorReadyCheck == null) || !ErrorReadyCheck.IsAllOk; }
            // Assignments are ignored, so the value always comes from the check list.
            set { }
        }

        public ReadyCheckListViewModel ErrorReadyCheck { get; private set; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (ErrorReadyCheck != null)
                {
                    ErrorReadyCheck.OkStateChanged -= ReadyCheck_OkStateChanged;
                    ErrorReadyCheck.Dispose();
                    ErrorReadyCheck = null;
                }
            }
        }
    }
}
