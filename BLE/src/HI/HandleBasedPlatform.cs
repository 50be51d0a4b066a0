/*
 * Lets the app talk to a device through one command characteristic and one notification
 * characteristic. Reads, writes, notification subscriptions and discovery become a command byte
 * plus one-byte handles, encrypted by the current encoder and written to gnCommand. Replies arrive
 * through Notification, which decrypts them and dispatches on the first byte. A caller that needs
 * a reply registers an OutstandingWait in waitQueue under the handle before writing, and the reply
 * handler signals it; the disconnect paths release all waits. The bond flows swap in an AES
 * encoder and answer the device's challenge before State becomes TrustedConnected, and
 * characteristics without a handle go to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BLE.GATT;
using System.Threading;
using System.Text;
using System.IO;
using BLE.Content;
using Common;

namespace BLE.HI
{
    /// <summary>
    /// This implements support for the handle based entries.
    /// It reads all service characteristic handle into memory and uses a few DRANOZA characteristic entries.
    /// Communication protocol for setting and reading handles.
    /// To read a handle you write to gnCommand =&gt;
    /// 						[0x04, handle value]
    /// 						[0x04, handle value,....]
    ///        gnNotify &lt;= [0x03, handle value, data]
    /// 
    /// 						[0x03, handle value,....]
    /// 
    /// Large value request:
    /// 		gnCommand =&gt; [0x05, Handle-value, offset- short]
    ///        gnNotify &lt;= [0x05, data] until all data is received or data is empty
    /// 
    /// To set a handle you write to gnCommand:
    /// 	    gnCommand =&gt; [0x03, handle value, data]
    /// </summary>
    internal class HandleBasedPlatform : CharacteristicsBasedPlatform
    {
        /// <summary>
        /// Upper limit, 120 seconds, for the boot bond flow's wait for the device to drop the link
        /// after the first authentication stage.
        /// </summary>
        private const int TimeOutForCreatingTrustedBondInMs = 120 * 1000;
        // The trust connection represents characteristics via hadle operations.
        // Protocol:
        // 		Write(command,encrypted(data))
        // Commands.For reading and writing we want to use handle to describe
        // 				what the characteristic is.This is a minor improvement bu
        // 								more important we would like to even read or write
        // 				multiple 'items' in one command.
        // 				We also want to control notifications to a specific device by
        // 				providing a list of characteristics we are interested in.
        private const string EncryptionResponse = "HI says hi"; // UTF-8
        /// <summary>
        /// Command codes are written as the first byte of every gnCommand payload, before the
        /// payload is encrypted.
        /// </summary>
        private const byte GnCommandSetNotify = 1;
        private const byte GnCommandGatNotify = 2;
        private const byte GnCommandWriteHandle = 3;
        private const byte GnCommandReadHandles = 4;
        private const byte GnCommandReadBlob = 5;
        private const byte GnCommandDiscover = 6;

        // notifyResponse.For reads there will be a notifyResponse each corresponding to the commands above.
        private const byte GnNotifyResponseAccepted = 1;
        /// <summary>
        /// Each of these is matched against the first, unencrypted byte of a notification in the
        /// switch inside Notification.
        /// </summary>
        private const byte GnNotifyNotificationBitfield = 2;
        private const byte GnNofityHandleReadout = 3;
        private const byte GnNotifyHandleNotification = 4;
        private const byte GnNotifyHandleBlobReadout = 5;
        private const byte GnNotifyDiscoverResponse = 6;
        private const byte GnNotifyDiscoverLastResponse = 7;
        private const byte GnNotifyErrorCode = 8;

        /// <summary>
        /// Compared against byte 4 of the security capability data in ReadTrustConnectionParameters
        /// to choose TrustedBondMethod.
        /// </summary>
        private const byte SecurityCapabilityAppDirect = 1;
        private const byte SecurityCapabilityPasscode = 2;
        private const byte SecurityCapabilityDFU = 3;

        private IBLECharacteristics gnVersion;
        private IBLECharacteristics gnNotification;
        private IBLECharacteristics gnCommand;
        private IBLECharacteristics gnTrustedAppChallenge;
        private IBLECharacteristics gnSecurityCap;
        private IBLECharacteristics gnPublicKey;
        private IBLECharacteristics gnPasscodeRetryAttemptsLeft;
        private IBLECharacteristics gnBatteryLevel;
        /// <summary>
        /// Set only when UpdatePropertiesFromChallenge creates the DiscoverProperties property;
        /// discovery replies are dropped while it is null.
        /// </summary>
        private DiscoverProperties deviceDiscovery = null;
        /// <summary>
        /// Both come from the security capability readout and are passed to every P6TrustKeyHandler
        /// that is created.
        /// </summary>
        private ushort version;
        private ushort appKeyIndex;
        /// <summary>
        /// Created in InitializePlatform, so any delay before that call would dereference null;
        /// Disconnected interrupts it so that pending delays end.
        /// </summary>
        private DelayWait waitHandle;

        /// <summary>
        /// Stays null until a PlatformNotify property is initialized; once set, it receives a copy
        /// of every decrypted notification.
        /// </summary>
        private PlatformNotify platformNotify;

        /// <summary>
        /// Starts as a pass-through encoder, so commands go out unencrypted until a bond flow
        /// installs an AESDeEncoder.
        /// </summary>
        private IDeEncoder encoder = new PassthroughDeEncoder();
        /// <summary>
        /// Signalled by Notification when the device answers an authentication write;
        /// RespondeWithAuth waits on it and Disconnected replaces it.
        /// </summary>
        private TrustedBondOutstandingWait trustedBondNotificationHandle = new TrustedBondOutstandingWait();
        /// <summary>
        /// 16 bytes give 128 flags, one per handle, at bit handle-1; WriteNotificationVector sends
        /// this whole vector after the command byte.
        /// </summary>
        private BitVector notificationVector = new BitVector(new byte[16], -1);
        /// <summary>
        /// While true, Disconnect keeps the current encoder, and Notification treats an untrusted
        /// notification as the bond reply instead of disconnecting.
        /// </summary>
        private bool inTrustedBondCreation = false;
        /// <summary>
        /// Keyed by characteristic handle; each entry is reset before a request is written and
        /// signalled by the read, blob or error handler.
        /// </summary>
        private Dictionary<int, OutstandingWait> waitQueue = new Dictionary<int, OutstandingWait>();
        /// <summary>
        /// The default DateTime value means no challenge has been read yet, which GetChallenge uses
        /// to skip its throttling delay.
        /// </summary>
        private DateTime lastChallenge = new DateTime();
        /// <summary>
        /// Only one blob read can be in progress at a time: these hold the characteristic being
        /// read and the bytes received so far.
        /// </summary>
        private GATTCharacteristic onGoingBlobRequest = null;
        private MemoryStream blobResponse = null;
        /// <summary>
        /// Cleared in Disconnected so that the next DiscoverGNCharacteristics resolves all
        /// characteristics again on the new connection.
        /// </summary>
        private bool fullCharacteristicsDiscovered = false;
        /// <summary>
        /// Set while AddChangeListeners runs so that each listener added does not write its own
        /// notification vector.
        /// </summary>
        private bool skipWriteNotificationVector = false;

        private TrustedBondInformation bondInformation;

        public override TrustedBondInformation? CurrentTrustedBondInformation => bondInformation;
        private bool dfuMode = false;

        internal HandleBasedPlatform(bool dfuMode = false)
        {
            this.dfuMode = dfuMode;
        }

        /// <summary>
        /// The delay helper is created first, and the command characteristics are discovered before
        /// ReadTrustConnectionParameters, which reads gnVersion and gnSecurityCap.
        /// </summary>
        public async override Task InitializePlatform(IBLEDevice device, GATTServerDescription serverDescription)
        {
            waitHandle = new DelayWait(device);
            await base.InitializePlatform(device, serverDescription);
            await DiscoverGNCharacteristics();
            await ReadTrustConnectionParameters();
        }

		/// <summary>
		/// Appends each blob chunk. Once the total reaches the characteristic's Size, or an empty
		/// chunk arrives, it completes the wait for the handle, stores the bytes in the matching
		/// property and tells listeners. Otherwise it asks for the next chunk at the current
		/// length. Example: for Size 300, a first chunk of 180 bytes is below 300, so the device is
		/// asked for offset 180.
		/// </summary>
		private void HandleBlobReadOut(byte[] data)
		{
			if (blobResponse == null)
				blobResponse = new MemoryStream();
			blobResponse.Write(data, 0, data.Length);

			if (blobResponse.Length >= onGoingBlobRequest.Size || data.Length == 0)
			{
				byte[] enqueued = blobResponse.ToArray();
				OutstandingWait o;
				if (waitQueue.TryGetValue(onGoingBlobRequest.Handle, out o))
				{
					o.Success = true;
					o.Result = enqueued;
					o.Handle.Set();
					GATTCharacteristic x = serverDescription.LookupCharacteristicsByHandle(onGoingBlobRequest.Handle);
					if (x != null)
					{
						if (properties.TryGetValue(x.RefName, out IHIProperty p))
							((PlatformProperty)p).Data = enqueued;
					}
				}
				NotifyListeners(onGoingBlobRequest.Handle, enqueued);
			} else
			{
				// The offset is the number of bytes received so far as a 16-bit value in
				// BitConverter's byte order; the handle is cut to its low byte.
				byte[] offset = BitConverter.GetBytes((UInt16)blobResponse.Length);
				byte[] data2 = new byte[] { GnCommandReadBlob, (byte)(onGoingBlobRequest.Handle & 0xff), offset[0], offset[1] };
				// Written directly with the second argument false, like the other raw writes in
				// this class, instead of through a DataToWrite callback.
				gnCommand.Write(encoder.Encrypt(data2), false);
			}
		}

		private void HandleReadOut(byte[] data)
        {
            // notifications and reads are handled analogous except the wait queue
            HandleNotification(data, true);
        }

		/// <summary>
		/// Replaces the local vector with the one the device reports, so later
		/// WriteNotificationVector calls start from the device's view.
		/// </summary>
		private void HandleNotificationVector(byte[] data)
		{
			notificationVector = new BitVector(data);
		}

        /// <summary>
        /// Both refuse to work outside TrustedConnected, even though the encoder exists, and throw
        /// NoTrustedBondException instead.
        /// </summary>
        internal byte[] Encode(byte[] data)
        {
            if (State != HIPlatformConnectionState.TrustedConnected)
                throw new NoTrustedBondException(device);
            return encoder.Encrypt(data);
        }

        internal byte[] Decode(byte[] data)
        {
            if (State != HIPlatformConnectionState.TrustedConnected)
                throw new NoTrustedBondException(device);
            return encoder.Decrypt(data);
        }

        public override IHIPlatformDebugHook DebugHook
        {
            get
            {
                return base.DebugHook;
            }

            // The hook is also handed to the current encoder, and every encoder created later in
            // this class has its DebugHook set from this property.
            set
            {
                base.DebugHook = value;
                if (encoder != null)
                    encoder.DebugHook = value;
            }
        }

        /// <summary>
        /// The payload is a list of 3-byte records [command, handle, error]. A trailing partial
        /// record is ignored. Only records for write or read-handle commands with a non-zero handle
        /// fail the matching wait, whose error code then surfaces from WaitForResponse as
        /// HIPlatformException.
        /// </summary>
        private void HandleErrorCode(byte[] data)
        {
            // At the moment all we can do is report the error
            int i = 0;
            while (i + 3 <= data.Length)
            {
                byte command = data[i++];	// Command
                byte handle = data[i++];	// Handle
                byte error = data[i++];		// Error
                                            // We only return an error if the handle actually corresponds to a read or a write.
                                            // Any other error we cannot handle specifically.
                if (handle > 0 && (command == GnCommandWriteHandle || command == GnCommandReadHandles))
                {
                    OutstandingWait o;
                    if (waitQueue.TryGetValue(handle, out o))
                    {
                        o.Success = false;
                        o.ErrorCode = error;
                        o.Handle.Set();
                    }
                }
            }
        }
        //
        // Handling Read and Notifications.
        // Notifications must update the internal state of the corresponding data types.
        // Read must additionally notify the response wait queue for handles to get the response.
        // Notifications must come in order.
        private void HandleNotification(byte[] data, bool fromRead = false)
        {
            // Notifications outside a trusted connection are dropped unless the InterfaceType
            // value is 5 or more.
            if (State != HIPlatformConnectionState.TrustedConnected && (int)InterfaceType < 5)
                return;

            List<NotificationPair> changes = new List<NotificationPair>();
            // A bit ugly: Make sure that error is processed first.
            int i = 0;
            NotificationPair error = null;
            while (i < data.Length - 1)
            {
                int handle = data[i++];
                int length = data[i++];
                if (length > data.Length - i)
                {
                    System.Diagnostics.Debug.WriteLine("Error in data notification.");
                    return;
                }
                byte[] dvalue = new byte[length];
                for (int j = 0; j < dvalue.Length; j++)
                    dvalue[j] = data[i++];
                if (handle == 0x07)
                {
                    error = new NotificationPair() { Handle = handle, Value = dvalue };
                }
                else if (handle == 0x08)
                {
                    changes.Insert(0, new NotificationPair() { Handle = handle, Value = dvalue });

                }
                else { 
                    changes.Add(new NotificationPair() { Handle = handle, Value = dvalue });
                }
            }
            // Errors comes first.
            if (error != null)
                changes.Insert(0, error);

            // Properties are updated before the wait is signalled, so a caller woken by the wait
            // already sees the new property data.
            foreach (NotificationPair p in changes)
            {
                String Name;
                GATTCharacteristic gc = serverDescription.LookupCharacteristicsByHandle(p.Handle);
                if (gc != null)
                {
                    Name = gc.Name;
                    // Update properties
                    if (properties.TryGetValue(gc.RefName, out IHIProperty x))
                        ((PlatformProperty)x).Data = p.Value;
                }
                if (fromRead)
                {
                    OutstandingWait o;
                    if (waitQueue.TryGetValue(p.Handle, out o))
                    {
                        o.Success = true;
                        o.Result = p.Value;
                        o.Handle.Set();
                    }
                }
                NotifyListeners(p.Handle, p.Value);
            }
        }

        /// <summary>
        /// Each 19-byte record is [handle, service, flags, 16 UUID bytes]. The UUID bytes arrive in
        /// reverse order. After they are reversed, the Guid(byte[]) constructor would read its
        /// first 4-byte, 2-byte and 2-byte fields as little-endian, so those groups are flipped
        /// back before it is called. Flag bits 0, 1 and 2 map to Read, Write and Notify.
        /// </summary>
        private void HandleDiscovery(byte[] data)
        {
            int i = 0;
            while (i + 19 <= data.Length)
            {
                int handle = data[i++];
                byte service = data[i++];
                byte charactics = data[i++];
                byte[] uuidRaw = new byte[16];
                // The UUID is reversed 
                for (int j = 0; j < uuidRaw.Length; j++)
                    uuidRaw[15 - j] = data[i++];
                // Xamarin does not support byte flipping two bytes at a time so we have to do this manually
                byte[] temp = new byte[4];
                byte[] temp2 = new byte[2];
                Array.Copy(uuidRaw, 0, temp, 0, temp.Length);
                Array.Reverse(temp);
                Array.Copy(temp, 0, uuidRaw, 0, temp.Length);
                Array.Copy(uuidRaw, 4, temp2, 0, temp2.Length);
                Array.Reverse(temp2);
                Array.Copy(temp2, 0, uuidRaw, 4, temp2.Length);
                Array.Copy(uuidRaw, 6, temp2, 0, temp2.Length);
                Array.Reverse(temp2);
                Array.Copy(temp2, 0, uuidRaw, 6, temp2.Length);

                Guid uuid = new Guid(uuidRaw);
                BitVector notification = new BitVector(new byte[] { charactics }, 3, new String[] { "Read", "Write", "Notification" });
                PlatformHandleOperation operation = PlatformHandleOperation.Read;
                if (notification[0])
                    operation |= PlatformHandleOperation.Read;
                if (notification[1])
                    operation |= PlatformHandleOperation.Write;
                if (notification[2])
                    operation |= PlatformHandleOperation.Notify;
                deviceDiscovery.DiscoveredService(handle, uuid, service, operation);
            }
        }

        /// <summary>
        /// Sends the full notification vector as a 17-byte command: byte 0 is the set-notify code
        /// and bytes 1 to 16 are the vector. It is skipped while listeners are being added in bulk,
        /// and also unless the connection is trusted, force is set, or the InterfaceType value is
        /// above 4. A BLEDeviceException from the write is swallowed.
        /// </summary>
        private async Task WriteNotificationVector(bool force = false)
        {
			if (!skipWriteNotificationVector)
			{
				if ((State == HIPlatformConnectionState.TrustedConnected || force) || (int)InterfaceType > 4)
				{
					try
					{
						await gnCommand?.Write(
									new DataToWrite(() =>
									{
										byte[] data = new byte[17];
										data[0] = GnCommandSetNotify;
										notificationVector.CopyTo(data, 1);
										return encoder.Encrypt(data);
									}));
					}
					catch (BLEDeviceException)
					{
					}
				}
			}
		}

        /// <summary>
        /// Every reply or notification on the command service comes here. Byte 0 is the operation
        /// and is never encrypted, except in DFU mode where the whole value is passed on. Any
        /// exception, including malformed data, starts a disconnect and reconnect that is not
        /// awaited.
        /// </summary>
        private void Notification(IBLECharacteristics characteristics)
        {
            try
            {
                // Since since notification can come at any time we have to handle the trusted bond notification.
                // Since we only use notification with handle characteristics there should be no problems with inorder notifications.
                // The only thing with trusted bond is that if we are currently in a create trusted bond command we must handle one of these.
                // Also during dynamic switching a trustedbond notification can arrive.
                if (State == HIPlatformConnectionState.TrustedConnected 
                    || (!inTrustedBondCreation && State == HIPlatformConnectionState.NotTrustedConnected)
                    )
                {
                    byte[] data = characteristics.Data;
                    // An empty value makes this index throw, which ends in the catch below and
                    // therefore in Reconnect.
                    byte operation = data[0];

                    // Update properties (if any)
                    int offset = dfuMode ? 0 : 1;
                    byte[] decoded = new byte[data.Length - offset];
                    Array.Copy(data, offset, decoded, 0, decoded.Length);
                    encoder.Decrypt(decoded);
                    // The copy given to PlatformNotify puts the operation byte back in front of
                    // the decoded bytes. Example: data [3,x,y] becomes decoded [x',y'] and raw
                    // [3,x',y'].
                    if (platformNotify != null)
                    {
                        byte[] raw = new byte[data.Length];
                        if (!dfuMode)
                            raw[0] = operation;
                        Array.Copy(decoded, 0, raw, offset, decoded.Length);
                        platformNotify.Data = raw;
                    }

					if (!dfuMode)
					{
						switch (operation)
						{
							case GnNotifyResponseAccepted:
								// An accepted response completes the bond wait only while a bond
								// is being created. At any other time it is reported as a lost
								// trusted connection.
								if (trustedBondNotificationHandle.InProcess || inTrustedBondCreation)
								{
									trustedBondNotificationHandle.InProcess = false;
									trustedBondNotificationHandle.Success = true;
									trustedBondNotificationHandle.Handle.Set();
								}
								else
									NotifyLostTrustedConnection();
								break;
							case GnNotifyNotificationBitfield:
								HandleNotificationVector(decoded);
                                break;
                            case GnNotifyHandleBlobReadout:
								HandleBlobReadOut(decoded);
								break;
                            case GnNofityHandleReadout:
								HandleReadOut(decoded);
                                break;
							case GnNotifyHandleNotification:
								HandleNotification(decoded);
                                break;
							case GnNotifyDiscoverResponse:
							case GnNotifyDiscoverLastResponse:
								// Discovery replies can span several notifications; only the
								// last-response code ends the discovery.
								if (deviceDiscovery != null)
								{
									HandleDiscovery(decoded);
									if (operation == GnNotifyDiscoverLastResponse)
										deviceDiscovery.DiscoveryEnded();
								}
								break;
							case GnNotifyErrorCode:
								HandleErrorCode(decoded);
                                break;
						}
					}
				}
				else
				{
					// Outside the trusted states, any notification is taken as the reply to an
					// authentication write while a bond is in progress or on the DFU interface.
					// Otherwise the link is dropped.
					if (trustedBondNotificationHandle.InProcess || inTrustedBondCreation || InterfaceType == HIInterfaceType.DFU)
					{
						trustedBondNotificationHandle.InProcess = false;
						trustedBondNotificationHandle.Success = true;
						trustedBondNotificationHandle.Handle.Set();
					}
					else
						device.Disconnect();
				}
			}
			catch (Exception)
			{
				Task z = Reconnect();
			}
		}

        /// <summary>
        /// Awaited only inside itself; the caller in Notification starts it and does not observe
        /// its outcome.
        /// </summary>
        private async Task Reconnect()
        {
            // We are going to act as if we where disconnected.
            // We have to reconnect to the sensor and if we are lucky continue asif nothing hppended.
            await device.Disconnect();
            await device.Connect();
        }


        /// <summary>
        /// The discover command is a single byte; the replies come back as discovery responses and
        /// are fed to deviceDiscovery.
        /// </summary>
        internal async void Discover()
        {
            byte[] discoverCommand = new byte[] { GnCommandDiscover };
            await gnCommand.Write(encoder.Encrypt(discoverCommand));
        }

        /// <summary>
        /// Maps the handle to its characteristic's UUID. Listeners are copied with ToArray before
        /// being called, so a listener that adds or removes listeners does not break the loop.
        /// Unknown handles and UUIDs without listeners are ignored.
        /// </summary>
        private void NotifyListeners(int handle, byte[] value)
        {
            GATTCharacteristic gc = serverDescription.LookupCharacteristicsByHandle(handle);
            if (gc != null)
            {
                Guid uuid = new Guid(gc.UUID);
                if (listeners.ContainsKey(uuid))
                {
                    foreach (DataChanged d in listeners[uuid].ToArray())
                        d(uuid, value);
                }
            }
        }

        /// <summary>
        /// Releases pending waits without setting Disconnected, so WaitForResponse throws
        /// HIPlatformException with the wait's error code rather than a disconnect exception.
        /// </summary>
        internal override void Disconnect()
        {
            // In order to cleanup any  callbacks made on our instances we must remove them here.
            if (gnNotification != null)
            {
                gnNotification.OnCharacteristicChanged -= Notification;
                gnNotification = null;
            }
            // If we are currently creating the trusted bond we want to keep the encoder because trusted bond creation
            // can be a two stage process on disconnect and a reconnet.
            if (!inTrustedBondCreation)
                encoder = new PassthroughDeEncoder();
            base.Disconnect();
            foreach (OutstandingWait o in waitQueue.Values)
            {
                o.Success = false;
                o.Handle.Set();
            }
            waitQueue.Clear();
        }

        /// <summary>
        /// A characteristic goes through the command interface only if it has a non-zero handle and
        /// either needs no trusted bond or the connection is trusted. Otherwise the base class
        /// handles it.
        /// </summary>
        private bool IsHandleControlled(GATTCharacteristic ch)
        {
            var handle = ch.Handle;
            return (handle > 0 && (!ch.TrustedBondRequired || State == HIPlatformConnectionState.TrustedConnected));
        }

        // Value access
        public async override Task<byte[]> GetData(Guid uuid)
        {
            // Reads one characteristic and waits up to 5 seconds for the reply. The wait is reset
            // before the write, so a reply that arrives quickly is not missed.
            GATTCharacteristic ch = serverDescription.LookupCharacteristicsByUUID(uuid);
            if (ch == null)
                throw new HIUnsupportedException(device);
            int handle = ch.Handle;

            if (IsHandleControlled(ch))
            {
                if (ch.TrustedBondRequired && State != HIPlatformConnectionState.TrustedConnected)
                    throw new NoTrustedBondException(device);
                if (!waitQueue.TryGetValue(handle, out OutstandingWait wait))
                    waitQueue.Add(handle, wait = new OutstandingWait());
                wait.Handle.Reset();
                await gnCommand.Write(new DataToWrite(() =>
                {
                    // A characteristic larger than MTU-4 is read as a blob. Example: with MTU 23,
                    // Size 20 is above 19, so a blob read starts at offset 0 and HandleBlobReadOut
                    // asks for the rest.
                    if (ch.Size > device.MTU - 4)
					{
						// Long reads - i.e. blobs needed
						onGoingBlobRequest = ch;
						blobResponse = null;
						byte[] data = new byte[] { GnCommandReadBlob, (byte)(handle & 0xff), 0, 0 };
						return encoder.Encrypt(data);
					} else { 
                        byte[] data = new byte[] { GnCommandReadHandles, (byte)(handle & 0xff) };
						return encoder.Encrypt(data);
                    }
                }));
                // The reply handler stores the value in wait.Result before signalling, so the
                // result is ready when this await returns.
                await WaitForResponse((byte)handle);
                return wait.Result;
            }
            return await base.GetData(uuid);
        }

        /// <summary>
        /// Writes [write-handle code, handle, data...] and does not wait for a reply. A failure is
        /// reported only through HandleErrorCode if some caller is waiting on that handle.
        /// ch.SafeWrite is passed on to the write.
        /// </summary>
        public override Task SetData(Guid uuid, byte[] data)
        {
            GATTCharacteristic ch = serverDescription.LookupCharacteristicsByUUID(uuid);
            if (ch == null)
                throw new HIUnsupportedException(device);
            int handle = ch.Handle;

            if (IsHandleControlled(ch))
            {
                if (ch.TrustedBondRequired && State != HIPlatformConnectionState.TrustedConnected)
                    throw new NoTrustedBondException(device);
                return gnCommand.Write(new DataToWrite(() =>
                {
                    byte[] trustedData = new byte[2 + data.Length];
                    byte[] cmd = new byte[] { GnCommandWriteHandle, (byte)(handle & 0xff) };
                    cmd.CopyTo(trustedData, 0);
                    data.CopyTo(trustedData, 2);
                    return encoder.Encrypt(trustedData);
                }), ch.SafeWrite);
            } else
                return base.SetData(uuid, data);
        }

		/// <summary>
		/// Copies the caller's bytes before encrypting them, so the caller's array is not given to
		/// the encoder.
		/// </summary>
		internal async Task WriteDataToCommandInterface(byte[] data)
		{
            await gnCommand.Write(new DataToWrite(() =>
            {
                byte[] trustedData = new byte[data.Length];
                Array.Copy(data, trustedData, data.Length);
                return encoder.Encrypt(trustedData);
            }));
		}

		/// <summary>
		/// Bypasses the encoder entirely and writes the bytes as given.
		/// </summary>
		internal async Task WriteDataToCommandInterfaceNoEncryption(byte[] data)
		{
			await gnCommand.Write(data, false);
		}


		internal override async void AddDeviceListener(Guid uuid)
        {
            await SetNotificationFlag(uuid, true);
        }

        /// <summary>
        /// Errors are swallowed because a listener is often removed while the device is
        /// disconnecting.
        /// </summary>
        internal override async void RemoveDeviceListener(Guid uuid)
        {
            try
            {
                await SetNotificationFlag(uuid, false);
            }
            catch (Exception)
            {
                // if the failure is a disconnect that is ok.
            }
        }

        /// <summary>
        /// Handle-controlled characteristics flip bit handle-1 of the vector (handle 1 maps to bit
        /// 0) and send it, but only if the characteristic supports notifying. Other characteristics
        /// use the base class's listener mechanism.
        /// </summary>
        private async Task SetNotificationFlag(Guid uuid, bool flagValue)
        {
            GATTCharacteristic gc = serverDescription.LookupCharacteristicsByUUID(uuid);
            int handle = gc.Handle;
            if (IsHandleControlled(gc))
            {
                if (gc.Notifying)
				{
					notificationVector[handle - 1] = flagValue;
					try { 
						await WriteNotificationVector();
					} catch (BLEDeviceDisconnectedException)
					{ }
                }
            }
            else
            {
                if (flagValue)
                    base.AddDeviceListener(uuid);
                else
                    base.RemoveDeviceListener(uuid);
            }
        }

        // Service discovery - Only discover the services we have characteristics of i.e. it is all in one
        // service and the base class look for all services.

        private async Task<IBLECharacteristics> FindCharacteristics(IBLEService service, Guid uuid)
        {
            List<IBLECharacteristics> chars = await service.DiscoverCharacteristics(new List<Guid>() { uuid });
            if (chars.Count > 0)
                return chars[0];
            return null;
        }

        /// <summary>
        /// Resolves the command service's characteristics once per connection, choosing the DFU or
        /// the normal UUID set. The notification handler is attached to gnNotification, or in DFU
        /// mode to gnTrustedAppChallenge until authentication moves it. A missing public key, or no
        /// matching service at all, throws. The battery characteristic is not cleared here.
        /// </summary>
        private async Task DiscoverGNCharacteristics()
        {
            if (!fullCharacteristicsDiscovered)
            {
                // Make sure that all DRANOZA characteristics are discovered each time
                gnNotification = null;
                gnVersion = null;
                gnTrustedAppChallenge = null;
                gnSecurityCap = null;
                gnPublicKey = null;
                gnPasscodeRetryAttemptsLeft = null;
                gnCommand = null;
                foreach (IBLEService service in await device.DiscoverServices(
										new List<Guid>() { dfuMode ? GNConstants.DFUService : GNConstants.GNService })
                    )
                {
                    gnNotification = await FindCharacteristics(service, dfuMode ? GNConstants.DFUNotify : GNConstants.GNNotify);
                    gnVersion = await FindCharacteristics(service, dfuMode ? GNConstants.DFUVersion : GNConstants.GNVersion);
                    gnTrustedAppChallenge = await FindCharacteristics(service, dfuMode?GNConstants.DFUTrustedAppChallenge:GNConstants.GNTrustedAppChallenge);
                    gnSecurityCap = await FindCharacteristics(service, dfuMode?GNConstants.DFUSecurityCap:GNConstants.GNSecurityCap);
                    gnPublicKey = await FindCharacteristics(service, dfuMode?GNConstants.DFUPublicKey:GNConstants.GNPublicKey);
                    gnPasscodeRetryAttemptsLeft = await FindCharacteristics(service, dfuMode?GNConstants.DFUPasscodeAttemptsLeft:GNConstants.GNPasscodeAttemptsLeft);
                    gnCommand = await FindCharacteristics(service, dfuMode?GNConstants.DFUCommand:GNConstants.GNCommand);

                    if (gnNotification != null)
                    {
						if (!dfuMode)
						{
							gnNotification.OnCharacteristicChanged += new CharacteristicChanged(Notification);
						}
						else
                        {
                            gnTrustedAppChallenge.OnCharacteristicChanged += new CharacteristicChanged(Notification);

						}
					}
                    else
                        System.Diagnostics.Debug.WriteLine("We couldn't get any BLE command notification gnNotification");
                    if (gnPublicKey == null)
                        throw new BLEDeviceException(device, "We didn't get the gnPublicKey");
					
                    // Set inside the loop, so finding the service is what marks discovery as done,
                    // even when gnNotification is missing.
                    fullCharacteristicsDiscovered = true;
                }
                if (!fullCharacteristicsDiscovered)
                    throw new BLEDeviceException(device, "Could not resolve characteristics for the BLE command Gatt Service");
            }
        }

        /// <summary>
        /// Writes a fixed 5-byte request to the security capability characteristic, then reads it
        /// back. Bytes 0-1 hold the version, bytes 2-3 the app key index and byte 4 the bond
        /// method; any other value in byte 4 means None. Data shorter than 5 bytes makes these
        /// reads throw.
        /// </summary>
        private async Task ReadTrustConnectionParameters()
        {
            await gnVersion.Read();
            await gnSecurityCap.Write(new byte[] { 4, 0, 0, 0, 0 }, false);
            await gnSecurityCap.Read();
            // Read version and key index
            version = BitConverter.ToUInt16(gnSecurityCap.Data, 0);
            appKeyIndex = BitConverter.ToUInt16(gnSecurityCap.Data, 2);
            // trusted bond requirement
            byte cap = gnSecurityCap.Data[4];
            if (cap == SecurityCapabilityAppDirect)
                TrustedBondMethod = HIPlatformTrustedBondMethod.Boot;
            else if (cap == SecurityCapabilityPasscode)
                TrustedBondMethod = HIPlatformTrustedBondMethod.Passcode;
            else if (cap == SecurityCapabilityDFU)
                TrustedBondMethod = HIPlatformTrustedBondMethod.DFU;
            else
                TrustedBondMethod = HIPlatformTrustedBondMethod.None;
        }

        /// <summary>
        /// Returns 5 when the device has no attempts-left characteristic; otherwise it returns the
        /// first byte read.
        /// </summary>
        public async override Task<uint> GetPasscodeAttempsLeft()
        {
            uint attemptsLeft = 5;
            if (gnPasscodeRetryAttemptsLeft != null)
            {
                await gnPasscodeRetryAttemptsLeft.Read();
                attemptsLeft = gnPasscodeRetryAttemptsLeft.Data[0];
            }
            return attemptsLeft;
        }

        /// <summary>
        /// The battery characteristic is looked up once and kept for later calls. A value of 0x01
        /// means Critical, 0x05 means Low, and anything else, or a missing characteristic, means
        /// Normal.
        /// </summary>
        public async override Task<HIPlatformBatteryLevel> GetBatteryLevel()
        {
            if (gnBatteryLevel == null)
            {
                foreach (IBLEService service in await device.DiscoverServices(new List<Guid>() { GNConstants.LeaService }))
                {
                    gnBatteryLevel = await FindCharacteristics(service, GNConstants.GNBatteryLevel);
                }
            }
            if (gnBatteryLevel != null)
            {
                await gnBatteryLevel.Read();
                switch (gnBatteryLevel.Data[0])
                {
                    case 0x01:
                        return HIPlatformBatteryLevel.Critical;
                    case 0x05:
                        return HIPlatformBatteryLevel.Low;
                    default:
                        return HIPlatformBatteryLevel.Normal;
                }
            }
            return HIPlatformBatteryLevel.Normal;
        }

        /// <summary>
        /// Writes the authentication bytes to the challenge characteristic and blocks a pool thread
        /// for up to 60 seconds until Notification signals the reply. A timeout leaves Success
        /// false and ends in AuthException 19. On a reply, the status byte may throw, and the rest
        /// is decrypted. Bytes from index 1 must decode as UTF-8 to EncryptionResponse, or
        /// DecryptError 11 is thrown. Byte 0 of the decrypted part is returned to the caller.
        /// </summary>
        private async Task<byte[]> RespondeWithAuth(byte[] auth)
		{
			TrustedBondOutstandingWait wait = trustedBondNotificationHandle;

            // The reply is read from the characteristic whose change woke the wait: the challenge
            // characteristic in DFU mode and the notification characteristic otherwise. The offset
            // skips the operation byte only in the latter.
            IBLECharacteristics bleC = dfuMode ? gnTrustedAppChallenge : gnNotification;

            wait.InProcess = true;
			wait.Handle.Reset();
			wait.Success = false;
			await gnTrustedAppChallenge.Write(auth, false);
			await Task.Run(() => wait.Handle.WaitOne(60 * 1000));
            // Volatile portion where we have to create a way to read the response generically.
            int offset = dfuMode ? 0 : 1;

            if (wait.Disconnected)
            {
                throw new BLEDeviceDisconnectedException(device);
            } else if (wait.Success && bleC.Data.Length >= 2)
            {
                // The first bytes are always control bytes the first one tells you what the rest means.
                AuthException.ThrowAuthExceptionOnCode(device, bleC.Data[offset]);
				// the other bytes contain a 'HI says hi' which we encrypted is how we know we have the right keys.
				byte[] returnValue = new byte[bleC.Data.Length - (offset + 1)];
				Array.Copy(bleC.Data, offset + 1, returnValue, 0, bleC.Data.Length - (offset + 1));
				encoder.Decrypt(returnValue);
				String s = Encoding.UTF8.GetString(returnValue, 1, returnValue.Length - 1);

                if (EncryptionResponse.Equals(s))
                {
                    // In DFU mode, notifications move from the challenge characteristic to the
                    // command notification characteristic once authentication has succeeded.
                    if (dfuMode)
                    {
                        gnTrustedAppChallenge.OnCharacteristicChanged -= Notification;
                        gnNotification.OnCharacteristicChanged += new CharacteristicChanged(Notification);
                    }
                    return returnValue;
                }
                else
                    throw new DecryptError(device, 11);
            }
            else
                throw new AuthException(device, 19);
        }

        /// <summary>
        /// The last 6 bytes of the challenge are the Bluetooth address. Example: a 36-byte
        /// challenge yields bytes 30 to 35.
        /// </summary>
        private byte[] GetBluetoothAddress(byte[] challenge)
        {
            byte[] id = new byte[6];
            Array.Copy(challenge, challenge.Length - id.Length, id, 0, id.Length);
            return id;
        }

        /// <summary>
        /// The first 20 bytes of the challenge are the HIID; the passcode flow also passes this
        /// slice to SetPasscode.
        /// </summary>
        private byte[] GetHIID(byte[] challenge)
        {
            // 20 first (P)
            byte[] id = new byte[20];
            Array.Copy(challenge, 0, id, 0, 20);
            return id;
        }

        // Defines the properties required for encryption and are available in any state.
        private void UpdatePropertiesFromChallenge(byte[] challenge)
        {
            if (!properties.TryGetValue(typeof(DeviceBTAddress).FullName, out IHIProperty btAddress))
            {
                DeviceBTAddress address = new DeviceBTAddress();
                address.Initialize(this, "Bluetooth Address");
                properties.Add(typeof(DeviceBTAddress).FullName, (IHIProperty)(btAddress = address));
            }
            if (!properties.TryGetValue(typeof(DeviceHIID).FullName, out IHIProperty hiid))
            {
                DeviceHIID id = new DeviceHIID();
                id.Initialize(this, "HIID");
                properties.Add(typeof(DeviceHIID).FullName, (IHIProperty)(hiid = id));
            }
            if (!properties.TryGetValue(typeof(DiscoverProperties).FullName, out IHIProperty discovery))
            {
                deviceDiscovery = new DiscoverProperties();
                deviceDiscovery.Initialize(this, "DeviceDiscovery");
                properties.Add(typeof(DiscoverProperties).FullName, (IHIProperty)(discovery = deviceDiscovery));
            }
            ((DeviceBTAddress)btAddress).Data = GetBluetoothAddress(challenge);
            ((DeviceHIID)hiid).Data = GetHIID(challenge);
        }

        /// <summary>
        /// Reads the characteristic again and again until it holds at least minsize bytes. It waits
        /// 1.5 seconds after each BLEDeviceException, a disconnect ends the loop by throwing, and a
        /// read that is too short is retried at once.
        /// </summary>
        private async Task<byte[]> UpdateCharacteristics(IBLECharacteristics c, int minsize = 1)
        {
            do
            {
                try
                {
                    await c.Read();
                    // We know that the public key actually have a minimum size. In case we are waiting for the public key to be overwritten
                    // becomes available we test for the length. It is really only an issue when rebooting the DRANOZA so in normal usage it is not
                    // a real overhead.
                    if (c.Data != null && c.Data.Length >= minsize)
                        break;
                }
                catch (BLEDeviceDisconnectedException de)
                {
                    throw de;
                }
                catch (BLEDeviceException)
                {
                    await waitHandle.Delay(1500);	// 1.5 seconds.
                }
            } while (true);
            return c.Data;
        }

        private async Task GetPublicKey()
        {
            await DiscoverGNCharacteristics();
            await UpdateCharacteristics(gnPublicKey);
        }

        /// <summary>
        /// If fewer than 7 seconds have passed since the previous challenge, it delays before
        /// reading again. It then waits until the challenge holds at least 20 bytes, which covers
        /// the HIID slice.
        /// </summary>
        private async Task<byte[]> GetChallenge()
        {
            await DiscoverGNCharacteristics();
            if (lastChallenge != new DateTime())
            {
                // Delay - The devices are pretty slow since connection interval is 750 ms.
                DateTime now = DateTime.Now;
                TimeSpan timeSinceLastChallenge = now.Subtract(lastChallenge);
                double time = timeSinceLastChallenge.TotalSeconds;
                if (time < 7)
                    await waitHandle.Delay((int)timeSinceLastChallenge.TotalMilliseconds);
            }
            lastChallenge = DateTime.Now;
            return (await UpdateCharacteristics(gnTrustedAppChallenge, 20));
        }

        /// <summary>
        /// Two-stage bond. Stage 1 authenticates with the device's public key and is expected to
        /// end in HIWaitsForReboot, which gives the shared secret. The flow then waits for the
        /// device to drop and reconnect, reads a challenge of at least 36 bytes, and runs stage 2
        /// with the shared secret. The first byte stage 2 returns becomes the app key index.
        /// inTrustedBondCreation stays true throughout, so Disconnect keeps the encoder, and
        /// finally clears it.
        /// </summary>
        public async override Task<TrustedBondInformation> CreateTrustedBondUsingBoot()
        {
            if (inTrustedBondCreation)
                throw new BLEDeviceException(device, "Trusted bond already in progress");
            if (TrustedBondMethod != HIPlatformTrustedBondMethod.Boot)
                throw new WrongTrustedBondMethodException(device);
            try
            {
                inTrustedBondCreation = true;
                State = HIPlatformConnectionState.StartingTrustedBond;
                P6TrustKeyHandler trustKeyHandler = new P6TrustKeyHandler(version, appKeyIndex);
                encoder = new AESDeEncoder();
                encoder.DebugHook = DebugHook;
                await GetPublicKey();
                await GetChallenge();
                UpdatePropertiesFromChallenge(gnTrustedAppChallenge.Data);	// Make sure that these properties are available for later use.
                trustKeyHandler.UpdateChallenge(gnTrustedAppChallenge.Data, encoder);	// These are used when the DRANOZA reboots - the bond information is in the encoder.
                trustKeyHandler.SetHIPublicKey(gnPublicKey.Data);	// Before setting the key we can map it for the specific P6 version.
                trustKeyHandler.GenerateKeys(encoder);
                // Important to make sure that the trust state is true.
                // This NotifyGN is handled differently in this process.
                TrustedBondInformation tbi = new TrustedBondInformation();
                try
                {
                    await RespondeWithAuth(trustKeyHandler.GenerateAuth(encoder, 1));	// Wait for DRANOZA to reboot.
                }
                catch (HIWaitsForReboot)
                {
                    TrustedBondStarted = DateTime.Now;
                    State = HIPlatformConnectionState.WaitingForBoot;
                    tbi.SharedAppSecret = trustKeyHandler.SharedAppKey;
                }
                // We would really like to wait for the connect event
                // Also some iPhones do not release the connection to our bluetooth DRANOZA. So we need to wait for a limited amount of time
                // and then attempt to reconnect and continue.
                //

                try
                {
                    // This wait should end in BLEDeviceDisconnectedException when the device drops
                    // the link. If the full 120 seconds pass instead, the state returns to
                    // NotTrustedConnected and a timeout is thrown.
                    await Task.Run(() => waitHandle.Delay(TimeOutForCreatingTrustedBondInMs));
                    State = HIPlatformConnectionState.NotTrustedConnected;
                    throw new TrustedBondTimeoutException(device);
                }
                catch (BLEDeviceDisconnectedException)
                {
                }	// This is expected - we could wait on the connected event 
                    // (if we are using DynamicPlatform) and if we get the Disconnect instead we have a unexpected disconnect.
                    // Start the reconnect process
                await WaitForConnect();

                // Ok we are back now re-iterate the createtrustBond with the shared
                await DiscoverGNCharacteristics();
                await UpdateCharacteristics(gnTrustedAppChallenge, 36);	// Wait until updated with app key index
                //
                // Allocate new encoder and use the prior information.
                // We need to reconstruct the challenge+request+key+key
                encoder = new AESDeEncoder();
                encoder.DebugHook = DebugHook;
                trustKeyHandler = new P6TrustKeyHandler(version, appKeyIndex);
                trustKeyHandler.UpdateChallenge(gnTrustedAppChallenge.Data, encoder);
                trustKeyHandler.SetSharedAppKey(tbi.SharedAppSecret);
                trustKeyHandler.GenerateKeys(encoder);
                byte[] returnValue = await RespondeWithAuth(trustKeyHandler.GenerateAuth(encoder, 2));
                // We need to update the App key index.
                tbi.SharedAppIndex = returnValue[0];
                inTrustedBondCreation = false;
                // The base reinitialize runs while State is still not TrustedConnected; State
                // changes only afterwards.
                await base.ReInitializeAfterReconnect();
                State = HIPlatformConnectionState.TrustedConnected;
                return (bondInformation = tbi); 
            }
            finally
            {
                inTrustedBondCreation = false;
            }
        }

        public override bool InTrustedBondCreation => inTrustedBondCreation;

        /// <summary>
        /// Single-stage bond for DFU: keys come from the public key and the challenge, and
        /// authentication uses stage value 5. Here State becomes TrustedConnected before the base
        /// reinitialize, unlike the boot flow, and no bond information is kept.
        /// </summary>
        public async override Task CreateTrustedBondForDFU()
        {
            if (TrustedBondMethod != HIPlatformTrustedBondMethod.DFU)
                throw new WrongTrustedBondMethodException(device);
            try
            {
                inTrustedBondCreation = true;
                State = HIPlatformConnectionState.StartingTrustedBond;
                P6TrustKeyHandler trustKeyHandler = new P6TrustKeyHandler(version, appKeyIndex);
                encoder = new AESDeEncoder();
                encoder.DebugHook = DebugHook;
                await GetPublicKey();
                await GetChallenge();
                UpdatePropertiesFromChallenge(gnTrustedAppChallenge.Data); 
                trustKeyHandler.UpdateChallenge(gnTrustedAppChallenge.Data, encoder);	// These are used when the DRANOZA reboots - the bond information is in the encoder.
                trustKeyHandler.SetHIPublicKey(gnPublicKey.Data);	// Before setting the key we can map it for the specific P6 version.
                trustKeyHandler.GenerateKeys(encoder);
                State = HIPlatformConnectionState.WaitingForDFUBond;
                byte[] returnValue = await RespondeWithAuth(trustKeyHandler.GenerateAuth(encoder, 5));
                State = HIPlatformConnectionState.TrustedConnected;
                await base.ReInitializeAfterReconnect();
            }
            finally
            {
                inTrustedBondCreation = false;
            }
        }


        /// <summary>
        /// Same single round as the DFU flow, but the passcode and the HIID slice of the challenge
        /// are mixed into the keys and the stage value is 3. The bond information is built from the
        /// authentication reply and the key handler, then stored and returned.
        /// </summary>
        public async override Task<TrustedBondInformation> CreateTrustedBondUsingPasscode(String passcode)
        {
            if (TrustedBondMethod != HIPlatformTrustedBondMethod.Passcode)
                throw new WrongTrustedBondMethodException(device);
            try
            {
                inTrustedBondCreation = true;
                State = HIPlatformConnectionState.StartingTrustedBond;
                P6TrustKeyHandler trustKeyHandler = new P6TrustKeyHandler(version, appKeyIndex);
                encoder = new AESDeEncoder();
                encoder.DebugHook = DebugHook;
                await GetPublicKey();
                await GetChallenge();
                UpdatePropertiesFromChallenge(gnTrustedAppChallenge.Data);
                trustKeyHandler.UpdateChallenge(gnTrustedAppChallenge.Data, encoder);	// These are used when the DRANOZA reboots - the bond information is in the encoder.
                trustKeyHandler.SetPasscode(GetHIID(gnTrustedAppChallenge.Data), passcode);
                trustKeyHandler.SetHIPublicKey(gnPublicKey.Data);	// Before setting the key we can map it for the specific P6 version.
                trustKeyHandler.GenerateKeys(encoder);
                State = HIPlatformConnectionState.WaitingForPasscode;
                byte[] returnValue = await RespondeWithAuth(trustKeyHandler.GenerateAuth(encoder, 3));
                State = HIPlatformConnectionState.TrustedConnected;
                await base.ReInitializeAfterReconnect();
                bondInformation = new TrustedBondInformation(returnValue, trustKeyHandler); 
                return (bondInformation);
            }
            finally
            {
                inTrustedBondCreation = false;
            }
        }

        /// <summary>
        /// Reconnects with bond information saved from an earlier flow: the stored shared secret
        /// replaces the public key exchange, and the stored app key index goes into stage 4 of
        /// authentication. This path does not set inTrustedBondCreation. Outside DFU mode it then
        /// pushes the notification vector with force, so subscriptions made before the bond take
        /// effect on the device.
        /// </summary>
        public async override Task EstablishTrustedBond(TrustedBondInformation information)
        {
            State = HIPlatformConnectionState.StartingTrustedBond;
            encoder = new AESDeEncoder();
            encoder.DebugHook = DebugHook;
            await DiscoverGNCharacteristics();
            byte[] challenge = await GetChallenge();
            UpdatePropertiesFromChallenge(challenge);
            P6TrustKeyHandler trustKeyHandler = new P6TrustKeyHandler(version, appKeyIndex);
            trustKeyHandler.UpdateChallenge(gnTrustedAppChallenge.Data, encoder);
            trustKeyHandler.SetSharedAppKey(information.SharedAppSecret);
            trustKeyHandler.GenerateKeys(encoder);
            await RespondeWithAuth(trustKeyHandler.GenerateAuth(encoder, 4, information.SharedAppIndex));
            await base.ReInitializeAfterReconnect();
            bondInformation = information;
            State = HIPlatformConnectionState.TrustedConnected;
			if (!dfuMode)
			{
				await WriteNotificationVector(true);
			}
		}

        /// <summary>
        /// PlatformCommand and PlatformNotify are built directly; the PlatformNotify instance is
        /// also kept so Notification can feed it. Other names are matched against characteristic
        /// RefNames. A matching handle-based characteristic gets a property from CreateProperty
        /// only if its RefName resolves to a type and no property exists for it yet. A
        /// characteristic without a handle is passed to the base class.
        /// </summary>
        internal override async Task InitializeProperty(string name, bool create = true, bool force = false)
        {
            IHIProperty property = null;
            if (typeof(PlatformCommand).FullName.Equals(name))
                property = new PlatformCommand();
			if (typeof(PlatformNotify).FullName.Equals(name))
				property = platformNotify = new PlatformNotify();
			if (property != null)
            {
                await property.Initialize(this, name);
                properties.Add(name, property);
                return;
            }

            foreach (GATTServiceDescription service in serverDescription.Services)
            {
                foreach (GATTCharacteristic characteristic in service.Characteristics)
                {
                    if (name.Equals(characteristic.RefName))
                    {
                        if (characteristic.Handle > 0)
                        {
                            Type propertyType = Type.GetType(characteristic.RefName);
                            if (propertyType != null)
                            {
                                if (!properties.TryGetValue(characteristic.RefName, out property))
                                {
                                    GATTCharacteristic gc = serverDescription.LookupCharacteristicsByUUID(new Guid(characteristic.UUID));
                                    property = CreateProperty(gc);
                                    if (property != null)
                                    {
                                        await property.Initialize(this, gc.Name, new Guid(characteristic.UUID));
                                        properties.Add(characteristic.RefName, property);
                                        return;
                                    }
                                }
                            }
                        }
                        else
                            await base.InitializeProperty(name, create, force);
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the link is lost. Pending waits are moved to a fresh queue and released with
        /// Disconnected set, so their callers throw BLEDeviceDisconnectedException while new
        /// requests use a clean queue. The bond wait is replaced the same way and keeps its
        /// InProcess flag, so a reconnect during bond creation still routes the reply.
        /// </summary>
        internal override void Disconnected()
        {
			fullCharacteristicsDiscovered = false;
            waitHandle.Interrupt();
            Dictionary<int, OutstandingWait> tempQueue = waitQueue;
            waitQueue = new Dictionary<int, OutstandingWait>();
            if (gnNotification != null) gnNotification.OnCharacteristicChanged -= Notification;
            // Notify all waiting parties
            foreach (OutstandingWait o in tempQueue.Values)
            {
                o.Result = null;
                o.Success = false;
                o.Disconnected = true;
                o.Handle.Set();
            }
            {
                bool wasInProcess = trustedBondNotificationHandle.InProcess;
                TrustedBondOutstandingWait ntemp = trustedBondNotificationHandle;
                trustedBondNotificationHandle = new TrustedBondOutstandingWait() { InProcess = wasInProcess };
                ntemp.Success = false;
                ntemp.Disconnected = true;
                ntemp.Handle.Set();
            }
            connectedEvent.Set();
            base.Disconnected();
        }

        /// <summary>
        /// A characteristic with P6Impl names the type to create by reflection, through its
        /// parameterless constructor; if that type name does not resolve, the base factory is used.
        /// </summary>
        internal override IHIProperty CreateProperty(GATTCharacteristic gc)
        {
            // To allow implementations of special properties
            if (gc.P6Impl != null)
            {
                Type t = Type.GetType(gc.P6Impl);
                if (t != null)
                {
                    return (IHIProperty)Activator.CreateInstance(t);
                }
            }
            return base.CreateProperty(gc);
        }
        /// <summary>
        /// Adds the current bond information to the base readout, so the exported content holds
        /// what is needed to call EstablishTrustedBond later.
        /// </summary>
        public async override Task<HIContent> ReadoutAllSettings()
        {
            HIContent hic = await base.ReadoutAllSettings();
            hic.boundInformation = bondInformation;
            return hic;
        }

        internal override HIPlatformConnectionState InitialConnectedState
        {
            get
            {
                return HIPlatformConnectionState.NotTrustedConnected;
            }
        }

        // Re-Initialize all cached stuff.
        internal async override Task ReInitializeAfterReconnect()
        {
            await DiscoverGNCharacteristics();
            await base.ReInitializeAfterReconnect();
        }

		/// <summary>
		/// Groups small handle reads into one command: [read-handles code, h1, h2, ...] while their
		/// total Size stays within MTU-3. Example: with MTU 23 and sizes 8, 8, 8, the third would
		/// make 24, above 20, so the first two are sent first. Larger characteristics are read one
		/// at a time, and characteristics that are not handle-controlled go to the base class last.
		/// Progress counts properties, not commands.
		/// </summary>
		public async override Task Read(IHIProperty[] properties, HIProgressReading progress = null)
		{
            if (properties != null && properties.Length > 0)
            {
                int totalProperties = properties.Length;
                int completedProperties = 0;
                List<IHIProperty> superCall = new List<IHIProperty>();
                List<byte> handles = new List<byte>();
                int size = 0;
                handles.Add(GnCommandReadHandles);
                foreach (IHIProperty p in properties)
                {
                    if (p != null)
                    {
                        // A property whose UUID has no characteristic in the server description
                        // makes ch null and throws on the next line.
                        var ch = serverDescription.LookupCharacteristicsByUUID(p.UUID);
                        int handle = ch.Handle;
                        if (IsHandleControlled(ch))
                        {
                            if (ch.TrustedBondRequired && State != HIPlatformConnectionState.TrustedConnected)
                                throw new NoTrustedBondException(device);
                            // Handle first for long reads
                            if (ch.Size > device.MTU-3)
                            {
                                await p.Read();
                                completedProperties += 1;
                                progress?.Invoke(this, completedProperties, totalProperties);
                            }
                            else
                            {
                                if (ch.Size + size > device.MTU - 3)
								{
									// The first entry of handles is the command byte, so Count-1
									// is the number of handles about to be sent.
									completedProperties += (handles.Count - 1);
									await WriteReadHandles(handles);
									progress?.Invoke(this, completedProperties, totalProperties);
									size = 0;
                                }
                                size += ch.Size;
                                handles.Add((byte)handle);
                            }
                        }
                        else
                        {
                            superCall.Add(p);
                        }
                    }
                }
				// Sends whatever is left in the batch. WriteReadHandles does nothing but reset the
				// list when it holds only the command byte.
				completedProperties += handles.Count - 1;
				await WriteReadHandles(handles);
				progress?.Invoke(this, completedProperties, totalProperties);
				if (superCall.Count > 0)
                    await base.Read(superCall.ToArray(), delegate(IHIPlatform p, int c, int t) { completedProperties += c; progress?.Invoke(this, completedProperties, totalProperties); });
            }
            else
                progress?.Invoke(this, 1, 1);
		}

        /// <summary>
        /// Resets or creates a wait for each handle before writing, so no reply can arrive
        /// unobserved, then writes the command and waits for every handle at once. The first failed
        /// wait fails the whole batch. Afterwards the list is reduced to the command byte, which
        /// Read relies on to start the next batch.
        /// </summary>
        private async Task WriteReadHandles(List<byte> handles)
        {
            if (handles.Count > 1)
            {
                for (int i = 1; i < handles.Count; i++)
                {
                    if (!waitQueue.TryGetValue(handles[i], out OutstandingWait wait))
                        waitQueue.Add(handles[i], wait = new OutstandingWait());
                    wait.Handle.Reset();
                    GATTCharacteristic x = serverDescription.LookupCharacteristicsByHandle(handles[i]);
                    wait = null;
                }

                Task[] waits = new Task[handles.Count];
                waits[0] = gnCommand.Write(new DataToWrite(() =>
                {
                    byte[] trustedData = handles.ToArray();
                    return encoder.Encrypt(trustedData);
                }));
                for (int i=1; i < handles.Count; i++)
                { 
                    waits[i] = WaitForResponse(handles[i]);
                }
                await Task.WhenAll(waits);
            }
			handles.Clear();
			handles.Add(GnCommandReadHandles);
        }

        // The read wait for the response
        // blocking;.
        private async Task WaitForResponse(byte handle)
        {
            if (waitQueue.TryGetValue(handle, out OutstandingWait re))
            {
                // This cannot be locked
                if (!await Task.Run(() => re.Handle.WaitOne(5 * 1000)))
                    re.Success = false;
                if (!re.Success)
                {
                    if (re.Disconnected)
                        throw new BLEDeviceDisconnectedException(device);
                    throw new HIPlatformException(device, re.ErrorCode);
                }
            }
        }

        // Switching on and off notification can go too fast so its better to throttle this.
        public async override Task AddChangeListeners(IHIProperty[] properties, PropertyChanged changeListeners)
        {
            skipWriteNotificationVector = true;
            BitVector vec = new BitVector(notificationVector);
            try
            {
                await base.AddChangeListeners(properties, changeListeners);
            }
            finally {
                skipWriteNotificationVector = false;
                if (!vec.Equals(notificationVector))
                    await WriteNotificationVector();
            }
        }
    }
}
