/*
 * Decides whether the bonding state of the live hearing system's connected instruments is
 * acceptable. Demo mode, running off Droid, or having no connected instruments counts as correct.
 * Otherwise, at least one connected instrument must either be on a platform that is exempt from
 * the check or not be both connected and unbonded.
 */
using System.Linq;
using Model;

namespace Gandalf.Managers.BondManager
{
	public class BondManager : IBondManager
	{
        private readonly IHearingModel HearingModel;
        private readonly IHearingSystem LiveHearingSystem;

        public BondManager(IHearingModel hearingModel)
        {
            HearingModel = hearingModel;
            // The live system is read once here, and the checks below use this stored reference.
            LiveHearingSystem = hearingModel.LiveHearingSystem;
        }

        /// <summary>
        /// Any is used, so a single passing instrument makes the whole state correct.
        /// </summary>
        public bool IsBondStateCorrect() =>
            HearingModel.DemoMode || !HearingModel.RunningOnDroid
            ? true
            : LiveHearingSystem.GetConnectedHearingInstruments().Count == 0
                ? true
                : LiveHearingSystem.GetConnectedHearingInstruments().Any(IsHIBondedStateCorrect);

        private bool IsHIBondedStateCorrect(IHearingInstrument hi)
        {
            var hearingInstrumentInfo = hi.Info;
            if (DoesHiPlatformDictateBondedConnection(hearingInstrumentInfo))
                return true;

            // An instrument fails only when it is Connected and its LLBondState is Unbonded.
            return !(hi.State == HearingInstrumentState.Connected && hi.LLBondState == HILLBondState.Unbonded);
        }

        /// <summary>
        /// Info with both IsP4 and IsP5 set returns true. Otherwise, IsP6 or IsD1 returns false,
        /// which makes the bond check apply, and every other platform returns true.
        /// </summary>
        private bool DoesHiPlatformDictateBondedConnection(HearingInstrumentInfo info)
        {
            if (info.IsP4 && info.IsP5)
            {
                return true;
            }
            else if (info.IsP6)
            {
                return false;
            }
            else if (info.IsD1)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
