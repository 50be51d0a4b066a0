/*
 * Runs the app's background jobs inside an AppHost and checks them from outside. Fake is a
 * DispatchProxy that answers any interface from a per-member table and counts the calls made to
 * it. The tests register these fakes with Mvx, or hand them to a manager's constructor, and then
 * drive the real managers. Until polls a condition so a test can wait for work the app starts on
 * its own. Fake.Set changes an answer between calls, which is how busy states are switched on and
 * off within one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Cloud;
using Gandalf.Migration;
using Model;
using MvvmCross.Platform;
using Persistence;
using ReSound.XPlatform.Helpers;
using Xunit;

namespace Gandalf.Tests
{
    /// <summary>
    /// The jobs that run without a screen: usage-log and device-history uploads, analytics tracking,
    /// migration. The uploads need live instruments, which the phone stand-in has none of, so the
    /// instruments (and the model holding them) are fakes put where the app resolves them.
    /// </summary>
    public class BackgroundTests
    {
        /// <summary>
        /// An interface answered by member name from a table (a value, or a function of the call's
        /// arguments); other members give their type's default. Notes each member called.
        /// </summary>
        public class Fake : DispatchProxy
        {
            /// <summary>
            /// Keyed by member name, with property getters stored without their "get_" prefix, so
            /// "IsStreamingAudio" answers the property getter. Overloads of one method share a
            /// single entry.
            /// </summary>
            readonly Dictionary<string, object> answers = new Dictionary<string, object>();
            /// <summary>
            /// Every invocation is appended here, whether or not it has an answer. The list is also
            /// the lock object for both collections, because the app's background work may call a
            /// fake while the test reads or sets it.
            /// </summary>
            readonly List<string> calls = new List<string>();

            /// <summary>
            /// DispatchProxy.Create returns an object that is both T and Fake, so Set and Count can
            /// later cast the T back. Pairs are applied in order, so a member given twice keeps its
            /// last answer.
            /// </summary>
            public static T Of<T>(params (string Member, object Answer)[] answers)
            {
                var fake = DispatchProxy.Create<T, Fake>();
                foreach (var (member, answer) in answers)
                    Set(fake, member, answer);
                return fake;
            }

            /// <summary>
            /// The cast throws InvalidCastException for any object that did not come from Of. The
            /// new answer applies from the next call onward.
            /// </summary>
            public static void Set(object fake, string member, object answer)
            {
                var f = (Fake)fake;
                lock (f.calls) f.answers[member] = answer;
            }

            /// <summary>
            /// Matches names exactly, so a property is counted under its name without "get_".
            /// </summary>
            public static int Count(object fake, string member)
            {
                var f = (Fake)fake;
                lock (f.calls) return f.calls.Count(c => c == member);
            }

            /// <summary>
            /// The name is recorded and looked up under the lock. A member with no answer returns a
            /// default: a zeroed value for value types (false, 0, an enum's zero), and null for
            /// void and every reference type, including Task.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                var member = method.Name.StartsWith("get_") ? method.Name.Substring(4) : method.Name;
                object answer;
                lock (calls)
                {
                    calls.Add(member);
                    if (!answers.TryGetValue(member, out answer))
                        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
                }
                // A Func answer runs outside the lock with the call's arguments, so it can do its
                // own work, such as adding to a list. Any other answer is returned as stored, so a
                // stored Task is the same completed object on every call.
                return answer is Func<object[], object> f ? f(args) : answer;
            }
        }

        /// <summary>
        /// Polls at most 50 times with 100 ms between checks, about five seconds in all. It then
        /// asserts once more, so a condition never met fails the test instead of passing quietly.
        /// </summary>
        static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        /// <summary>
        /// A monaural-left system reported as fully connected, with hi as the only member of both
        /// instrument lists. Every other member answers its default.
        /// </summary>
        static IHearingSystem Connected(IHearingInstrument hi) => Fake.Of<IHearingSystem>(("GetHearingSystemConfiguration", HearingSystemConfiguration.MonauralLeft),
            ("HearingSystemFullyConnected", true), ("HearingInstruments", new List<IHearingInstrument> { hi }), ("GetConnectedHearingInstruments", new List<IHearingInstrument> { hi }));

        [Fact]
        public async Task UsageLogsGoOutFromTheStartOnceTheCloudMayLogAndWaitWhileTheInstrumentsAreBusy()
        {
            using (var app = new AppHost())
            {
                // Counting GetADLInfoAsync calls shows how many uploads got as far as reading the
                // instruments.
                var hi = Fake.Of<IHearingInstrument>(("GetADLInfoAsync", Task.FromResult(new ADLInfo(1, new byte[] { 1, 2 }))));
                var update = Fake.Of<IFirmwareUpdateManager>();
                Mvx.RegisterSingleton<IHearingModel>(Fake.Of<IHearingModel>(("LiveHearingSystem", Connected(hi))));
                Mvx.RegisterSingleton<IFirmwareUpdateManager>(update);

                // The manager the start made tried once and waits for the cloud, with which the
                // start registered the app: when it may log data, the upload goes out within a
                // second and stops at the licence.
                var cloud = Mvx.GetSingleton<CloudManager>();
                await Until(() => cloud.CurrentRegistrationInfo != null);
                // Availability (true, true) lets the cloud log, which releases the upload waiting
                // from the start.
                cloud.SetTestCloudAvailability(new CloudAvailabilityInfo(true, true));
                await Until(() => Fake.Count(hi, "GetADLInfoAsync") == 1);
                var adl = Mvx.GetSingleton<ADLManager>();
                // A forced call reads the instrument again and then fails at the licence: a
                // CloudException wrapping a ServiceException with 403.
                var refused = await Assert.ThrowsAsync<CloudException>(() => adl.SendADLDataAsync(true));
                Assert.Equal(HttpStatusCode.Forbidden, Assert.IsType<ServiceException>(refused.InnerException).StatusCode);

                // Streaming, a fine-tuning or a firmware install going on, or a cloud that may not
                // log: skipped before the instruments are read.
                Fake.Set(hi, "IsStreamingAudio", true);
                // Each busy flag is reset before the next one is set, so each check isolates one
                // reason to skip.
                Assert.False(await adl.SendADLDataAsync(true));
                Fake.Set(hi, "IsStreamingAudio", false);
                Fake.Set(hi, "ApplyingRemoteFineTuningPackage", true);
                Assert.False(await adl.SendADLDataAsync(true));
                Fake.Set(hi, "ApplyingRemoteFineTuningPackage", false);
                Fake.Set(update, "OngoingFirmwareUpdate", true);
                Assert.False(await adl.SendADLDataAsync(true));
                Fake.Set(update, "OngoingFirmwareUpdate", false);
                // With logging not allowed, CanLogData is false and the upload is skipped.
                cloud.SetTestCloudAvailability(new CloudAvailabilityInfo(false, false));
                Assert.False(await adl.SendADLDataAsync(true));
                // Two reads: the start's upload and the refused forced call. None of the four
                // skipped calls reached the instrument.
                Assert.Equal(2, Fake.Count(hi, "GetADLInfoAsync"));
            }
        }

        [Fact]
        public async Task DeviceHistoryIsKeptOnlyOnceSentAndSentAgainOnlyForNewFirmwareOrFitting()
        {
            using (var app = new AppHost())
            {
                var settings = Mvx.GetSingleton<IPersistenceManager>();
                // The UUID, firmware revision and fitting id are what decide whether a record
                // counts as new.
                var hi = Fake.Of<IHearingInstrument>(("UUID", "hi-1"), ("State", HearingInstrumentState.Connected),
                    ("Info", new Model.HearingInstrumentInfo { FirmwareRevision = "1.0" }), ("LastFittedId", 7UL));

                // The app's repository hands the record to its CloudManager, which may not log data
                // before the app is registered: nothing is kept, so it goes again next time.
                await Mvx.GetSingleton<IDHRRepository>().SendDRHData(hi);
                // The table reads as empty, so the refused send left nothing stored.
                Assert.Equal("", settings.GetUserSettingAsString(DHRRepository.DHRTable));

                var sent = new List<object>();
                // The answer is a Func, so each send records its first argument and returns a
                // completed task.
                var cloud = Fake.Of<ICloudManager>(("CloudAvailability", new CloudAvailabilityInfo(true, true)),
                    ("SendDeviceHistoryRecordsAsync", (Func<object[], object>)(args => { sent.Add(args[0]); return Task.CompletedTask; })));
                // Built directly with fakes. The repository writes to the app's real settings and
                // sends through the fake cloud.
                var manager = new DHRManager(Fake.Of<IHearingModel>(("LiveHearingSystem", Connected(hi))), cloud, new DHRRepository(settings, cloud));
                // The constructor sends once for the connected instrument without being asked, so
                // the test waits for that send.
                await Until(() => sent.Count == 1);
                // With firmware and fitting unchanged, this explicit send adds nothing, which
                // Single below confirms.
                await manager.SendDHRAsync(hi);
                Assert.Same(hi, Assert.Single(sent));
                Assert.Contains("\"hi-1\"", settings.GetUserSettingAsString(DHRRepository.DHRTable));
                // A new firmware revision, 1.0 to 1.1, makes the same instrument count as new.
                Fake.Set(hi, "Info", new Model.HearingInstrumentInfo { FirmwareRevision = "1.1" });
                await manager.SendDHRAsync(hi);
                Assert.Equal(2, sent.Count);
            }
        }

        [Fact]
        public void TrackingReachesTheAnalyticsServiceWithEachEventsSourceOnlyWithTheStoredAnalyticsConsent()
        {
            using (var app = AppHost.Demo())
            {
                // Each tracking call appends one line to this file.
                var log = Path.Combine(app.Folder, "files", "analytics.log");
                app.Execute("More.Menu.MenuItemClick More.Menu.Groups[1].Items[0]");
                // Without stored consent only the opt-in state is written, and the page visit is
                // not logged.
                Assert.Equal(new[] { "opt-in False" }, File.ReadAllLines(log));

                Mvx.GetSingleton<IPersistenceManager>().SetUserSetting("settings.cloud.isAnalyticsAvaliable", true);
                // Restarting makes the app read the consent stored just above.
                app.Restart();
                app.Execute("More.Menu.MenuItemClick More.Menu.Groups[1].Items[0]");
                app.Execute("back");
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[1]");
                var lines = File.ReadAllLines(log);
                Assert.Equal(new[] { "opt-in False", "opt-in True" }, lines.Take(2));
                Assert.Contains("page About", lines);
                // The event's source goes as a dimension just before it.
                Assert.Equal("dimension Watch SmartPhone", lines[Array.FindIndex(lines, l => l.StartsWith("event ProgramSelected")) - 1]);
                app.Execute("watch bass 8");
                // The edit is reported with program index 1, the program selected above.
                Assert.Contains(File.ReadAllLines(log), l => l.StartsWith("event SoundEnhancerEdited Activity Bass ProgramIndex:1,"));
            }
        }

        /// <summary>
        /// Appends its Name to the shared Log when executed; Applies alone decides IsApplicable.
        /// </summary>
        class Step : IMigrationTask
        {
            public List<string> Log;
            public string Name;
            public bool Applies;
            public bool IsApplicable() => Applies;
            public void Execute() => Log.Add(Name);
        }

        [Fact]
        public void MigrationRunsTheApplicableTasksOnceInOrder()
        {
            using (var app = new AppHost())
            {
                var log = new List<string>();
                var migration = Mvx.GetSingleton<MigrationManager>();
                // The order b, skipped, a is not alphabetical, so the result shows that insertion
                // order is kept.
                foreach (var (name, applies) in new[] { ("b", true), ("skipped", false), ("a", true) })
                    migration.AddTask(new Step { Log = log, Name = name, Applies = applies });
                migration.Execute();
                // The second run adds nothing, so each task runs at most once.
                migration.Execute();
                Assert.Equal(new[] { "b", "a" }, log);
            }
        }
    }
}
