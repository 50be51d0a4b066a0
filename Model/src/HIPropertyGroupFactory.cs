/*
 * Builds or restores the property tree for one platform and saves it back. GetForPlatform first
 * reads a JSON description stored under a key made from the device UUID and CacheVersion. If there
 * is none, or it fails to parse, CreateForPlatform builds the default tree. In both cases
 * AttachPlatform then binds each node to the live platform. Store writes the tree back under the
 * same key, so its output is what GetForPlatform reads on the next load.
 */
using BLE.HI;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Persistence;
using System;
using System.Threading.Tasks;

namespace Model
{
	internal static class HIPropertyGroupFactory
	{
		/// <summary>
		/// Part of the storage key: raising it makes earlier saved descriptions unreachable, so a
		/// changed tree layout is built fresh instead of an old one being loaded.
		/// </summary>
		private const int CacheVersion = 3;

		internal static async Task<IPlatformHolder> GetForPlatform(IHIPlatform platform, HearingInstrument instrument)
		{
			// The persistence manager comes from the shared Singleton registry and is awaited
			// before any read.
			IPersistenceManager persistence = await Singleton.Get<IPersistenceManager>();
			HIPropertyGroup root = null;
			// Null when nothing has been stored for this device and version.
			var cachedDescription = persistence.GetUserSettingAsString(GetCacheNameForPlatform(platform));
			if (cachedDescription != null)
			{
				try
				{
					// TypeNameHandling.Auto must match Store: Children is declared as
					// IPlatformHolder[], so the stored $type names are what let the serializer
					// recreate HIPropertyGroup and the generic HICachedProperty entries.
					root = JsonConvert.DeserializeObject<HIPropertyGroup>(cachedDescription, new JsonSerializerSettings()
					{
						TypeNameHandling = TypeNameHandling.Auto
					});
				}
				catch (Exception)
				{
				}
			}

			// A missing or unreadable description falls back to a fresh tree. Parse errors are
			// swallowed, so the stored text stays in place until Store overwrites it.
			if (root == null)
			{
				root = CreateForPlatform(platform);
			}

			// A restored tree carries only names, strategies and cached bytes, so attaching is
			// needed in both cases to fetch live properties from the platform.
			await root.AttachPlatform(platform, instrument);
			return root;
		}

		/// <summary>
		/// Extension on any holder. Platform must already be set by AttachPlatform, because the key
		/// is built from Platform.Device.
		/// </summary>
		internal static async Task Store(this IPlatformHolder holder)
		{
			var persistence = await Singleton.Get<IPersistenceManager>();

			// Indented output with the same type-name setting that GetForPlatform reads with; the
			// saved text replaces any earlier one for this device and version.
			var description = JsonConvert.SerializeObject(holder, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
			{
				TypeNameHandling = TypeNameHandling.Auto
			});

			persistence.SetUserSetting(GetCacheNameForPlatform(holder.Platform), description);
		}

		internal static string GetCacheNameForPlatform(IHIPlatform platform)
		{
			// Example: a device UUID of abc gives the key cache.abc.3.
			return "cache." + platform.Device.UUID + "." + CacheVersion;
		}

        /// <summary>
        /// Default layout: a root named after the platform's interface type, holding five groups of
        /// cached properties, each entry given a strategy. Group and entry order is the order in
        /// which Map returns properties and Lookup searches them. A stored description is used as
        /// it is on load, so edits here only reach devices with no readable saved tree unless
        /// CacheVersion is raised.
        /// </summary>
        internal static HIPropertyGroup CreateForPlatform(IHIPlatform platform)
        {
            // The root name varies with InterfaceType, while the storage key depends only on UUID
            // and version.
            return new HIPropertyGroup(platform.InterfaceType.ToString(),

                new IPlatformHolder[] {

                    new HIPropertyGroup("Instrument information",
                        new IPlatformHolder[]{
                            new HICachedProperty<DevInfoSerialNumber>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<DeviceBTAddress>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<DeviceHIID>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<GNDevInfoDeviceID>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<GNDevInfoBrandID>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<GNDevInfoOptions>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<GNDevInfoProductID>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<GNDevInfoFamilyName>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<GNDevInfoPrivateLabelID>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<DevInfoFWRevision>(HICachedPropertyStrategy.None),
                            new HICachedProperty<DevInfoHWRevision>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<DevInfoManufacturerName>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<DevInfoModelNumber>(HICachedPropertyStrategy.Firmware),
                            new HICachedProperty<DevInfoPnPID>(HICachedPropertyStrategy.Firmware)
                         }),

                    new HIPropertyGroup("Fitting information",
                        new IPlatformHolder[]{
                            new HICachedProperty<GNLastFittedID>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNLeftRight>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNOwnID>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNOtherID>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNEarPieceConfiguration>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNAudiograms>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNSpeechNoiseRatio>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNWordRecognition>(HICachedPropertyStrategy.OnlyOnRequest)
                         }),

                    new HIPropertyGroup("Fitting settings",
                        new IPlatformHolder[]{
                            new HICachedProperty<GNFittedPrograms>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNProgramNameSelector>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNProgramName>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNInputMode>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNProgramCategory>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNProgramEnvironmentID>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNAttenuationDefaults>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNProximityPairingOffset>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNProximityPairingTable>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNCriticalAlgoStatus>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNRemoteCtrl>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNAccessoryWhiteList>(HICachedPropertyStrategy.OnlyOnRequest),
							new HICachedProperty<GNReadDatalogAreaResult>(HICachedPropertyStrategy.OnlyOnRequest),
                         }),

					new HIPropertyGroup("Program state",
						new IPlatformHolder[]{
							new HICachedProperty<GNCurrentActiveProgram>(HICachedPropertyStrategy.None),
							new HICachedProperty<GNMicAttenuation>(HICachedPropertyStrategy.None),
							new HICachedProperty<GNStreamType>(HICachedPropertyStrategy.None),
							new HICachedProperty<GNStreamStatus>(HICachedPropertyStrategy.None),
							new HICachedProperty<GNStreamAttenuation>(HICachedPropertyStrategy.None),
							new HICachedProperty<GNStreamBalanceStatus>(HICachedPropertyStrategy.None),
							new HICachedProperty<GNUnmuteDefault>(HICachedPropertyStrategy.OnlyOnRequest),
							new HICachedProperty<GNGainData>(HICachedPropertyStrategy.None),
							new HICachedProperty<GNStdFeatures>(HICachedPropertyStrategy.None)}
						),

                    new HIPropertyGroup("Instrument state",
                        new IPlatformHolder[]{
                            new HICachedProperty<GNAvailablePrograms>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNAvailableProgramsVersion>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNHiState>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNBatteryLevel>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNPushButton>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNSecurityStatus>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNAllVolumes>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNAllGainData>(HICachedPropertyStrategy.None),
                            new HICachedProperty<GNAllStdFeatures>(HICachedPropertyStrategy.Fitting),
                            new HICachedProperty<GNDebugInfo>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNHIType>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNLed>(HICachedPropertyStrategy.OnlyOnRequest),
                            new HICachedProperty<GNMelody>(HICachedPropertyStrategy.OnlyOnRequest)
                          }),
                });
        }
    }
}
