/*
 * Turns a single ready check into a navigation gate. BlocksNavigation is true until the check
 * reports IsAllOk, and each OkStateChanged is re-announced through OnBlocksNavigationChanged.
 * Disposing unsubscribes, disposes the check and clears it, leaving navigation blocked.
 */
using System;

namespace Gandalf.ViewModels.Common.Pages
{
    public class ReadyCheckPageElementViewModel : PageElementViewModel
    {
        public ReadyCheckPageElementViewModel(ReadyCheckViewModel readyCheck)
        {
            // A null argument is replaced by a new ReadyCheckViewModel(null), so the subscription
            // below always has a target.
            ReadyCheck = readyCheck ??new ReadyCheckViewModel(null);
            ReadyCheck.OkStateChanged += ReadyCheck_OkStateChanged;
        }

        private void ReadyCheck_OkStateChanged(object sender, EventArgs e)
        {
            OnBlocksNavigationChanged();
        }

        public override bool BlocksNavigation
        {
            get { return (ReadyCheck == null) || !ReadyCheck.IsAllOk; }
            // Assignments are ignored, so the value always comes from the ready check.
            set { }
        }

        public ReadyCheckViewModel ReadyCheck { get; private set; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (ReadyCheck != null)
                {
                    ReadyCheck.OkStateChanged -= ReadyCheck_OkStateChanged;
                    ReadyCheck.Dispose();
                    ReadyCheck = null;
                }
            }
        }
    }
}
