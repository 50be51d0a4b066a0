/*
 * Connects a BLE device to an IHIPlatform by probing its GATT services to choose a platform type
 * and GATT description, then caches that platform per device. The first Connect for a device adds
 * a null placeholder to devices and a ManualResetEvent to deviceTokens. A concurrent caller finds
 * the placeholder, waits on that event, and then reads the result through Get. Probing checks the
 * DFU service first, then the GN service, and falls back to the Lea service for third-party
 * devices. The factory creates instances with no dependencies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using BLE.GATT;

namespace BLE.HI
{
	using GATT;

	class HIPlatformDeviceManager :  IHIPlatformDeviceManager
    {
	    /// <summary>
	    /// Maps each device to its platform; a null value means a probe is still running, and Get
	    /// returns null for that as well as for unknown devices.
	    /// </summary>
	    private readonly Dictionary<IBLEDevice, IHIPlatform> devices = new Dictionary<IBLEDevice, IHIPlatform>();
        /// <summary>
        /// Holds the per-device signal that is set when the probe finishes, successfully or not; an
        /// entry exists only while a probe runs.
        /// </summary>
        private readonly Dictionary<IBLEDevice, ManualResetEvent> deviceTokens = new Dictionary<IBLEDevice, ManualResetEvent>();
        public async Task<IHIPlatform> Connect(IBLEDevice device, CancellationToken token = new CancellationToken())
        {
            IGATTDescriptionManager descriptionManager = await Common.Singleton.Get<IGATTDescriptionManager>();

              // Throws before any MTU request or discovery, but only after the description manager
              // has been obtained.
              if (device.State != BLEDeviceState.Connected) throw new BLEDeviceDisconnectedException(device);
            
            await device.RequestMTU(GNConstants.NormalMTU);
	        IHIPlatform platform;
	        GATTServerDescription description = null;
	        // Only the first caller probes: both placeholders are added before any await, so later
	        // callers for the same device take the waiting branch.
	        if (!devices.TryGetValue(device, out platform))
            {
                deviceTokens.Add(device, new ManualResetEvent(false));
                devices.Add(device, null);

                try
                {
					// The do/while(false) lets break end probing early, leaving platform null so
					// nothing is registered.
					do
					{
						IList<IBLEService> dfuService = await device.DiscoverServices(new List<System.Guid> { GNConstants.DFUService } );
						// Exactly one matching DFU service means the device is in DFU mode.
						bool dfuMode = dfuService.Count == 1;

						if (!dfuMode)
                        {
                            IList<IBLEService> gnServices = await device.DiscoverServices(new List<System.Guid> { GNConstants.GNService });
                            // Without the GN service, a device is accepted only if it exposes the
                            // Lea service, as a third-party characteristic-based platform;
                            // otherwise probing stops.
                            if (gnServices.Count == 0)
                            {
	                            //third party device check
	                            IList<IBLEService> leaService = await device.DiscoverServices(new List<System.Guid> { GNConstants.LeaService });
	                            if (leaService.Count == 1)
	                            {
		                            if (device.State != BLEDeviceState.Connected) break;
		                            description = await descriptionManager.GetDescription(GATTDescriptionPlatform.NonGN);
		                            platform = new CharacteristicsBasedPlatform() {InterfaceType = HIInterfaceType.ThirdParty};	                            
	                            }
	                            else break;
	                        }
	                        
	                        // For a third-party device this list is empty, so the loop is skipped
	                        // and the ThirdParty platform stands.
	                        foreach (IBLEService service in gnServices)
                            {
                                IList<IBLECharacteristics> services = await service.DiscoverCharacteristics(new List<System.Guid>{GNConstants.GNCommand,GNConstants.GNNotify,GNConstants.GNVersion});
                                // When command, notify and version are all found, the first
                                // version byte picks a handle-based platform: 2 gives Palpatine4,
                                // and any other value gives Palpatine3.
                                if (services.Count == 3)
                                {
	                                if (device.State != BLEDeviceState.Connected) continue;
	                                IBLECharacteristics version = services.First(e => e.UUID == GNConstants.GNVersion);
									await version.Read();

									description = await descriptionManager.GetDescription(version.Data[0] == 2
										? GATTDescriptionPlatform.Palpatine4Base
										: GATTDescriptionPlatform.Palpatine3Base);
									platform = new HandleBasedPlatform(false)
										{ InterfaceType = version.Data[0] == 2 ? HIInterfaceType.Palpatine4 : HIInterfaceType.Palpatine3 };
                                }
								else
                                {

                                    // Otherwise, the presence of the P5 service chooses a
                                    // Palpatine5 characteristic-based platform, and its absence
                                    // chooses Palpatine4.
                                    if ((await device.DiscoverServices(new List<System.Guid>{GNConstants.P5Service})).Count == 0)
									{
										if (device.State != BLEDeviceState.Connected) continue;
										description = await descriptionManager.GetDescription(GATTDescriptionPlatform.Palpatine4);
										platform = new CharacteristicsBasedPlatform() {InterfaceType = HIInterfaceType.Palpatine4};
									}
									else
                                    {
										if (device.State != BLEDeviceState.Connected) continue;
										description = await descriptionManager.GetDescription(GATTDescriptionPlatform.Palpatine5);
										platform = new CharacteristicsBasedPlatform() {InterfaceType = HIInterfaceType.Palpatine5};
									}
								}
                            }
						} 
                        else {
							// DFU mode requires both the DFU command and notify characteristics;
							// otherwise platform stays null.
							foreach (IBLEService service in await device.DiscoverServices(new List<System.Guid>{GNConstants.DFUService}))
							{
								if ((await service.DiscoverCharacteristics(new List<System.Guid>{GNConstants.DFUCommand,GNConstants.DFUNotify})).Count == 2)
								{
									description = await descriptionManager.GetDescription(GATTDescriptionPlatform.Palpatine6DFU);
									platform = new HandleBasedPlatform(true) {InterfaceType = HIInterfaceType.DFU};
								}
							}
						}

					} while (false);
	            }
	            catch (System.Exception ex)
	            {
		            throw ex;
	            }
	            finally
	            {
		            // Runs after success or failure: the placeholder is removed, and a platform is
		            // stored and initialized only if one was chosen, so a failed probe leaves the
		            // device unknown to Get.
		            try
		            {
			            if (devices.ContainsKey(device))
			            {
				            devices.Remove(device);
				            if (platform != null)
				            {
					            devices.Add(device, platform);
					            await platform.InitializePlatform(device, description);
				            }
			            }
		            }
		            finally
		            {
			            // Releases waiters and drops the event even if initialization throws; a
			            // later Connect probes again if no platform was stored.
			            deviceTokens[device].Set();
			            deviceTokens.Remove(device);
		            }
	            }
            }
            else
            {
                ManualResetEvent mre;
                if(deviceTokens.TryGetValue(device, out mre))
                {
                    // The blocking wait runs on a pool thread until the first probe sets the
                    // event; if the event is already gone, the cached result is read directly.
                    await Task.Run(() => mre.WaitOne());
                }
            }

            // Null when no supported platform was found.
            return Get(device);
        }

        public IHIPlatform Get(IBLEDevice device)
        {
            IHIPlatform ret;
            if(!devices.TryGetValue(device, out ret))
            {
                return null;
            }
            return ret;
        }

        public void Disconnect(IHIPlatform platform)
        {
            // Only BasePlatform instances are removed and disconnected; other implementations are
            // ignored.
            BasePlatform p = platform as BasePlatform;
            if(p != null)
            {
                devices.Remove(p.device);
                p.Disconnect();
            }
        }

        public void Disconnect(IBLEDevice device)
        {
            if(devices.ContainsKey(device))
            {
                devices.Remove(device);
            }
            // Disconnects the device whether or not a platform was cached for it.
            device.Disconnect();
        }

        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }
	}


	/// <summary>
	/// Creates the manager with no dependencies, allowing parallel or serial initialization.
	/// </summary>
	public class HIPlatformDeviceManagerFactory : Common.IManagerFactory
	{
		public Task<Common.IManager> CreateInstance()
		{
			return Task.FromResult((Common.IManager)new HIPlatformDeviceManager());
		}

		public System.Collections.Generic.List<System.Type> Dependencies
		{
			get
			{
				return null;
			}
		}

		public Common.ManagerInitializationMode InitializationMode
		{
			get
			{
				return Common.ManagerInitializationMode.ParallelOrSerial;
			}
		}
	}
}
