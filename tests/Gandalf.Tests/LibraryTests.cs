/*
 * Checks how the app starts up on the emulated platform, and checks the remote BLE path through a
 * proxy. The first test starts an AppHost, then inspects the preferences file it writes, the
 * registered BLE and cloud managers, and a message that is presented as a dialog. The second test
 * builds a local BLE manager on a fake Android context and joins it to a remote manager through a
 * pair of in-memory Link ends. It then checks that adapter state and scan start/stop cross the
 * link.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using BLE;
using BLE.Droid;
using BLE.Remote;
using Cloud;
using Common;
using Common.ErrorHandling;
using Gandalf.ViewModels;
using MvvmCross.Platform;
using Xunit;

namespace Gandalf.Tests
{
    /// <summary>The parts as the start joins them, and as other code calls them where the app does not.</summary>
    public class LibraryTests
    {
        [Fact]
        public void TheStartJoinsEachPartAsThePhoneDoes()
        {
            using (var app = new AppHost())
            {
                // Expects exactly one preferences file, and that file holds the user-tracking
                // setting key.
                Assert.Contains("settings.entry.flow.usertracking", File.ReadAllText(Directory.GetFiles(Path.Combine(app.Folder, "shared_prefs")).Single()));
                Assert.Equal(BLEState.PoweredOn, Assert.IsType<BLEDroidManager>(Mvx.GetSingleton<IBLEManager>()).State);
                // One object is registered under both the class and the interface.
                Assert.Same(Mvx.GetSingleton<CloudManager>(), Mvx.GetSingleton<ICloudManager>());
                // Presents on the session, blocking on the Singleton task, and the message should
                // then show as the current dialog.
                app.Session.Run(() => Singleton.Get<LogManager>().Result.PresentMessage(MessageLevel.Information, LogSource.GandalfApp, "Note", "Seen"));
                Assert.Equal("Seen", Assert.IsType<DialogViewModel>(app.Current).MessageViewModel.Text);
            }
        }

        /// <summary>One end of an in-memory link: while connected, what one end sends the other receives.</summary>
        class Link : IBLEProxyConnection
        {
            public Link Other;
            public ManagerState State { get; private set; }
            public event BLEManagerData OnData;
            public event ManagerStateChanged OnManagerStateChanged;

            /// <summary>
            /// Wires both ends to each other, so either one can send to the other.
            /// </summary>
            public static Link Pair()
            {
                var end = new Link();
                end.Other = new Link { Other = end };
                return end;
            }

            public void SendCommand(string command, byte[] data)
            {
                // A send made while not connected is dropped without an error.
                if (State == ManagerState.CONNECTED)
                    Other.OnData?.Invoke(command, data);
            }

            public void Connect()
            {
                // Marks both ends connected and raises the state event on both, whichever end is
                // called.
                State = Other.State = ManagerState.CONNECTED;
                OnManagerStateChanged?.Invoke(State);
                Other.OnManagerStateChanged?.Invoke(State);
            }
        }

        [Fact]
        public async Task ARemoteManagerScansAndReportsTheAdapterThroughTheProxy()
        {
            // Each run uses its own temp folder, deleted at the end.
            var folder = Path.Combine(Path.GetTempPath(), "remote-" + Guid.NewGuid());
            var context = new Context(folder, "test.app");
            var adapter = ((BluetoothManager)context.GetSystemService(Context.BluetoothService)).Adapter;
            var local = (IBLEManager)await new BLEDroidManagerFactory(context).CreateInstance();
            var link = Link.Pair();
            // The proxy serves the local manager over one end, and the remote manager talks
            // through the other end.
            var proxy = new BLEProxy(link, local);
            var remote = (IBLEManager)await new RemoteManagerFactory(link.Other).CreateInstance();

            // The adapter is off before connecting, and the remote reads PoweredOff right after
            // connecting, so the state is sent on connection; the later change to On is then
            // forwarded.
            adapter.SetState(State.Off);
            link.Connect();
            Assert.Equal(BLEState.PoweredOff, remote.State);
            adapter.SetState(State.On);
            Assert.Equal(BLEState.PoweredOn, remote.State);

            // Starting a scan on the remote starts it on the local manager, and stopping it stops
            // it there too.
            remote.StartScanning((device, advertisement, rssi) => { }, null);
            Assert.True(local.IsScanning);
            remote.StopScanning();
            Assert.False(local.IsScanning);
            proxy.CloseAllDevices();
            Directory.Delete(folder, true);
        }
    }
}
