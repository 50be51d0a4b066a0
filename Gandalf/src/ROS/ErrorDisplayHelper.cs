/*
 * Chooses connection-error texts and per-side status colours for the hearing instruments paired in
 * the current hearing system. The constructor fetches the hearing model once and fixes
 * IsBinauralSystem there, and the message properties use it to pick the binaural or the
 * single-instrument string. Per-side states are looked up afresh on every read.
 */
using System.Collections.Generic;
using System.Linq;

using Gandalf.ViewModels.Common.Pages;

using Model;

namespace Gandalf.ROS
{
    public class ErrorDisplayHelper
    {
        private IHearingModel hm;

        public ErrorDisplayHelper()
        {
            hm = global::Common.Singleton.Get<IHearingModel>().Result;
            // More than one paired instrument counts as binaural, while 0 or 1 gives the
            // single-instrument texts.
            IsBinauralSystem = hm.CurrentHearingSystem.GetPairedHearingInstruments().Count > 1;
        }

        public HearingInstrumentState LeftState => GetState(HearingInstrumentSide.Left);
        public HearingInstrumentState RightState => GetState(HearingInstrumentSide.Right);

        public IEnumerable<HearingInstrumentSide> Sides
        {
            get
            {
                yield return HearingInstrumentSide.Left;
                yield return HearingInstrumentSide.Right;
            }
        }

        public bool IsBinauralSystem { get; }

        public string InstallationFailedPleaseRestart => IsBinauralSystem ? Resources.Strings.ROSRftInstallationFailedPleaseRestartHiBody : Resources.Strings.ROSRftInstallationFailedPleaseRestartHiBodySingle;

        public string InstallationFailedPleaseRestartHiAndTryLaterMessage => IsBinauralSystem ? Resources.Strings.ROSRftInstallationFailedPleaseRestartHiAndTryLaterBody : Resources.Strings.ROSRftInstallationFailedPleaseRestartHiAndTryLaterBodySingle;

        public string InstallationFailedAndRestoredMessage => IsBinauralSystem ? Resources.Strings.ROSRftInstallationFailedAndRestoredMessageLabel : Resources.Strings.ROSRftInstallationFailedAndRestoredMessageLabelSingle;
        public string CancelRfuInstallationMessage => IsBinauralSystem ? Resources.Strings.RFUInstallationErrorAbortNotificationBody : Resources.Strings.RFUInstallationErrorAbortNotificationBodySingle;

        /// <summary>
        /// For each side, pushes its state and an optional colour into vm. A forcedState replaces
        /// only the states of sides in use: with Left Paired, Right NotUsed and a forcedState
        /// given, Left shows the forced state and Right stays NotUsed. With useAutoColor false the
        /// colour is null.
        /// </summary>
        public void UpdateProgressDisplay(ConnectionProgressViewModel vm, HearingInstrumentState? forcedState = null, bool useAutoColor = true)
        {
            foreach (var side in Sides)
            {
                HearingInstrumentState state = GetState(side);
                if (state != HearingInstrumentState.NotUsed && forcedState != null)
                    state = forcedState.Value;
                vm.UpdateDisplay(side, state, useAutoColor ? ColorForConnectionState(state) : null);
            }
        }

        private HearingInstrumentState GetState(HearingInstrumentSide side)
        {
            // Takes the first paired instrument on that side; with none, the side reads as
            // NotUsed.
            var hi = hm.CurrentHearingSystem.GetPairedHearingInstruments().FirstOrDefault(x => x.Side == side);
            return hi?.State ?? HearingInstrumentState.NotUsed;
        }

        private PelnoDor? ColorForConnectionState(HearingInstrumentState state)
        {
            // Every state except Paired, NotUsed included, gets the alert colour, and Paired gets
            // none.
            return state != HearingInstrumentState.Paired ? SharedThemeManager.LightTheme.Alert : (PelnoDor?)null;
        }
    }
}
