/*
 * Backs a settings menu made of switch items and navigation items, and keeps the switches in step
 * with user settings, the connection-manager configuration and the hearing model. The constructor
 * subscribes to model, configuration and pairing events. InitMenu must then be called to build the
 * first menu through UpdateMenu, CreateRootMenu and GetGroups. Toggling a switch runs a
 * PropertyChanged handler that assigns one of IsDemoMode, NudgingStatus, FavoritesAutoUpdate or
 * KeepConnection. Their setters write the value back into the switch and persist it. Nudging state
 * lives in several linked user-setting keys that the demo-mode and nudging setters read and
 * rewrite in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.Consent.ViewModels;
using Gandalf.Extensions;
using Gandalf.Nudging;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.EntryFlow;
using Gandalf.ViewModels.More;
using Gandalf.ViewModels.Nudging;
using Gandalf.ViewModels.Terms;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using Resources;
using Gandalf.Managers.StartupManager.Rules;
using Gandalf.Managers;
using Gandalf.Managers.AIAssistantManager;

namespace Gandalf.ViewModels
{
    public class MoreViewModel : MvvmCross.Core.ViewModels.MvxViewModel, INudginStateChangedHandler
    {
        MvxViewModel stateViewModel;
        public MvxViewModel StateViewModel
        {
            get { return stateViewModel; }
            set
            {
                // SetProperty returns true only when the value actually changed, so this registers
                // the view model as the nudging state machine's handler once per new non-null
                // value. The guiding-tips switch handler sets this to itself, and after that
                // StateChanged receives the machine's updates.
                if (SetProperty(ref stateViewModel, value) && stateViewModel != null)
                    nudgingStateMachine.StateChangedHandler = this;
            }
        }

        public MenuItemSwitchViewModel DemoModeSwitch { get; private set; }
        public MenuItemSwitchViewModel GuidingTipsSwitch { get; private set; }
        public MenuItemSwitchViewModel AutoActivateSwitch { get; private set; }
        public MenuItemSwitchViewModel DisconnectInBackgroundSwitch { get; private set; }

        MenuItemGroupViewModel groupApp;
        MenuItemGroupViewModel groupWatch;
        MenuItemGroupViewModel groupGeneral;
        MenuItemGroupViewModel groupInternal;
        MenuItemGroupViewModel groupNewHI;

        IPersistenceManager persistenceManager;
        IHearingModel hearingModel;
        IEntryFlowManager entryFlowManager;
        NudgingStateManager nudgingStateMachine;
        IPairingProvider pairingProvider;
        IAIAssistantManager aiAssistant;
        IConnectionManagerConfiguration cmc;
		DemoModeFeatureAvailibilityRule _demoModeFeatureAvailibilityRule;
		
        /// <summary>
        /// This is a plain field with no change notification, so a new value only takes effect the
        /// next time GetGroups runs.
        /// </summary>
        public bool ShowWatchSettings;
        /// <summary>
        /// Passed into the pair-new-hearing-instrument item built in CreateRootMenu, so tapping
        /// that item runs PairNewHi.
        /// </summary>
        ICommand PairNewHiCommand;

        public MoreViewModel(
            IPersistenceManager persistenceManager,
            IHearingModel hearingModel,
            IEntryFlowManager entryFlowManager,
            NudgingStateManager nudgingStateMachine,
            IPairingProvider pairingProvider,
            IAIAssistantManager aiAssistant)
        {
            this.persistenceManager = persistenceManager;
            this.hearingModel = hearingModel;
            this.entryFlowManager = entryFlowManager;
            this.nudgingStateMachine = nudgingStateMachine;
            this.pairingProvider = pairingProvider;
            this.aiAssistant = aiAssistant;

            // Watching the shared configuration keeps KeepConnection, and through it the
            // background switch, in step when DisconnectWhenGoingToBackground is changed
            // elsewhere.
            cmc = Mvx.GetSingleton<IConnectionManagerConfiguration>();
            cmc.PropertyChanged += ConnectionManagerPropertyChanged;

			_demoModeFeatureAvailibilityRule = Mvx.IocConstruct<DemoModeFeatureAvailibilityRule>();

            hearingModel.PropertyChanged += HearingModelPropertyChanged;
            // A pairing change only re-runs GetGroups over the existing groups, so the switches
            // and their current values survive.
            this.pairingProvider.OnPairingChanged += (sender, e) => RefreshMenu();

            // Assigns the field rather than the property, so no tracking-independent side effects
            // run at construction: no nudging settings are rewritten and the model's demo flag is
            // not written back. The tracking dimension is set explicitly on the next line instead.
            isDemoMode = hearingModel.DemoMode;
            SetTrackingDimension(isDemoMode);

            ToggleDemoModeCommand = new MvxCommand(DoToggleDemoMode);

            Header = HeaderViewModelFactory.CreateHeader(Strings.TabBarMoreTitle, ColorStyles.Light);
            Header.DemoModeViewModel.ForceHidden();

            ShowWatchSettings = false;
            PairNewHiCommand = new MvxCommand(PairNewHi);

            // A change of the current hearing system rebuilds every switch and group from scratch.
            hearingModel.CurrentHearingSystemChanged += (n, o) => UpdateMenu();
        }

        /// <summary>
        /// Until this runs, Menu is the empty MenuViewModel from its field initializer and every
        /// group field is still null.
        /// </summary>
        public void InitMenu()
        {
            DemoModeHelper.IsInDemoModeChanged += (sender, e) => UpdateMenu();
            UpdateMenu();
        }

        /// <summary>
        /// Replaces the switch objects, so a binding must re-read Menu after the raised change to
        /// reach the new switches.
        /// </summary>
        void UpdateMenu()
        {
            menu = CreateRootMenu();
            RaisePropertyChanged(() => Menu);
        }

        MenuViewModel menu = new MenuViewModel();
        public MenuViewModel Menu { get { return menu; } }
        public HeaderViewModel Header { get; set; }
        /// <summary>
        /// This state is only forwarded to OptimizeMFITracker and is not persisted. The setter
        /// reports a change only when the value differs from the last one held here.
        /// </summary>
        bool trackMFISwitch = false;
        public bool TrackMFISwitch
        {
            get{
                return trackMFISwitch;
            }
            set{
                if (value == trackMFISwitch)
                    return;
                trackMFISwitch = value;
                OptimizeMFITracker.OptimizeMFIChanged(value);
            }
        }
        /// <summary>
        /// Each switch takes its initial SelectedValue in its object initializer, before any
        /// handler is attached below. Building a switch therefore never fires its handler.
        /// </summary>
        private MenuViewModel CreateRootMenu()
        {
            DemoModeSwitch =
                        new MenuItemSwitchViewModel(null, false)
                {
                    Text = Strings.MoreApplicationDemoModelText,
                    SwitchViewModel = new SwitchViewModel
                    {
                        Enabled = true,
                        SelectedValue = IsDemoMode
                    }
                };

            GuidingTipsSwitch =
                new MenuItemSwitchViewModel(null, false)
                {
                    Text = Strings.MoreApplicationEnableTipsText,
                    SwitchViewModel = new SwitchViewModel
                    {
                        Enabled = NudgingSwitchEnabled,
                        SelectedValue = NudgingStatus
                    }
                };

            AutoActivateSwitch =
                new MenuItemSwitchViewModel(null, false)
                {
                    Text = Strings.MoreApplicationAutoActiveFavoriteLocationsText,
                    SwitchViewModel = new SwitchViewModel
                    {
                        Enabled = true,
                        SelectedValue = FavoritesAutoUpdate
                    }
                };

            DisconnectInBackgroundSwitch =
                new MenuItemSwitchViewModel(null, false)
                {
                    Text = Strings.MoreApplicationMFiOptimizeLabel,
                    SwitchViewModel = new SwitchViewModel
                    {
                        Enabled = true,
                        SelectedValue = KeepConnection
                    }
                };

            // Turning demo mode on also runs the availability rule when it matches. In both
            // directions the startup manager is asked afterwards whether another view has to be
            // shown.
            DemoModeSwitch.SwitchViewModel.PropertyChanged += (sender, e) =>
            {
                var switchViewModel = sender as SwitchViewModel;
                if (e.PropertyName == "SelectedValue" && switchViewModel != null)
                {
                    IsDemoMode = switchViewModel.SelectedValue;

                    if (IsDemoMode && _demoModeFeatureAvailibilityRule.IsMatch)
                        _demoModeFeatureAvailibilityRule.Execute();

					var startupManager = Mvx.GetSingleton<IStartupManager>();
					startupManager.ShowNextViewIfRequired();
				}
            };

            GuidingTipsSwitch.SwitchViewModel.PropertyChanged += (sender, e) =>
                {
                    var switchViewModel = sender as SwitchViewModel;
                    if (e.PropertyName == "SelectedValue" && switchViewModel != null)
                    {
                        // Only disabling is reported to tracking, and it is tagged as coming from
                        // the menu.
                        if (!switchViewModel.SelectedValue)
                            GuidingTipsTracker.GuidingTips("Menu", "Disable");
                        
                        NudgingStatus = switchViewModel.SelectedValue;
                        // Registers this view model with the nudging state machine through the
                        // StateViewModel setter, so later state changes flow back into
                        // NudgingStatus.
                        StateViewModel = this;
                    }
                };

            AutoActivateSwitch.SwitchViewModel.PropertyChanged += (sender, e) =>
                {
                    var switchViewModel = sender as SwitchViewModel;
                    if (e.PropertyName == "SelectedValue" && switchViewModel != null)
                        FavoritesAutoUpdate = switchViewModel.SelectedValue;
                };

            // Turning the switch off takes effect at once. Turning it on leaves the switch on
            // while a confirmation dialog is shown. Cancel sets KeepConnection to false, and that
            // setter pushes the switch back off. OK stores true and reports the change to tracking
            // through TrackMFISwitch.
            DisconnectInBackgroundSwitch.SwitchViewModel.PropertyChanged += (sender, e) => {
                var switchViewModel = sender as SwitchViewModel;
                if (e.PropertyName == "SelectedValue" && switchViewModel != null)
                {
                    if (!switchViewModel.SelectedValue)
                    {
                        KeepConnection = false;
                        TrackMFISwitch = false;
                    }
                    else
                    {
                        var cancelAction = DialogViewModelInitArguments.CreateDefaultButton(
                            Strings.ResponseOptionsCancelCaption,
                            new MvxCommand(() => KeepConnection = false),
                            true);
                        var okAction = DialogViewModelInitArguments.CreateBoldButton(
                            Strings.ResponseOptionsOKCaption,
                            new MvxCommand(() => 
                                    {
                                        KeepConnection = true;
                                        TrackMFISwitch = true;
                                    }),
                                    
                            true);
                        DialogViewModel.ShowDialog(
                            Strings.MoreApplicationMFiOptimizeNotificationTitle,
                            Strings.MoreApplicationMFiOptimizeNotificationBody,
                            new[] {
                            cancelAction, okAction
                        });


                    }
                }
            };
            /////Menu items setup/////

            groupApp = new MenuItemGroupViewModel
            {
                HeaderText = Strings.MoreMenuTitleApp,
                Items = new ObservableCollection<MenuSimpleItemViewModel>
                {
                    DemoModeSwitch,
                    GuidingTipsSwitch,
                    AutoActivateSwitch,
                }
            };
			
            // The background-disconnect switch is offered only outside demo mode and only when the
            // persistence manager reports no locked-in instrument.
            if (!DemoModeHelper.IsInDemoMode && !persistenceManager.UsesLockedInInstrument() && !groupApp.Items.Contains(DisconnectInBackgroundSwitch))
                groupApp.Items.Add(DisconnectInBackgroundSwitch);

            // The shortcuts entry is appended after the switches only while the assistant reports
            // itself enabled.
            if (aiAssistant.IsEnabled)
            {
                groupApp.Items.Add(new MenuItemBadgeViewModel(typeof(ShortcutsViewModel))
                {
                    Text = Strings.MoreApplicationSiriText,
                    AccessoryType = MenuItemAccessoryType.NavigationArrow
                });
            }
            
            groupWatch = new MenuItemGroupViewModel
            {
                HeaderText = Strings.MoreMenuTitleWatch,
                Items = new ObservableCollection<MenuSimpleItemViewModel>
                {
                    new MenuItemBadgeViewModel(typeof(WatchSettingsViewModel))
                    {
                        Text = Strings.MoreWatchText,
                        AccessoryType = MenuItemAccessoryType.NavigationArrow
                    }
                }
            };

            groupGeneral = new MenuItemGroupViewModel
            {
                HeaderText = Strings.MoreMenuTitleGeneral,
                Items = new ObservableCollection<MenuSimpleItemViewModel>
                {
                    new MenuItemBadgeViewModel(typeof(AboutViewModel))
                    {
                        Text = Strings.MoreGeneralAboutText,
                        AccessoryType = MenuItemAccessoryType.NavigationArrow
                    },
                    new MenuItemBadgeViewModel(typeof(ConsentLegalViewModel))
                    {
                        Text = Strings.MoreGeneralLegalInformationText,
                        AccessoryType = MenuItemAccessoryType.NavigationArrow
                    },
                    new MenuItemBadgeViewModel(typeof(SupportViewModel))
                    {
                        Text = Strings.MoreGeneralSupportText,
                        AccessoryType = MenuItemAccessoryType.NavigationArrow
                    }
                }
            };

            // Built on every rebuild, but GetGroups decides whether it is shown.
            groupInternal = new MenuItemGroupViewModel
            {
                HeaderText = "Internal App Settings",
                Items = new ObservableCollection<MenuSimpleItemViewModel>
                {
                    new MenuItemBadgeViewModel(typeof(CloudSettingsViewModel))
                    {
                        Text = "Configure",
                    }
                }
            };

            // Its single item runs PairNewHiCommand rather than navigating directly.
            groupNewHI = new MenuItemGroupViewModel
            {
                HeaderText = Strings.ConnectingNewHiParentTitle,
                Items = new ObservableCollection<MenuSimpleItemViewModel>
                {
                    new CommandMenuItemViewModel(typeof(EntryFlowViewModel), PairNewHiCommand)
                    {
                        Text = Strings.ConnectingNewHiButtonLabel,
                        ImageSource = "menu_hearing_aid_s"
                    }
                }
            };

            return GetGroups();
        }

        /// <summary>
        /// Reuses the group fields from the last CreateRootMenu, so it relies on InitMenu having
        /// built them. It changes only which groups are shown and in what order.
        /// </summary>
        public void RefreshMenu()
        {
            menu = GetGroups();
            RaisePropertyChanged(() => Menu);
        }

        /// <summary>
        /// The checks are ordered. Demo mode always hides the item, and a locked-in instrument
        /// always shows it. Otherwise the item shows only when the OS reports no paired hearing
        /// instruments and the configuration uses scanning for discovery. For example, with no OS
        /// pairing and UseScanForDiscovery false, the result is false.
        /// </summary>
        bool ShouldShowPairNewInstruments
        {
            get
            {
                if(DemoModeHelper.IsInDemoMode)
                    return false;

                if (persistenceManager.UsesLockedInInstrument())
                    return true;
                
                var connectionManager = Mvx.GetSingleton<IConnectionManager>();
                if (!connectionManager.AnyHearingInstrumentsPairedAtOSLevel() && cmc.UseScanForDiscovery)
                    return true;


                return false;
            }
        }

        /// <summary>
        /// The resulting group order is: new-instrument group (optional), app, watch (iOS with
        /// ShowWatchSettings set), general, then internal. Internal appears when the helper's cloud
        /// URL differs from the resource default outside demo mode.
        /// </summary>
        MenuViewModel GetGroups()
        {
            var tempMenu = new ObservableCollection<MenuItemGroupViewModel>{
                groupApp
            };

            if (ShouldShowPairNewInstruments)
            {
                tempMenu.Insert(0, groupNewHI);
            }

            if (Plugin.DeviceInfo.CrossDeviceInfo.Current.Platform == Plugin.DeviceInfo.Abstractions.Platform.iOS && ShowWatchSettings)
                tempMenu.Add(groupWatch);

            tempMenu.Add(groupGeneral);

            if (DemoModeHelper.CloudURL != Resources.Settings.CloudUrl && !DemoModeHelper.IsInDemoMode)
                tempMenu.Add(groupInternal);

            var menu = new MenuViewModel
            {
                Groups = tempMenu
            };

            return menu;
        }

        /// <summary>
        /// Besides syncing IsDemoMode, this re-evaluates whether the guiding-tips switch may be
        /// used. NudgingSwitchEnabled depends on demo mode.
        /// </summary>
        void HearingModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if(args.PropertyName == "DemoMode")
            {
                IsDemoMode = hearingModel.DemoMode;
                
                if(GuidingTipsSwitch!=null)
                    GuidingTipsSwitch.SwitchViewModel.Enabled = NudgingSwitchEnabled;
            }
        }

        /// <summary>
        /// Mirrors an external change of the configuration flag into KeepConnection, whose setter
        /// also moves the switch.
        /// </summary>
        void ConnectionManagerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "DisconnectWhenGoingToBackground")
                KeepConnection = cmc.DisconnectWhenGoingToBackground;
        }

        public IMvxCommand ToggleDemoModeCommand { get; set; }

        /// <summary>
        /// Flips the model first and then assigns IsDemoMode from the model, so the nudging
        /// bookkeeping in the setter runs only if the view model's copy differs.
        /// </summary>
        private void DoToggleDemoMode()
        {
            hearingModel.DemoMode = !hearingModel.DemoMode;
            IsDemoMode = hearingModel.DemoMode;
            LaunchEntryFlow();
        }

        private void LaunchEntryFlow()
        {
            // Leaving demo mode with no hearing system configured sends the user into the entry
            // flow.
            if (!IsDemoMode && hearingModel.LiveHearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
                entryFlowManager.LaunchEntryflowCommand.Execute();
        }

        #region DemoModeSwich

        bool isDemoMode;

        /// <summary>
        /// The switch is updated even when the value is unchanged. The remaining work runs only on
        /// a real change.
        /// </summary>
        public bool IsDemoMode
        {
            get { return isDemoMode; }

            set
            {
                if(DemoModeSwitch != null)
                    DemoModeSwitch.SwitchViewModel.SelectedValue = value;
                
                if (isDemoMode != value)
                {
                    SetTrackingDimension(value);
                    isDemoMode = value;
                    hearingModel.DemoMode = isDemoMode;
                    RaisePropertyChanged(() => IsDemoMode);

                    // When nudging is not allowed in demo mode, entering demo mode saves the
                    // current nudging level and turns nudging off. Leaving demo mode restores that
                    // level. The level must be saved before NudgingStatus is set to false, because
                    // that setter overwrites the level with -1. For example, with level 2 on
                    // entry, the value 2 is saved under the demo key and the level becomes -1. On
                    // exit, 2 is written back and nudging is switched on again.
                    if (!persistenceManager.GetUserSettingAsBool("settings.nudging.in.demo.mode"))
                    {
                        if (value)
                        {
                            var currentLevel = (NudgingLevel) persistenceManager.GetUserSettingAsInt("settings.nudging.level");
                            persistenceManager.SetUserSetting("settings.nudging.status.on.demo.mode", (int) currentLevel);
                            NudgingStatus = false;
                        }
                        else
                        {
                            var previousLevel =
                                (NudgingLevel)
                                    persistenceManager.GetUserSettingAsInt("settings.nudging.status.on.demo.mode");
                            persistenceManager.SetUserSetting("settings.nudging.level", (int) previousLevel);
                            NudgingStatus = (previousLevel != NudgingLevel.NoNudgingLevel && !isDemoMode);
                        }
                    }

                    RaisePropertyChanged(() => IsDemoMode);
                    RaisePropertyChanged(() => NudgingSwitchEnabled);
                }
            }
        }
        #endregion
        /// <summary>
        /// True outside demo mode. Inside demo mode it is true only when the in-demo-mode nudging
        /// setting allows it.
        /// </summary>
        public bool NudgingSwitchEnabled
        {
            get
            {
                return !IsDemoMode || persistenceManager.GetUserSettingAsBool("settings.nudging.in.demo.mode");
            }

            // Disallowing nudging while in demo mode also turns nudging off. Every assignment
            // rebuilds the menu, so the guiding-tips switch picks up the new enabled state.
            set
            {
                persistenceManager.SetUserSetting("settings.nudging.in.demo.mode", value);
                if (!value && IsDemoMode)
                    NudgingStatus = value;
                UpdateMenu();
            }
        }

        /// <summary>
        /// A new label is created on every read.
        /// </summary>
        public LabelViewModel NudgeLabelViewModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Strings.MoreApplicationEnableTipsText,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered,
                };
            }
        }

        /// <summary>
        /// Reads the same persisted value as FavoritesAutoUpdate, but exposes it as a nullable and
        /// offers no setter.
        /// </summary>
        public bool? AutoProgramStatus
        {
            get
            {
                return persistenceManager.GetFavoritesAutoUpdate(hearingModel.DemoMode);
            }
        }

        /// <summary>
        /// Both the getter and the setter pass the model's current demo flag to persistence, so
        /// what is read and written depends on whether demo mode is on.
        /// </summary>
        public bool FavoritesAutoUpdate
        {
            get
            {
                return persistenceManager.GetFavoritesAutoUpdate(hearingModel.DemoMode);
            }

            set
            {
                if(AutoActivateSwitch != null)
                    AutoActivateSwitch.SwitchViewModel.SelectedValue = value;
                
                persistenceManager.SetFavoritesAutoUpdate(value, hearingModel.DemoMode);
                RaisePropertyChanged(() => FavoritesAutoUpdate);
            }
        }

        /// <summary>
        /// No local state is kept. The value is read from and written to the shared configuration's
        /// DisconnectWhenGoingToBackground.
        /// </summary>
        public bool KeepConnection
        {
            get
            {
                return cmc.DisconnectWhenGoingToBackground;
            }

            set
            {
                if(DisconnectInBackgroundSwitch != null)
                    DisconnectInBackgroundSwitch.SwitchViewModel.SelectedValue = value;
                
                cmc.DisconnectWhenGoingToBackground = value;
                RaisePropertyChanged(()=> KeepConnection);
            }
        }

        /// <summary>
        /// A missing setting is treated as off and is written as false, so later reads find a
        /// stored value.
        /// </summary>
        public bool NudgingStatus
        {
            get {
                var setting = persistenceManager.GetUserSettingAsBoolNullable("settings.nudging.status");

                if (!setting.HasValue)
                {
                    persistenceManager.SetUserSetting("settings.nudging.status", false);
                    return false;
                }
                
                return setting.Value; 
            }

            set
            {
                if(GuidingTipsSwitch != null)
                    GuidingTipsSwitch.SwitchViewModel.SelectedValue = value;
                // The comparison is against a nullable. A missing setting differs from both true
                // and false, so the first assignment is always persisted.
                var previousSetting = persistenceManager.GetUserSettingAsBoolNullable("settings.nudging.status");

                if (previousSetting != value)
                {
                    persistenceManager.SetUserSetting("settings.nudging.status", value);
                    var currentLevel = (NudgingLevel) persistenceManager.GetUserSettingAsInt("settings.nudging.level");
                    // Turning nudging on when the level is NoNudgingLevel opens the nudging
                    // restart view. Turning it off stores -1 as the level.
                    if (value)
                    {
                        if (currentLevel == NudgingLevel.NoNudgingLevel)
                            ShowViewModel<NudgingRestartViewModel>();
                    }
                    else
                    {
                        persistenceManager.SetUserSetting("settings.nudging.level", -1);
                    }
                }

                RaisePropertyChanged(() => NudgingStatus);
            }
        }

        /// <summary>
        /// Called by the nudging state machine once this view model is registered through
        /// StateViewModel.
        /// </summary>
        public void StateChanged(bool newState)
        {
            NudgingStatus = newState;
        }

        /// <summary>
        /// The Pair button launches the entry flow with true only when its command can execute. The
        /// No button does nothing beyond closing the dialog.
        /// </summary>
        void PairNewHi()
        {
            var pairInstruments = new MvxCommand(() => {
                if (entryFlowManager.LaunchEntryflowCommand.CanExecute())
                    entryFlowManager.LaunchEntryflowCommand.Execute(true);
            });

            var buttonCancel = DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonNo, new MvxCommand(() => { }), true);
            var buttonPair = DialogViewModelInitArguments.CreateDefaultButton(Strings.ConnectingNewHiNotificationPairButtonLabel, pairInstruments, true);


            var buttons = new List<DialogButtonViewModel>() { buttonCancel, buttonPair };

            DialogViewModel.ShowDialog(Strings.ConnectingNewHiNotificationHeader, Strings.ConnectingNewHiNotificationBody, buttons);
        }

        /// <summary>
        /// Tags tracking with "Demo" or "Active" under the Source user dimension.
        /// </summary>
        private void SetTrackingDimension(bool val)
        {
            TrackHelper.SetCostumerDimension(val ? "Demo" : "Active", UserDimension.Source);
        }
    }
}
