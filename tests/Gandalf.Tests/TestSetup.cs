using System;
using System.IO;
using Android.Content;
using Common;
using Common.ErrorHandling;
using Model;
using Newtonsoft.Json;
using Persistence;
using Persistence.Droid;

namespace Gandalf.Tests
{
    /// <summary>
    /// What the platform puts into Singleton before the app starts: persistence over the Android
    /// stand-in's context in a fresh folder, the log manager, and the cloud's instrument checker data.
    /// </summary>
    static class TestSetup
    {
        public static string Data(string name)
        {
            using (var reader = new StreamReader(typeof(Resources.Strings).Assembly.GetManifestResourceStream("Resources." + name)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns the data folder (a fresh one unless given: the same folder is a restart); delete it when done.
        /// </summary>
        public static string InstallManagers(string folder = null)
        {
            folder = folder ?? Path.Combine(Path.GetTempPath(), "gandalf-" + Guid.NewGuid());
            Singleton.Reset();
            Singleton.Set<IPersistenceManager>(new PersistenceDroidManagerFactory(new Context(folder, "test.app")));
            Singleton.Set<LogManager>(new LazySingletonFactory(() => new LogManager(null)));
            Singleton.Get<IPersistenceManager>().Wait();
            HearingInstrumentCheckerJSON.LoadHearingInstrumentCheckerJson(JsonConvert.DeserializeObject<Connectivity>(Data("HearingInstrumentChecker.json")));
            return folder;
        }
    }
}
