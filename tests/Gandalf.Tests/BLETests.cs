/*
 * Tests the BLE layer against an in-memory instrument instead of a radio. FakeDevice is its own
 * single service and gives out one FakeCharacteristic per UUID, which keeps whatever is written to
 * it. Connect starts a platform of the chosen interface type on such a device with the Palpatine5
 * GATT description. Tests then fetch properties through the platform and seed or inspect the
 * stored bytes directly. The remaining tests need no device: gain data coding, AES with mirrored
 * keys, trust key derivation, the operation queue's order and timeouts, advertisement parsing, and
 * the GATT description files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BLE;
using BLE.GATT;
using BLE.HI;
using BLE.HI.DFU;
using Xunit;

namespace Gandalf.Tests
{
    public class BLETests
    {
        // A connected instrument whose characteristics keep what is written and give it back on read.
        class FakeCharacteristic : IBLECharacteristics
        {
            public IBLEService Service { get; set; }
            public Guid UUID { get; set; }
            public string Name => "";
            public byte[] Data { get; set; }
            public BLEProperty Properties => BLEProperty.Read | BLEProperty.Write;
            /// <summary>
            /// Subscribers are dropped, so a characteristic never notifies; tests call Read
            /// explicitly instead.
            /// </summary>
            public event CharacteristicChanged OnCharacteristicChanged { add { } remove { } }
            public List<IBLEDescriptor> Descriptors => new List<IBLEDescriptor>();
            /// <summary>
            /// Replaces Data with the given array itself and always reports SUCCESS; the reliable
            /// flag is ignored.
            /// </summary>
            public Task<BLEStatusCode> Write(byte[] data, bool reliable = false) { Data = data; return Task.FromResult(BLEStatusCode.SUCCESS); }
            public Task<BLEStatusCode> Write(DataToWrite source, bool reliable = false) => Write(source(), reliable);
            /// <summary>
            /// Leaves Data untouched, so a read finds whatever the last write or the test put
            /// there.
            /// </summary>
            public Task<BLEStatusCode> Read() => Task.FromResult(BLEStatusCode.SUCCESS);
            public Task<List<IBLEDescriptor>> DiscoverDescriptors() => Task.FromResult(Descriptors);
        }

        class FakeDevice : IBLEDevice, IBLEService
        {
            /// <summary>
            /// Holds one characteristic per UUID, created on first request and kept afterwards, so
            /// the platform and the test share the same object.
            /// </summary>
            readonly Dictionary<Guid, FakeCharacteristic> values = new Dictionary<Guid, FakeCharacteristic>();
            public event DeviceStateChanged OnDeviceStateChanged;
            public event RSSINotify OnRSSIReceived { add { } remove { } }
            public event DeviceBondStateChanged OnDeviceBondStateChanged { add { } remove { } }
            public event DeviceNameChanged OnDeviceNameChanged { add { } remove { } }
            public string Name => "HI";
            public Guid UUID { get; } = Guid.NewGuid();
            /// <summary>
            /// Fixed at 176; RequestMTU returns this whatever size is asked for.
            /// </summary>
            public uint MTU => 176;
            /// <summary>
            /// Starts as Connected, so InitializePlatform meets a device that is already up.
            /// </summary>
            public BLEDeviceState State { get; private set; } = BLEDeviceState.Connected;
            /// <summary>
            /// When set, DiscoverServices fails, so the next reinitialization of a platform on this
            /// device cannot complete.
            /// </summary>
            public bool Unreadable;
            public BLEBondState BondedState => BLEBondState.Bonded;
            public List<IBLEService> Services => new List<IBLEService> { this };
            public IBLEDevice Device => this;
            public List<IBLECharacteristics> Characteristics => values.Values.ToList<IBLECharacteristics>();
            public Task<BLEDeviceState> Connect(int timeout = -1, bool autoConnect = true) => Task.FromResult(State);
            public Task<BLEDeviceState> Disconnect() => Task.FromResult(State);
            /// <summary>
            /// The exception is thrown by the call itself, not inside the returned task.
            /// </summary>
            public Task<List<IBLEService>> DiscoverServices(List<Guid> serviceUUIDs = null) => Unreadable ? throw new BLEDeviceReadException(this) : Task.FromResult(Services);
            public Task<BLEBondState> CreateBond() => Task.FromResult(BondedState);
            public Task<uint> RequestMTU(uint request) => Task.FromResult(MTU);
            /// <summary>
            /// Creates a characteristic for every UUID asked for; a null list throws in Select, so
            /// callers must name their UUIDs.
            /// </summary>
            public Task<List<IBLECharacteristics>> DiscoverCharacteristics(List<Guid> uuids = null) => Task.FromResult(uuids.Select(Value).ToList<IBLECharacteristics>());

            /// <summary>
            /// State changes before the event fires, so handlers that read State see the new value.
            /// </summary>
            public void Raise(BLEDeviceState state) { State = state; OnDeviceStateChanged?.Invoke(this); }

            public FakeCharacteristic Value(Guid uuid)
            {
                if (!values.TryGetValue(uuid, out var c))
                    values[uuid] = c = new FakeCharacteristic { UUID = uuid, Service = this };
                return c;
            }
        }

        /// <summary>
        /// Always loads the Palpatine5 description whatever the interface type, and sets the type
        /// before InitializePlatform runs. It returns the device too, so tests can drive its state
        /// and stored bytes.
        /// </summary>
        static async Task<(T platform, FakeDevice device)> Connect<T>(T platform, HIInterfaceType type) where T : BasePlatform
        {
            var device = new FakeDevice();
            platform.InterfaceType = type;
            await platform.InitializePlatform(device, await new GATTDescriptionManager().GetDescription(GATTDescriptionPlatform.Palpatine5));
            return (platform, device);
        }

        /// <summary>
        /// Entry i has SoftOffset 4i-24 and LoudOffset 8-4i: i=0 gives -24 and 8, i=9 gives 12 and
        /// -28, all within sbyte.
        /// </summary>
        static GainHandle[] Handles(int count) => Enumerable.Range(0, count).Select(i => new GainHandle { SoftOffset = (sbyte)(4 * i - 24), LoudOffset = (sbyte)(8 - 4 * i) }).ToArray();

        [Fact]
        public void GainDataDecodesWhatItEncodes()
        {
            // Covers one sample per generation: three values for P4/P5, and P6 and D1 samples with
            // 9 and 10 handles. Each must survive an encode and a decode.
            var p4p5 = new GainInfoBLE(-3, 7, 4);
            var p6 = new GainInfoBLE(-8, 4, 24, 2, 7, Handles(9));
            var d1 = new GainInfoBLE(0, -24, 12, 0, 8, Handles(10));
            Assert.Equal(p4p5, GainDataUtility.CreateGainInfoFromGainDataP4P5(GainDataUtility.CreateGainDataFromGainInfo(p4p5)));
            Assert.Equal(p6, GainDataUtility.CreateGainInfoFromGainDataP6(GainDataUtility.CreateGainDataFromGainInfo(p6)));
            Assert.Equal(d1, GainDataUtility.CreateGainInfoFromGainDataD1(GainDataUtility.CreateGainDataFromGainInfo(d1)));
            // p6 differs from the default P6 value, so the round trip above tests more than two
            // defaults being equal.
            Assert.True(p6 != GainInfoBLE.Default(true, 9));
            // All programs in one value: 11 programs of 12 bytes (P6) or 9 of 13 bytes (D1).
            var all = new GNAllGainData { Data = Enumerable.Repeat(GainDataUtility.CreateGainDataFromGainInfo(p6), 11).SelectMany(b => b).ToArray() };
            Assert.All(all.GetGainInfos(), g => Assert.Equal(p6, g));
            // Reuses the same object with D1-sized data. Program 8 is the last of nine 13-byte
            // entries, starting at byte 104 of the 117.
            all.Data = Enumerable.Repeat(GainDataUtility.CreateGainDataFromGainInfo(d1), 9).SelectMany(b => b).ToArray();
            Assert.Equal(d1, all.GetGainInfo(8));
            Assert.Equal(new[] { 2, -1, 6 }, new[] { 6, -5, 24 }.Select(GainDataUtility.ConvertValueFromP4P5RangeToP6D1Range));
        }

        [Fact]
        public async Task CharacteristicCodecsDecodeWhatTheyEncode()
        {
            // On the fake, this platform reaches TrustedConnected, while HandleBasedPlatform on
            // Palpatine4 stops at NotTrustedConnected.
            var (platform, device) = await Connect(new CharacteristicsBasedPlatform(), HIInterfaceType.Palpatine5);
            Assert.Equal(HIPlatformConnectionState.TrustedConnected, platform.State);

            var mic = await platform.Get<GNMicAttenuation>();
            await mic.SetMicrophoneAttenuation(7);
            // The write reaches the fake's store for the property's UUID, so the bytes sent can be
            // read back there.
            Assert.Equal(new byte[] { 7 }, device.Value(mic.UUID).Data);
            // The two-byte form carries the active program in front of the volume.
            var program = await platform.Get<GNCurrentActiveProgram>();
            device.Value(program.UUID).Data = new byte[] { 2 };
            var stream = await platform.Get<GNStreamAttenuation>();
            device.Value(stream.UUID).Data = new byte[] { 0, 0 };
            // One Read over both properties loads program index 2. SetStreamAttenuation then puts
            // that index in front of the new volume, leaving {2, 9} on the device.
            await platform.Read(new IHIProperty[] { program, stream });
            await stream.SetStreamAttenuation(9);
            // Reading again makes the getters decode the stored bytes rather than what was only
            // set.
            await stream.Read();
            Assert.Equal(new byte[] { 2, 9 }, device.Value(stream.UUID).Data);
            Assert.Equal(9, stream.GetStreamAttenuation());
            Assert.Equal(2, stream.GetProgramIndex());

            var name = await platform.Get<GNProgramName>();
            // The name contains a non-ASCII letter, so the string coding is tested beyond ASCII.
            await name.SetProgramName("Café");
            Assert.Equal("Café", await name.ReadString());

            var gain = await platform.Get<GNGainData>();
            await gain.SetGainInfo(new GainInfoBLE(-3, 7, 4));
            await gain.Read();
            Assert.Equal(new GainInfoBLE(-3, 7, 4), gain.GetGainInfo());

            // Set p holds bytes p to p+7, e.g. set 1 is 1..8. Four sets of 8 bytes match the
            // 32-byte value seeded below.
            var features = Enumerable.Range(0, 4).Select(p => new StandardFeaturesBLE(Enumerable.Range(p, 8).Select(b => (byte)b).ToArray())).ToArray();
            var allFeatures = await platform.Get<GNAllStdFeatures>();
            // The property is first read from a 32-byte zero value, so SetAllStdFeatures starts
            // from a loaded value of full length.
            device.Value(allFeatures.UUID).Data = new byte[32];
            await allFeatures.Read();
            await allFeatures.SetAllStdFeatures(features);
            await allFeatures.Read();
            Assert.Equal(features, allFeatures.GetAllStdFeatures());

            // Compared with the == operator after a serialize and deserialize round trip.
            var bond = new TrustedBondInformation(3, new byte[] { 0xAB, 0x01 });
            Assert.True(bond == TrustedBondInformation.Deserialize(bond.Serialize()));
        }

        [Fact]
        public async Task AReconnectThatCannotBeReinitializedReleasesItsWaitersAsADrop()
        {
            var (platform, device) = await Connect(new CharacteristicsBasedPlatform(), HIInterfaceType.Palpatine5);
            await platform.Get<GNMicAttenuation>();
            // A drop, then a reconnect on which service discovery throws, so the platform cannot
            // reinitialize.
            device.Raise(BLEDeviceState.Disconnected);
            device.Unreadable = true;
            device.Raise(BLEDeviceState.Connected);
            var waiting = platform.WaitForConnect();
            // WhenAny returns the waiting task only if it finishes within the 5 s delay, so
            // Assert.Same fails on a hang.
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(5000)));
            Assert.Equal(HIPlatformConnectionState.Disconnected, platform.State);
        }

        /// <summary>
        /// The generations read stream status codes in opposite ways: on Palpatine5, 0 means
        /// connected and 4 does not; on Denmark1HH it is the reverse.
        /// </summary>
        [Theory]
        [InlineData(HIInterfaceType.Palpatine5, 0, true)]
        [InlineData(HIInterfaceType.Palpatine5, 4, false)]
        [InlineData(HIInterfaceType.Denmark1HH, 4, true)]
        [InlineData(HIInterfaceType.Denmark1HH, 0, false)]
        public async Task StreamStatusReadsTheCodesOfItsGeneration(HIInterfaceType type, byte code, bool connected)
        {
            var (platform, device) = await Connect(new CharacteristicsBasedPlatform(), type);
            var status = await platform.Get<GNStreamStatus>();
            device.Value(status.UUID).Data = new byte[] { code };
            await status.Read();
            Assert.Equal(connected, status.IsConnected);
        }

        [Theory]
        [InlineData(0x01, HIPlatformBatteryLevel.Critical)]
        [InlineData(0x05, HIPlatformBatteryLevel.Low)]
        [InlineData(0x40, HIPlatformBatteryLevel.Normal)]
        public async Task BatteryByteGivesTheBatteryLevel(byte value, HIPlatformBatteryLevel level)
        {
            var (platform, device) = await Connect(new HandleBasedPlatform(), HIInterfaceType.Palpatine4);
            Assert.Equal(HIPlatformConnectionState.NotTrustedConnected, platform.State);
            // Seeded by UUID directly, as no property object for the battery is fetched first.
            device.Value(GNConstants.GNBatteryLevel).Data = new byte[] { value };
            Assert.Equal(level, await platform.GetBatteryLevel());
        }

        [Fact]
        public void AesRoundTripNeedsTheMirroredKeys()
        {
            // appKey is bytes 0..31 and hiKey the same bytes reversed. The two ends get them in
            // mirrored order, and wrong uses hiKey for both.
            byte[] appKey = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray(), hiKey = Enumerable.Reverse(appKey).ToArray();
            var app = new AESDeEncoder();
            app.SetKeys(hiKey, appKey);
            var hi = new AESDeEncoder();
            hi.SetKeys(appKey, hiKey);
            var wrong = new AESDeEncoder();
            wrong.SetKeys(hiKey, hiKey);
            // The text is 34 bytes, more than two 16-byte AES blocks, so multi-block data is
            // covered.
            var text = Encoding.UTF8.GetBytes("HI says hi, in more than one block");
            // Each call gets its own copy, so text stays unchanged for the comparisons below.
            var first = app.Encrypt((byte[])text.Clone());
            var second = app.Encrypt((byte[])text.Clone());
            Assert.NotEqual(text, first);
            // Two encryptions of the same text differ, yet both decrypt, so the output depends on
            // more than key and text.
            Assert.NotEqual(first, second);
            Assert.Equal(text, hi.Decrypt((byte[])first.Clone()));
            Assert.Equal(text, hi.Decrypt((byte[])second.Clone()));
            // With unmatched keys, decryption yields bytes other than the text; no exception is
            // expected.
            Assert.NotEqual(text, wrong.Decrypt(first));
        }

        /// <summary>
        /// Runs the whole derivation with a fresh handler and coder. The passcode step takes the
        /// challenge's first 20 bytes, and the shared app key starts as 16 zero bytes. It returns
        /// the auth for arguments 4 and 7 together with the resulting shared key.
        /// </summary>
        static (byte[] auth, byte[] shared) Derive(ushort version, byte[] challenge, string passcode)
        {
            var keys = new P6TrustKeyHandler(version, 0);
            var coder = new AESDeEncoder();
            keys.UpdateChallenge(challenge, coder);
            keys.SetPasscode(challenge.Take(20).ToArray(), passcode);
            keys.SetSharedAppKey(new byte[16]);
            keys.GenerateKeys(coder);
            return (keys.GenerateAuth(coder, 4, 7), keys.SharedAppKey);
        }

        [Fact]
        public void TrustKeysFollowOnlyFromTheirInput()
        {
            // Byte i is i*7, at most 245 at i=35. The changed copy flips the low bit of byte 30,
            // which lies outside the 20 bytes handed to SetPasscode.
            var challenge = Enumerable.Range(0, 36).Select(i => (byte)(i * 7)).ToArray();
            var changed = (byte[])challenge.Clone();
            changed[30] ^= 1;
            var keys = Derive(2, challenge, "1234");
            Assert.Equal(keys.auth, Derive(2, challenge, "1234").auth);
            Assert.Equal(keys.shared, Derive(2, challenge, "1234").shared);
            // The 4 and 7 given to GenerateAuth show up in the first six auth bytes.
            Assert.Equal(new byte[] { 0, 0, 4, 0, 4, 7 }, keys.auth.Take(6));
            // The version, the challenge and the passcode each change the derived keys on their
            // own.
            Assert.NotEqual(keys.shared, Derive(1, challenge, "1234").shared);
            Assert.NotEqual(keys.shared, Derive(2, changed, "1234").shared);
            Assert.NotEqual(keys.auth, Derive(2, challenge, "1235").auth);
        }

        [Fact]
        public async Task OperationQueueRunsOneAtATimeAndTimesOut()
        {
            var queue = new OperationQueue<object>();
            var device = new FakeDevice();
            var started = new List<string>();
            SafeAction<object> Run(string name) => () => { started.Add(name); return Task.FromResult<object>(name); };
            Guid uuid = Guid.NewGuid();
            // A read that never completes and blocks the queue until the queue's timeout.
            var hanging = queue.InvokeRead(device, Guid.NewGuid(), "hanging", () => new TaskCompletionSource<object>().Task);
            // The pause lets the hanging read start, so the later operations queue behind it.
            await Task.Delay(1000);
            var read = queue.InvokeRead(device, Guid.NewGuid(), "read", Run("read"));
            var oldWrite = queue.InvokeWrite(device, uuid, "old", Run("old"));
            var newWrite = queue.InvokeWrite(device, uuid, "new", Run("new"));
            // Two writes to the same UUID while queued: the older is cancelled and only the newer
            // stays.
            await Assert.ThrowsAsync<BLEDeviceOperationCanceledException>(() => oldWrite);
            await Task.Delay(200);
            // Nothing else has started 200 ms later, so the queue runs one operation at a time.
            Assert.Empty(started);
            await Assert.ThrowsAsync<TimeoutBLEException>(() => hanging);
            Assert.Equal("new", await newWrite);
            Assert.Equal("read", await read);
            // The queued operations ran in order after the timeout; the cancelled write never ran.
            Assert.Equal(new[] { "read", "new" }, started);
        }

        [Fact]
        public void AdvertisementPackageParsesServicesNameAndMakerData()
        {
            var maker = new byte[31];
            maker[0] = 0x89;
            maker[2] = 0x12;
            maker[8] = 0x35;
            BitConverter.GetBytes(0x01020304u).CopyTo(maker, 15);
            BitConverter.GetBytes(0x05060708u).CopyTo(maker, 27);
            // The GUID's N-form hex is big-endian, and reversing it gives the little-endian order
            // in which advertisements carry 128-bit UUIDs.
            var lea = Enumerable.Reverse(Convert.FromHexString(GNConstants.LeaService.ToString("N")));
            // Each structure is a length byte counting its type and data, then the type: 0x07 for
            // 128-bit services, 0x03 for 16-bit services (0xFDF0 little-endian), 0x09 for the
            // complete name, 0xFF for maker data. The maker bytes are split over two 0xFF
            // structures. The second repeats the 0x89 0x00 prefix and carries the last 15 bytes.
            var data = new byte[] { 17, 0x07 }.Concat(lea).Concat(new byte[] { 3, 0x03, 0xF0, 0xFD })
                .Concat(new byte[] { 5, 0x09 }).Concat(Encoding.UTF8.GetBytes("Left"))
                .Concat(new byte[] { 17, 0xFF }).Concat(maker.Take(16))
                .Concat(new byte[] { 18, 0xFF, 0x89, 0 }).Concat(maker.Skip(16)).ToArray();
            var package = new BLEAdvertisementPackage(data);
            Assert.Equal(new[] { GNConstants.LeaService, GNConstants.ASHAService }, package.Services);
            Assert.Equal("Left", package.CompleteLocalName);
            Assert.Equal("C1.2", package.HardwarePlatform);
            Assert.True(package.IsLeftSide);
            Assert.Equal(2, package.Brand);
            Assert.Equal(3, package.DeviceReceiverConfig);
            // ProductID's bytes 15 to 18 straddle the split, so the parser must continue the
            // second part where the first ended.
            Assert.Equal(0x01020304u, package.ProductID);
            Assert.Equal(0x05060708u, package.LastFittedId);
            // A ToBytes and FromBytes round trip must keep the services and product id.
            var copy = BLEAdvertisementPackage.FromBytes(package.ToBytes());
            Assert.Equal(package.Services, copy.Services);
            Assert.Equal(package.ProductID, copy.ProductID);
            // A lone name structure whose length byte claims more data than follows must still
            // parse, with no services.
            Assert.Empty(new BLEAdvertisementPackage(new byte[] { 9, 0x09, 0x4C }).Services);
        }

        [Fact]
        public async Task GattDescriptionsNameEachCharacteristicAndItsProperty()
        {
            var manager = new GATTDescriptionManager();
            var assembly = typeof(IHIProperty).Assembly;
            foreach (GATTDescriptionPlatform platform in Enum.GetValues(typeof(GATTDescriptionPlatform)))
            {
                var all = (await manager.GetDescription(platform)).Services.SelectMany(s => s.Characteristics).ToList();
                // For every platform, each RefName must name a type in the BLE assembly that
                // implements IHIProperty. Any P6Impl must be a subtype of that type.
                Assert.All(all, c => Assert.True(typeof(IHIProperty).IsAssignableFrom(assembly.GetType(c.RefName)), c.RefName));
                Assert.All(all.Where(c => c.P6Impl != null), c => Assert.True(assembly.GetType(c.RefName).IsAssignableFrom(assembly.GetType(c.P6Impl)), c.P6Impl));
                var handles = all.Where(c => c.Handle > 0).Select(c => c.Handle).ToList();
                // Nonzero handles must be unique and lie within 1 to 128; zero means the
                // characteristic has no handle.
                Assert.Equal(handles.Count, handles.Distinct().Count());
                Assert.All(handles, h => Assert.InRange(h, 1, 128));
            }
            var common = await manager.GetDescription(GATTDescriptionPlatform.Palpatine4);
            Assert.Equal("Battery Level", common.LookupCharacteristicsByUUID(GNConstants.GNBatteryLevel).Name);
            Assert.Equal("Hearing Instrument", common.LookupCharacteristicsByRefName(typeof(GNLeftRight).FullName).Service.Name);
            var gain = common.LookupCharacteristicsByRefName(typeof(GNGainData).FullName);
            // Lookup by handle must return the very object found by reference name.
            Assert.Same(gain, common.LookupCharacteristicsByHandle(gain.Handle));
            var dfu = await manager.GetDescription(GATTDescriptionPlatform.Palpatine6DFU);
            Assert.Equal(typeof(DFUFlashWrt).FullName, dfu.LookupCharacteristicsByUUID(GNConstants.DFUFlashWrt).RefName);
        }
    }
}
