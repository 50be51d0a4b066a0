/*
 * Shows the screen for hearing systems this app cannot serve, and picks its message, icon and one
 * action button from how the connection manager has classified the system. The constructor creates
 * the image model and resolves the shared IEntryFlowInterface service. OnInit later uses that
 * service both to choose a branch and to run the button actions. The branches only change the icon
 * name on the existing image model, so OnInit raises the change notification for the image once at
 * the end.
 */
using System;
using Model;
using BLE;
using Plugin.DeviceInfo;
using MvvmCross.Platform;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowCompatabilityViewModel : EntryFlowViewModel
    {
        #region Member variables

        /// <summary>
        /// Resolved once in the constructor. OnInit uses it to test whether the other app can be
        /// opened, and the button actions call it to open or download that app.
        /// </summary>
        IEntryFlowInterface settings;

        #endregion Member variables

        #region View bindable Property

        /// <summary>
        /// Builds a new label model on every read, so each binding read gets fresh upper-cased
        /// header text.
        /// </summary>
        public LabelViewModel TitleLabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.CompatibilityHeader1.ToUpper(),
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered
                };
            }
        }

        public IconViewModel CompatabilityImage
        {
            get; set;
        }

        #endregion

        public EntryFlowCompatabilityViewModel() {
            // Created with an empty colour and no icon name. OnInit fills in IconName later.
            CompatabilityImage = new IconViewModel
            {
                NormalColor = PelnoDor.Empty
            };

            settings = Mvx.GetSingleton<IEntryFlowInterface>();
        }

        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Resources.Strings.GCTitle;
            WizardStatus.CurrentStep = 2;
        }

        protected override void OnInit()
        {
            // A system discarded during the scan overview is treated the same as one only
            // supported by the other app.
            if (PairingFlowScanOverviewViewModel.WasDiscardedForP4P5 || this.ConnectionManager.HearingSystemDescriptor.HearingSystemSupportedStatus == HearingSystemSupportedStatus.OnlySupportedByOtherApp)
            {
                // If the other app can be opened, the button opens it; otherwise the button leads
                // to a download.
                if (settings.CanOpenApp())
                {
                    UpdateStatusText(Resources.Strings.GCErrorMsgNotCompatible2);
                    CompatabilityImage.IconName = "connected_app_l";
                    Buttons.Add(this.CreateOpenButton(Alignment.Center, Resources.Strings.CompatibilityButtonOpen, null, () => { settings.OpenApp();} ));
                }
                else
                {
                    // Android users get their own body text; every other platform gets the generic
                    // not-compatible message.
                    var preText = CrossDeviceInfo.Current.Platform == Plugin.DeviceInfo.Abstractions.Platform.Android ? Resources.Strings.CompatibilityBody2Android : Resources.Strings.GCErrorMsgNotCompatible1;
                    UpdateStatusText(preText);
                    CompatabilityImage.IconName = "connected_app_l";
                    Buttons.Add(this.CreateOpenButton(Alignment.Center, Resources.Strings.CompatibilityButtonDirectMe, null, () => { settings.DownloadApp(); } ));
                }
            }
            else if (this.ConnectionManager.HearingSystemDescriptor.HearingSystemSupportedStatus == HearingSystemSupportedStatus.NotSupported)
            {
                UpdateStatusText(Resources.Strings.GCErrorMsgNotCompatible3);
                CompatabilityImage.IconName = "connected_logo_l";

                Buttons.Add(CreateEnableDemoButton(Alignment.Center));
            }
            else
            {
                // Any status other than those two, for example a supported system, ends up here.
                // The message carries both the supported status and the discover idle status.
                throw new Exception("Not supposed to end here, as there is on Bilbo or 'Not supported' possibilities " + this.ConnectionManager.HearingSystemDescriptor.HearingSystemSupportedStatus + ", " + this.ConnectionManager.DiscoverIdleStatus);
            }

            // Needed because assigning IconName on the existing object does not notify the view
            // that CompatabilityImage changed.
            RaisePropertyChanged(() => CompatabilityImage);
        }

    }
}
