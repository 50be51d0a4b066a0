/*
 * Collects the user's name, email and phone number for the entry flow and decides the nudging
 * setup. Init shows a Continue button, loads the stored nudging status into ABTesting and records
 * that the user-tracking step was reached. When the Next event arrives, it writes the nudging
 * level, status and (when enabled) a timestamp according to ABTesting, then flushes the settings.
 */
using Gandalf.Services;
using Gandalf.ViewModels.Common;
using Model;
using System.Globalization;
using System;
using Persistence;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowTrackingUserDetails : EntryFlowViewModel
    {
        string firstName = "";
        string lastName = "";
        string phoneNumber = "";
        string email = "";
        bool abtesting = false;
        private IPersistenceManager persistenceManager;

        /// <summary>
        /// The Continue button and header are set up before the await, so persistenceManager stays
        /// null until the await completes. A missing stored nudging status is treated as false.
        /// </summary>
        public async void Init()
        {
            ValidateContinue();
            SetupHeaderAndFooter();
            persistenceManager = await global::Common.Singleton.Get<IPersistenceManager>();
            bool? nudgeStatus = persistenceManager.GetUserSettingAsBoolNullable("settings.nudging.status");
            ABTesting = nudgeStatus == null ? false : nudgeStatus.Value;
            persistenceManager.SetUserSetting("settings.entry.flow.usertracking", true);
        }

        void ValidateContinue()
        {
            // Adds Continue only when the list is empty, so repeated calls from the setters never
            // duplicate it. The field contents are not checked.
            if (Buttons.Count == 0)
            {
                Buttons.Add(CreateContinueButton(Alignment.Right));
            }
        }

        /// <summary>
        /// ValidateContinue runs only when SetProperty reports a change; PhoneNumber and ABTesting
        /// never trigger it.
        /// </summary>
        public string FirstName { get { return firstName; } set { if (SetProperty(ref firstName, value, "FirstName")) ValidateContinue(); } }

        public string LastName { get { return lastName; } set { if (SetProperty(ref lastName, value, "LastName")) ValidateContinue(); } }

        public string Email
        {
            get
            {
                return email;
            }

            set
            {
                if (SetProperty(ref email, value, "Email")) ValidateContinue();
            }
        }

        public string PhoneNumber { get { return phoneNumber; }  set { SetProperty(ref phoneNumber, value, "PhoneNumber"); } }

        public bool ABTesting { get { return abtesting; } set { SetProperty(ref abtesting, value, "ABTesting"); } }

        internal override void OnEvent(FlowEventEnum evnt)
        {
            // The base handling runs first. Settings are written only for the Next event, and a
            // null or different event writes nothing.
            base.OnEvent(evnt);
            var eventEnum = evnt as EntryFlowEventEnum;
            if (eventEnum != null ? eventEnum == EntryFlowEventEnum.Next : false)
            {
                if (abtesting)
                {
                    // Enabled nudging stores level 2 and a UTC timestamp in invariant format;
                    // disabled nudging stores level -1 and no timestamp.
                    persistenceManager.SetUserSetting("settings.nudging.level", 2);
                    persistenceManager.SetUserSetting("settings.nudging.status", true);
                    persistenceManager.SetUserSetting("settings.nudging.time.stamp", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    persistenceManager.SetUserSetting("settings.nudging.level", -1);
                    persistenceManager.SetUserSetting("settings.nudging.status", false);
                }
                persistenceManager.FlushUserSettings();
            }
        }

        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = "Welcome";
            WizardStatus.ShowView = false;

            // The footer shares the Buttons collection, so the Continue button added by
            // ValidateContinue appears in it.
            Footer = new FooterViewModel
            {
                FillColor = SharedThemeManager.LightTheme.PageStyle.FillColor,
                BorderColor = SharedThemeManager.LightTheme.PageStyle.BorderColor,
                ButtonList = this.Buttons
            };

            base.SetupHeaderAndFooter();
        }
    }
}
