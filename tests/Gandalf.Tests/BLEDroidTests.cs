/*
 * Tests the Android BLE manager that BLEDroidManagerFactory builds on the Bluetooth adapter of a
 * test Context. Its State follows the adapter's SetState, and each change is raised through
 * OnStateChanged. Turning the adapter off ends a running scan, and a scan filtered on a random
 * service Guid starts, stops and finds nothing. Each test gets a data folder of its own, which
 * Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using BLE;
using BLE.Droid;
using Xunit;

namespace Gandalf.Tests
{
    public class BLEDroidTests : IDisposable
    {
        /// <summary>
        /// The Guid gives each instance its own folder, and xUnit builds a new instance for each
        /// test.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "bledroid-" + Guid.NewGuid());
        readonly Context context;
        readonly BluetoothAdapter adapter;

        public BLEDroidTests()
        {
            context = new Context(folder, "test.app");
            adapter = ((BluetoothManager)context.GetSystemService(Context.BluetoothService)).Adapter;
        }

        public void Dispose() => Directory.Delete(folder, true);

        async Task<IBLEManager> Manager() => (IBLEManager)await new BLEDroidManagerFactory(context).CreateInstance();

        [Fact]
        public async Task StateFollowsTheAdapterAndOffEndsTheScan()
        {
            var manager = await Manager();
            var reported = new List<BLEState>();
            manager.OnStateChanged += reported.Add;
            Assert.Equal(BLEState.PoweredOn, manager.State);

            manager.StartScanning((d, a, r) => { });
            // Turning the adapter off must report PoweredOff and end the scan without any call to
            // StopScanning.
            adapter.SetState(State.Off);
            Assert.Equal(BLEState.PoweredOff, manager.State);
            Assert.False(manager.IsScanning);

            adapter.SetState(State.On);
            Assert.Equal(BLEState.PoweredOn, manager.State);
            // Only changes after subscribing are reported, in order, so the starting PoweredOn is
            // not among them.
            Assert.Equal(new[] { BLEState.PoweredOff, BLEState.PoweredOn }, reported);
        }

        [Fact]
        public async Task ScanStartsStopsAndFindsNothing()
        {
            var manager = await Manager();
            var found = 0;
            // A freshly made service Guid matches no device, so the callback never runs.
            manager.StartScanning((d, a, r) => found++, new List<Guid> { Guid.NewGuid() });
            Assert.True(manager.IsScanning);
            manager.StopScanning();
            Assert.False(manager.IsScanning);
            Assert.Equal(0, found);
        }
    }
}
