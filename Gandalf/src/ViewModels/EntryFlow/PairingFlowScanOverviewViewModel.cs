/*
 * Runs the entry-flow step that scans over BLE for a device and reports the result to the state
 * machine. Init fetches the scan manager asynchronously, and the event handlers and Close depend
 * on that lookup having finished. OnInit resets the connection manager and handles the current BLE
 * state at once. Once Bluetooth is on and no search is running, StartScanning disconnects,
 * searches, saves the found device and fires Next. It fires Fail if the device was rejected as
 * P4P5, and shows an error text for any other failure.
 */
using Gandalf.Services;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.EntryFlow.Elements;
using Resources;
using System;


namespace Gandalf.ViewModels.EntryFlow
{
    public class PairingFlowScanOverviewViewModel : EntryFlowViewModel
    {
        private IBleScanManager<BLE.IBLEDevice, BLE.HI.IHIPlatform> _bleScanningManager;
        private bool _isScanning;
        private bool _hasBondedDevice;
        private bool ignoreBondedDevice;
        private BleScanPairViewModel foundDevices;
        /// <summary>
        /// Static, so the P4P5 result is shared by all instances and can be read without one; each
        /// new scan clears it to false.
        /// </summary>
        public static bool WasDiscardedForP4P5 = false;              
        
        /// <summary>
        /// async void, so callers cannot await it; _bleScanningManager stays null until the awaited
        /// lookup returns.
        /// </summary>
        public async void Init()
        {            
            KeepCancelButtonVisible = true;
            ConfigureCancelButton(true);
            _bleScanningManager = await global::Common.Singleton.Get<IBleScanManager<BLE.IBLEDevice, BLE.HI.IHIPlatform>>();
        }
        protected override void OnInit()
        {            
            ConnectionManager.Reset(true, true);            
            // Feeds the BLE state that is current now into the state-change path, so a scan can
            // start without waiting for a change event.
            BleManager_OnStateChanged(BleManager.State);
        }

        public override void Close()
        {
            base.Close();
            _bleScanningManager.StopScanning();
        }

        public LabelViewModel TitleLabelModel => new LabelViewModel() { Text = Strings.GCConnecting1Header.ToUpper(), FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered };
        public IconViewModel HiCloseToMobileImage => new IconViewModel() { IconName = "place_near_mobile", NormalColor = PelnoDor.Empty };

        /// <summary>
        /// Follows the scan manager's SearchingChanged event, and OnBleManagerStateChanged reads it
        /// to avoid starting a second scan.
        /// </summary>
        public bool IsScanning
        {
            get { return _isScanning; }
            private set { SetProperty(ref _isScanning, value); }
        }

        public bool HasBondedDevice
        {
            get { return _hasBondedDevice; }
            private set { SetProperty(ref _hasBondedDevice, value); }
        }
       
        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Strings.GCTitle;
            WizardStatus.CurrentStep = 0;
        }

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();
            _bleScanningManager.ScanStatusChanged += bleScanningManager_ScanStatusChanged;
            _bleScanningManager.SearchingChanged += bleScanningManager_SearchingChanged;            
        }
        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();
            _bleScanningManager.ScanStatusChanged -= bleScanningManager_ScanStatusChanged;
            _bleScanningManager.SearchingChanged -= bleScanningManager_SearchingChanged;            
        }        
        
        void bleScanningManager_SearchingChanged(object sender, bool isSearching)
        {
            IsScanning = isSearching;
        }

        private void bleScanningManager_ScanStatusChanged(object sender, string statusMessage)
        {                                    
            UpdateStatusText(statusMessage);
        }

        protected override void OnBleManagerStateChanged(BLE.BLEState state)
        {            
            // Any state other than PoweredOn is ignored, and a PoweredOn event during an active
            // search does nothing.
            if (state == BLE.BLEState.PoweredOn && !IsScanning)
            {
                StartScanning();
            }   
        }
        private async void StartScanning()
        {            
            try
            {
                // The flags are cleared before each attempt so that an earlier P4P5 rejection does
                // not carry over.
                WasDiscardedForP4P5 = false;
                HasBondedDevice = false;
                // The connection is dropped before the search starts.
                await ConnectionManager.DisconnectAsync();
                foundDevices = await _bleScanningManager.SearchForDevices();
                _bleScanningManager.SaveSelectedHiDevice(foundDevices);
                // Fires Next only after the search result has been saved.
                StateMachine.OnEvent(EntryFlowEventEnum.Next, this);                                
            }
            catch (BleScanFoundP4P5Exception )
            {
                // Set before Fail is fired, so whatever handles Fail can already read the flag.
                WasDiscardedForP4P5 = true;
                StateMachine.OnEvent(EntryFlowEventEnum.Fail, this);
            }            
            catch (Exception)
            {
                // Any other error stays on this screen with a message; the cancel button stays.
                UpdateStatusText(Strings.GCErrorMsgPairingSearchNotFoundAnyHi);
            }
            finally
            {
                // Runs on success, on the P4P5 failure and on any other exception, so the scanner
                // is always stopped when the attempt ends.
                _bleScanningManager.StopScanning();
            }
            
        }
    }
}
