/*
 * Startup rule that asks for consent again. The constructor stores the first-start UTC time once
 * and subscribes to cloud availability changes, so the check can also run outside startup. IsMatch
 * needs cloud use enabled, a stored consent state of ReAsk, no cloud availability, fewer than two
 * declines, and more than a day since first start. Execute requests consent and re-registers the
 * app, and any exception makes it return false.
 */
using System;
using System.Threading.Tasks;
using Model;
using Model.Consent;
using Persistence;
using System.Globalization;
using Gandalf.ViewModels;
using Cloud;

namespace Gandalf.Managers.StartupManager.Rules
{
    public class ConsentRule : IRule
    {
        private readonly IPersistenceManager PersistenceManager;
        private readonly IConsentManager ConsentManager;
        private readonly CloudManager CloudManager;

        /// <summary>
        /// Refreshed from settings on every IsMatch read; Failure is only the initial value.
        /// </summary>
        private ConsentState _consentState = ConsentState.Failure;
        private TimeSpan Interval { get; set; } = TimeSpan.FromDays(1);
        private const string CurrentUtcStartTimeKey = "Gandalf.Consent.ConsentRule.CurrentUtcStartTimeKey";

        public ConsentRule(IPersistenceManager persistenceManager, IConsentManager consentManager, CloudManager cloudManager)
        {
            PersistenceManager = persistenceManager;
            ConsentManager = consentManager;
            CloudManager = cloudManager;
            Initialize();
        }

        public bool ShowInDemoMode => false;
        public bool IsMatch
        {
            get
            {
                if (!HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.CloudDisabled)
                {
                    _consentState = (ConsentState)PersistenceManager.GetUserSettingAsInt("settings.consent.lastknownconsentstate");

                    if (_consentState != ConsentState.ReAsk)
                    {
                        return false;
                    }

                    // Example: with first start stored at 10:00 UTC, the grace period ends after
                    // 10:00 UTC the next day. Decline counts of 0 or 1 pass the check; 2 or more
                    // fail it.
                    if (CloudManager.CloudAvailability == CloudAvailabilityInfo.None && CurrentNumCount < 2 && GracePeriodHasExpired(DateTime.UtcNow))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool Continue => false;

        public async Task<bool> Execute()
        {
            try
            {
                await ConsentManager.RequestConsentAsync(ConsentState.ReAsk);
                await CloudManager.RegisterAppAsync(CloudManager.CurrentRegistrationInfo);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }


        private void Initialize()
        {
            InitUtcOnFirstStart();
            // The handler re-reads IsMatch on each availability change, so Execute can run after
            // startup too. This class never removes the subscription.
            CloudManager.CloudAvailabilityChanged += async (s, args) => { if(IsMatch) await Execute(); };
        }

        private void InitUtcOnFirstStart()
        {
            // Writes only when no start time is stored, so later launches keep the first value.
            if (UtcStartTime == DateTime.MinValue)
            {
                // Stored with the invariant culture so the parse below reads it back the same way
                // whatever the device culture is.
                PersistenceManager.SetUserSetting(CurrentUtcStartTimeKey, DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
            }
        }

        private int CurrentNumCount => PersistenceManager.GetUserSettingAsInt("settings.consent.numberofdeclines");

        private DateTime UtcStartTime
        {
            get
            {
                var utcStartTime = PersistenceManager.GetUserSettingAsString(CurrentUtcStartTimeKey);
                // A missing value maps to DateTime.MinValue, which InitUtcOnFirstStart treats as
                // the first start.
                return string.IsNullOrEmpty(utcStartTime) ? DateTime.MinValue : DateTime.Parse(utcStartTime, CultureInfo.InvariantCulture);
            }
        }

        private bool GracePeriodHasExpired(DateTime currentUtcTime)
        {
            return currentUtcTime > UtcStartTime + Interval;
        }
    }
}
