/*
 * Tracks battery level and charging state of the left and right instruments of the current hearing
 * system and turns them into a HomeDisableStateEnum value. It listens to the model's
 * CurrentHearingSystemChanged and to each instrument's PropertyChanged, and moves those handlers
 * whenever the system is swapped. A charger-state change updates that side's flag and raises
 * UpdateChargingStatusChanged only on a real change. It also latches BootFromCharging once every
 * connected instrument charges. GetChargingHomeDisableState reads all of these on each call and
 * can clear the latch.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Gandalf.Classes;
using Common;
using Common.Tracking;
using Model;
using hi = Model.IHearingInstrument;
using MvvmCross.Platform;
using Gandalf.ViewModels;

namespace Gandalf
{
    public class ChargingManager : IManager, IChargingManager
    {
        private IHearingModel hearingModel;
        private IHearingSystem hearingSystem;
        public hi HiLeft;
        public hi HiRight;
        private bool leftSideIsCharging;
        private bool rightSideIsCharging;
        /// <summary>
        /// Set once all connected instruments charge. Cleared by attaching a new system, by
        /// GetChargingHomeDisableState seeing a Connecting instrument, or by the public setter.
        /// </summary>
        private bool bootFromCharging;
        public BatteryLevel LeftBatteryLevel {get;private set;}
        public BatteryLevel RightBatteryLevel {get;private set;}
        public event EventHandler UpdateChargingStatusChanged;
        public void OnUpdateChargingStatusChanged(){ UpdateChargingStatusChanged.Raise(this, EventArgs.Empty); }
        public ChargingManager()
        {
            // AttachToHearingSystem dereferences CurrentHearingSystem at once, so the model must
            // already have one when this manager is built.
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
        }

        public bool AllCharging { get {
            var hearingInstruments = hearingSystem.GetConnectedHearingInstruments();
            // The Any() guard matters: All() is true on an empty sequence, so without it having no
            // connected instruments would count as all charging.
            return hearingInstruments.Any() && hearingInstruments.All( x=>x.BatteryChargerState == HIBatteryChargerState.Charging ); } }

        public bool AnyCharging => hearingSystem.GetConnectedHearingInstruments().Any( x=>x.BatteryChargerState == HIBatteryChargerState.Charging );

        /// <summary>
        /// Counts paired instruments, not just connected ones.
        /// </summary>
        public bool BatteryChargingSupported => hearingSystem.GetPairedHearingInstruments().Any(x=>x.BatteryChargingSupported);
        public bool LeftSideIsCharging { get { return leftSideIsCharging; } private set {
                // Returning early on an unchanged value means listeners hear only real
                // transitions.
                if(leftSideIsCharging == value) return;
                leftSideIsCharging = value;
                OnUpdateChargingStatusChanged();
            }
        }
        public bool RightSideIsCharging { get { return rightSideIsCharging; } private set {
                if(rightSideIsCharging == value) return;
                rightSideIsCharging = value;
                OnUpdateChargingStatusChanged();
            }
        }
        /// <summary>
        /// Unlike the side flags, changing this raises no event.
        /// </summary>
        public bool BootFromCharging { get { return bootFromCharging; } set {
            if(value != bootFromCharging) { 
                bootFromCharging = value;
              }
        }}

        public void OnManagerSystemShutdown(){}
        public void OnManagerSystemReady(){}
        private void OnCurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            // Old handlers are removed first so the previous system's instruments stop calling
            // into this manager.
            DetachFromHearingSystem(oldHearingSystem);
            AttachToHearingSystem(newHearingSystem);
        }

        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            HiLeft = hearingSystem.HILeft;
            HiRight = hearingSystem.HIRight;
            HiLeft.PropertyChanged += OnHiPropertyChanged;
            HiRight.PropertyChanged += OnHiPropertyChanged;
            // Levels are read right away instead of waiting for the next BatteryLevel change.
            OnBatteryLevelChanged(HiLeft);
            OnBatteryLevelChanged(HiRight);
            // Resets the boot latch for the new system and notifies listeners even if no side flag
            // changed.
            BootFromCharging = false;
            OnUpdateChargingStatusChanged();
        }

        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= OnHiPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= OnHiPropertyChanged;
        }

        void OnHiPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var hi = sender as HearingInstrument;
            if ( e.PropertyName == nameof(hi.BatteryChargerState))
            {
                OnChargingStateChanged(hi);
            }
            if ( e.PropertyName == nameof(hi.BatteryLevel))
            {
               OnBatteryLevelChanged(hi);
            }
            
        }

        private BatteryLevel GetBatteryLevel(hi hi)
        {
            // A null instrument counts as NotUsed. Without charging support, state comes before
            // level: NotUsed, then any non-connected state gives NotConnected. Otherwise a level
            // of 1 or below is Empty, 10 or above is Full, and anything between is Half, e.g. 5
            // gives Half. With charging support the raw number is cast straight to BatteryLevel.
            if( hi == null ) return BatteryLevel.NotUsed;
            var batteryLevel = hi.BatteryLevel;
            if( hi.BatteryChargingSupported == false )
            {
                if(hi.State == HearingInstrumentState.NotUsed ) return BatteryLevel.NotUsed;
                else if( hi.State != HearingInstrumentState.Connected ) return BatteryLevel.NotConnected;
                else if( batteryLevel <= 1) return BatteryLevel.Empty;
                else if( batteryLevel >= 10) return BatteryLevel.Full;
                else return BatteryLevel.Half;
            } else return (BatteryLevel)batteryLevel;
        }
        /// <summary>
        /// When all paired instruments are connected (also true for an empty list), a fully
        /// charging set gives Full or Charging, the latch gives WaitForBoot, and otherwise the
        /// result is Enabled. If not all are connected, Connecting, Paired and both-sides-charging
        /// are checked in that order, ending in NotSet. Example: left connected and charging, right
        /// Paired, latch set. The Enabled shortcut is skipped because the left side charges,
        /// nothing is Connecting and one instrument is Paired, so the result is WaitForBoot.
        /// </summary>
        public HomeDisableStateEnum GetChargingHomeDisableState()
        {
            if (hearingSystem.GetPairedHearingInstruments().All(x=>x.State == HearingInstrumentState.Connected))
            {
                if(AllCharging && BatteryChargingSupported)
                { 
                    // A side that is not in use counts as full, so a single instrument that is
                    // charging can still reach DisabledBatteriesFull.
                    return (LeftBatteryLevel == BatteryLevel.Full || LeftBatteryLevel == BatteryLevel.NotUsed) &&
                        (RightBatteryLevel == BatteryLevel.Full || RightBatteryLevel == BatteryLevel.NotUsed)
                        ? HomeDisableStateEnum.DisabledBatteriesFull
                        : HomeDisableStateEnum.DisabledBatteriesCharging;
                } else if( BootFromCharging ) return HomeDisableStateEnum.WaitForBoot;	  
                else return HomeDisableStateEnum.Enabled;
            }
            else
            {
                if( hearingSystem.GetPairedHearingInstruments ().Any(x=>x.State == HearingInstrumentState.Connected) )
                {
                    // With one side connected, nothing charging and no latch, the result is
                    // Enabled even though another paired instrument is not connected.
                    if( !BootFromCharging && !AnyCharging ) return HomeDisableStateEnum.Enabled;
                }
                    
                if( hearingSystem.GetPairedHearingInstruments().Any(x=>x.State == HearingInstrumentState.Connecting))
                {
                    // Side effect: this clears the latch, so later calls stop returning
                    // WaitForBoot until all instruments charge again.
                    BootFromCharging = false;
                    return HomeDisableStateEnum.Connecting;
                } 
                else if( hearingSystem.GetPairedHearingInstruments().Any(x=>x.State == HearingInstrumentState.Paired))
                {
                    if( BootFromCharging ) return HomeDisableStateEnum.WaitForBoot;	  
                    else return HomeDisableStateEnum.DisabledIssue;
                } else if( LeftSideIsCharging && RightSideIsCharging)
                {
                    // Unlike the all-connected branch, NotUsed does not count as full here, so
                    // both sides must read Full.
                    return LeftBatteryLevel == BatteryLevel.Full && RightBatteryLevel == BatteryLevel.Full
                        ? HomeDisableStateEnum.DisabledBatteriesFull
                        : HomeDisableStateEnum.DisabledBatteriesCharging;
                }
            }

            return HomeDisableStateEnum.NotSet;
        }

        private void OnBatteryLevelChanged(hi hi)
        {
            var batteryLevel = GetBatteryLevel(hi);
            // Any side other than Right is stored as the left level.
            if( hi.Side == HearingInstrumentSide.Right)
            {
                RightBatteryLevel = batteryLevel;
            } else
            {
                LeftBatteryLevel = batteryLevel;
            }
        }

        private void OnChargingStateChanged(HearingInstrument hi)
        {
            var charging = hi.BatteryChargerState == HIBatteryChargerState.Charging;
            if (hi.Side == HearingInstrumentSide.Right)
            {
                RightSideIsCharging = charging;
                // The tracker gets the level last stored for this side, cast to int, with the new
                // flag.
                ChargingTracker.BatteryChargingChanged( "Right", (int) RightBatteryLevel, RightSideIsCharging );
            }
            else
            {
                LeftSideIsCharging = charging;
                ChargingTracker.BatteryChargingChanged( "Left", (int) LeftBatteryLevel, LeftSideIsCharging );
            }

            // Only ever sets the latch; a charger turning off never clears it here.
            if ( AllCharging ) BootFromCharging = true;
        }

    }
}
