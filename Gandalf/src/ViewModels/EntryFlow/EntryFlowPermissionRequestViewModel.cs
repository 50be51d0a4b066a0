/*
 * Drives the entry-flow screen that asks for location permission and moves the state machine on
 * once it is granted. OnInit sets the header, builds the toolbar buttons and creates the
 * explanation command. The left button always leads to the demo exit, and the right one either
 * raises ShowRequestPermission or, when requests are disabled, GoToSettings; the platform view is
 * expected to subscribe to both events. OnResume checks the permission again after returning to
 * the screen and either fires Next or rebuilds the buttons for the current permission state.
 */
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;
using System;
using System.Collections.Generic;

namespace Gandalf.ViewModels.EntryFlow
{
    
    public class EntryFlowPermissionRequestViewModel : EntryFlowViewModel
    {
        readonly IPermissionManager _permissionManager;
        public event Action ShowRequestPermission;
        public event Action GoToSettings;
        public EntryFlowPermissionRequestViewModel()
        {
            // Resolved once from the MvvmCross container, so every check below asks the same
            // registered permission manager.
            _permissionManager = Mvx.GetSingleton<IPermissionManager>();
            
        }

        /// <summary>
        /// Each of these expression-bodied properties builds a new view model on every read, so a
        /// binding that reads one twice gets two separate instances.
        /// </summary>
        public LabelViewModel TitleLabelModel => new LabelViewModel() {Text = Strings.GCLocationPermissionTitle.ToUpper(), FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered };
        public IconViewModel HiImage => new IconViewModel() { IconName = "location_permissions"};
        public IconViewModel BottomImage => new IconViewModel() { IconName = "menu_about_s", NormalColor = SharedThemeManager.LightTheme.Brand};
        public LabelViewModel DescribtionLabelModel => new LabelViewModel() {Text = Strings.GCLocationPermissionBody, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered };
        public IMvxCommand ShowExplanationCommand { get; set; }

        /// <summary>
        /// Needs OnInit to have run first, because ConfigureButtons replaces the buttons it
        /// created.
        /// </summary>
        public void OnResume()      
        {
            // If permission was granted, for example in system settings, the flow advances with
            // Next and the buttons are left as they are.
            if (_permissionManager.LocationPermissionIsGranted)
                StateMachine.HandleEvent(EntryFlowEventEnum.Next, this);
            else
                ConfigureButtons();
        }

        protected override void OnInit()
        {
            SetupHeaderAndFooter();
            ConfigureButtons();
            ShowExplanationCommand = new MvxCommand(OnShowExplanationCommand);
        }

        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Strings.GCTitle;
            WizardStatus.CurrentStep = 0;
        }

        private void ConfigureButtons()
        {
            // Clearing first keeps the list at exactly two entries, even when OnResume calls this
            // again.
            Buttons.Clear();
            Buttons.Add(CreateExitToDemoButton(Alignment.Left));
            // The right button depends on whether the request can still be shown: if it is
            // disabled, the user is sent to settings instead of being asked.
            Buttons.Add(_permissionManager.LocationPermissionRequestIsDisabled ? CreateGoToSettingsButton(Alignment.Right) : CreateAllowButton(Alignment.Right));
        }
        private void OnShowExplanationCommand()
        {
            MvxCommand cancelCommand = new MvxCommand(() => 
            {
            });
            // The dialog has a single OK button; its command has an empty body, so pressing it
            // runs no extra work.
            var buttons = new List<DialogButtonViewModel>()
            {
                DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonOK, cancelCommand, true),
            };
            DialogViewModel.ShowDialog(Strings.GCLocationPermissionTitle, Strings.GCLocationPermissionInfoBody, buttons);
        }
        private ToolbarButtonViewModel CreateExitToDemoButton(Alignment alignment)
        {
            
            // All three buttons pass the same Ok event, and their actions differ.
            return CreateButton(
                EntryFlowEventEnum.Ok,
                Strings.GCLocationPermissionExitButtonLabel,
                alignment, 
                withArrow: false, action: SetUserDialog
                );
        }
        private ToolbarButtonViewModel CreateAllowButton(Alignment alignment)
        {
            // Passing the event here hands over the handlers subscribed at this moment, or null if
            // there are none, so later subscribers are only seen after ConfigureButtons runs
            // again.
            return CreateButton(
                EntryFlowEventEnum.Ok,
                Strings.GCLocationPermissionAllowButtonLabel,
                alignment, 
                withArrow: false, action: ShowRequestPermission                
                );
        }
        private ToolbarButtonViewModel CreateGoToSettingsButton(Alignment alignment)
        {
            return CreateButton(
                EntryFlowEventEnum.Ok,
                Strings.EntryFlowPairingPrepareBody2Step3IOS,
                alignment,
                withArrow: false, action: GoToSettings
                );
        }
        protected override void ShowBluetoothMessage()
        {
        }
    }
}
