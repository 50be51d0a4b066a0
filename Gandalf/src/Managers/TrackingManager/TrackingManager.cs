/*
 * Turns user tracking on only when the stored analytics setting is true and the app runs in a
 * device. It reports mix-in status to MixInTracker whenever the combined mix-in state of the live
 * hearing system's instruments flips. A MixInState change on any instrument rescans all of them,
 * and only a change in the combined result is reported.
 */
using System.ComponentModel;
using System.Linq;
using Model;
using Persistence;
using Common.Tracking;
using Gandalf.Managers.CallManager;
using Common;

namespace Gandalf.Managers.TrackingManager
{
	public class TrackingManager : ITrackingManager
	{
		private readonly IHearingModel _hearingModel;
		private readonly IProgramManager _programManager;
		private readonly ICallManager _callManager;
		private readonly IPersistenceManager _persistenceManager;
		private const string Zero = "0";
		private bool isMixinActive;

		private bool IsMixinActive
		{
			get { return isMixinActive; }
			set
			{
				// Repeated rescans with the same outcome report nothing, so only real transitions
				// reach the tracker.
				if (value == isMixinActive) return;

				isMixinActive = value;
				// Sends the current environment, program index and call state along with the new
				// status.
				MixInTracker.MixInStatusChanged(_programManager.GetCurrentSelectedEnvironmentID(),
					(uint)_programManager.GetCurrentSelectedProgramIndex(),
					_callManager.IsInCall,
					isMixinActive);
			}
		}

		public TrackingManager(IHearingModel hearingModel,
			IProgramManager programManager,
			ICallManager callManager,
			IPersistenceManager persistenceManager)
		{
			_hearingModel = hearingModel;
			_programManager = programManager;
			_callManager = callManager;
			_persistenceManager = persistenceManager;

			Setup();
		}

		private void Setup()
		{
			TrackHelper.IsUserTrackingEnabled = _persistenceManager.GetUserSettingAsBool("settings.cloud.isAnalyticsAvaliable") && _hearingModel.RunningInDevice;
			// Only instruments present in the live system at construction are observed.
			AttachToHearingInstrumentsChanges(_hearingModel.LiveHearingSystem);
		}

		private void HiPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var hi = sender as IHearingInstrument;

			if (e.PropertyName == nameof(IHearingInstrument.MixInState))
			{
					var hisOn = _hearingModel.LiveHearingSystem.HearingInstruments;
					foreach (IHearingInstrument h in hisOn)
					{
						// The rescan is true when any instrument is non-zero; for example, left 0
						// and right 2 gives true, and the rescan stops at the first non-zero one.
						if (h.MixInState != 0)
						{
							IsMixinActive = true;
							return;
						}
					}

					IsMixinActive = false;
			}
		}

		private void AttachToHearingInstrumentsChanges(IHearingSystem newHearingSystem)
		{
			newHearingSystem.HearingInstruments.ToList().ForEach(hi => hi.PropertyChanged += HiPropertyChanged);
		}
	}
}
