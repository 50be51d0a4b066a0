/*
 * Dialog helper for rollback. One method offers a rollback through a yes/no dialog that opens the
 * rollback page. Another checks whether any registered hearing instrument has a rollback available
 * in the local cache. Both depend on the cloud manager, which every constructor call fetches into
 * static storage.
 */
namespace Gandalf.ROS
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Cloud;
    using global::Common;
    using MvvmCross.Core.ViewModels;
    using Resources;
    using Classes;
    using ROS.Common;
    using ViewModels;
    using ROS.InstallRfx;

    public class ROSDialogViewModel : MvxViewModel
    {
        /// <summary>
        /// Static, so the value fetched by the most recent constructor call is shared by all
        /// instances.
        /// </summary>
        protected static CloudManager CloudManager { get; private set; }
        public ROSDialogViewModel()
        {
            try
            {
                // Result blocks until the singleton task finishes. Any failure leaves the manager
                // null, and CheckIfAnyRfxAvailable then returns false.
                CloudManager = Singleton.Get<CloudManager>().Result;
            }
            catch (Exception)
            {
                CloudManager = null;
            }
        }

        public void StartRollback()
        {
            MvxCommand rfuOpenCommand = new MvxCommand(() =>
            {
                ShowViewModel<RollbackViewModel>();
            });

            List<DialogButtonViewModel> actionableButtons = new List<DialogButtonViewModel>();
            // Both buttons close the dialog. Only the bold one also runs the command that opens
            // the rollback page.
            actionableButtons.Add(DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonNoThanks, isCloseButton: true));
            actionableButtons.Add(DialogViewModelInitArguments.CreateBoldButton(Strings.FPROfferRollbackAlertButtonLabelYes, rfuOpenCommand, isCloseButton: true));
            DialogViewModel.ShowDialog(
                Strings.FPROfferRollbackAlertHeader,
                Strings.FPROfferRollbackAlertBody,
                actionableButtons,
                float.NaN,
                DialogPlacement.NotSet,
                null,
                false,
                null,
                false,
                GNOrientation.Horizontal);
        }

        /// <summary>
        /// Returns true if at least one instrument's cached entry is rollback info whose last
        /// fitted Id is set, equals the instrument's current LastFittedId, and has no package
        /// applied yet. For example, a cached Id of 7 against a current Id of 7 with AppliedPackage
        /// None counts as available, while a current Id of 8 does not.
        /// </summary>
        public bool CheckIfAnyRfxAvailable()
        {
            bool anyAvailable = false;
            if (CloudManager != null && CloudManager.CurrentRegistrationInfo != null)
            {
                foreach (HearingInstrumentInfo hiInfo in CloudManager.CurrentRegistrationInfo?.HearingInstrumentInfos ??
                                                         Enumerable.Empty<HearingInstrumentInfo>())
                {
                    RftCache rftCache = ROSCacheHelper.RftCache;
                    // The type pattern skips entries that are missing or of another type, so only
                    // rollback info is compared.
                    if (rftCache[hiInfo.HIIDAsString] is RftRollBackInfo hiRftRollback
                        && hiRftRollback.LastFittedId.HasValue
                        && hiRftRollback.LastFittedId.Value == hiInfo.LastFittedId
                        && hiRftRollback.AppliedPackage == RftRollBackAppliedPackage.None)
                    {
                        anyAvailable = true;
                    }
                }
            }

            return anyAvailable;
        }
    }
}
