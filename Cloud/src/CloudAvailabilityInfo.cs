/*
 * Models whether the two cloud services flagged as RFU and ROS are available, plus an optional
 * hidden flag, through six shared preset instances that Get looks up by the two availability
 * flags. A static constructor blocks until the persistence manager singleton is ready. The
 * instance methods use that manager to persist the analytics choice and the latest consent as user
 * settings.
 */
using Newtonsoft.Json;
using System.Linq;

namespace Cloud
{
    public class CloudAvailabilityInfo
    {
		/// <summary>
		/// Filled once by the static constructor and shared by every instance for its persistence
		/// calls.
		/// </summary>
		private static Persistence.IPersistenceManager _persistenceManager;

		public static readonly CloudAvailabilityInfo None = new CloudAvailabilityInfo{ IsRfuAvailable = false, IsRosAvailable = false };
		public static readonly CloudAvailabilityInfo RfuOnly = new CloudAvailabilityInfo { IsRfuAvailable = true, IsRosAvailable = false, IsHidden = false };
		public static readonly CloudAvailabilityInfo RosOnly = new CloudAvailabilityInfo { IsRfuAvailable = false, IsRosAvailable = true, IsHidden = false};
		public static readonly CloudAvailabilityInfo All = new CloudAvailabilityInfo { IsRfuAvailable = true, IsRosAvailable = true, IsHidden = false};
		public static readonly CloudAvailabilityInfo Unknown = new CloudAvailabilityInfo { IsRfuAvailable = null, IsRosAvailable = null, IsHidden = null };
		public static readonly CloudAvailabilityInfo Hidden = new CloudAvailabilityInfo { IsRfuAvailable = false, IsRosAvailable = false, IsHidden = true };

		/// <summary>
		/// Search order for Get, so when two presets share the same flags, the earlier one here
		/// wins.
		/// </summary>
		private static readonly CloudAvailabilityInfo[] instances = new CloudAvailabilityInfo[] { None, RfuOnly, RosOnly, All, Unknown, Hidden };

		/// <summary>
		/// The static field initializers, including the presets, run before this body, which blocks
		/// on Wait until the persistence manager task completes.
		/// </summary>
		static CloudAvailabilityInfo()
		{
			var persistenceTask = Common.Singleton.Get<Persistence.IPersistenceManager>();
			persistenceTask.Wait();
			_persistenceManager = persistenceTask.Result;
		}

		public CloudAvailabilityInfo()
		{

		}

		/// <summary>
		/// IsHidden stays null here, unlike the presets built with explicit values.
		/// </summary>
		public CloudAvailabilityInfo(bool isRfuAvailable, bool isRosAvailable)
		{
			this.IsRfuAvailable = isRfuAvailable;
			this.IsRosAvailable = isRosAvailable;
		}

		public static CloudAvailabilityInfo Get(bool? isRfuAvailable, bool? isRosAvailable)
		{
			// Only the two availability flags are compared, never IsHidden: Get(false, false)
			// returns None rather than Hidden, Get(null, null) returns Unknown, and a mix such as
			// (true, null) matches nothing and returns null.
			var instance = instances.FirstOrDefault(x => x.IsRfuAvailable == isRfuAvailable && x.IsRosAvailable == isRosAvailable);
			return instance;
		}

		public bool? IsRosAvailable { get; private set; }

        public bool? IsRfuAvailable { get; private set; }

		public Model.Consent.ConsentResult ConsentResult { get; private set; }

		public bool? IsHidden { get; private set; }

		public void SetAnalyticsAvailability(bool isAnalyticsAvailable)
		{
			_persistenceManager.SetUserSetting("settings.cloud.isAnalyticsAvaliable", isAnalyticsAvailable);
			// Besides persisting the choice, this flips the global tracking switch at once.
			Common.Tracking.TrackHelper.IsUserTrackingEnabled = isAnalyticsAvailable;
		}

		public void SetLastUserConsent(Model.Consent.ConsentResult consentResult)
		{
			// When this instance is a shared preset from Get, the new value is seen by every
			// holder of that preset; it is also stored as the enum's int value.
			ConsentResult = consentResult;
			_persistenceManager.SetUserSetting("settings.cloud.latestUserConsent", (int)consentResult);
		}

		/// <summary>
		/// A null flag counts as unavailable here.
		/// </summary>
		public bool CanLogData { get => IsRosAvailable == true || IsRfuAvailable == true; }
	}
}
