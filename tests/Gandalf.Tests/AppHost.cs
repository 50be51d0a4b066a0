using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using Android.Content;
using Common;
using Gandalf.Classes;
using Geofence.Plugin;
using Host;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;

namespace Gandalf.Tests
{
    /// <summary>
    /// The app started as Host starts it, on an emptied data folder: typed lines go to Execute, the
    /// screen on top is Current, and Restart quits and starts again on the same folder. The folder
    /// is one for the test process, as the app's caches keep the first one they see, like a phone's.
    /// </summary>
    sealed class AppHost : IDisposable
    {
        public AppHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "app-" + Environment.ProcessId);
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Start();
        }

        /// <summary>The app in demo mode on its main screen (the terms declined).</summary>
        public static AppHost Demo()
        {
            var app = new AppHost();
            app.Execute("set IsScrollAtBottom true");
            app.Execute("Footer.ButtonList[0].Click");
            return app;
        }

        /// <summary>Waits until done, checking every 100 ms, at most the given seconds.</summary>
        public static void Wait(Func<bool> done, int seconds = 10)
        {
            for (var i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
        }

        public string Folder { get; }

        public Presenter Session { get; private set; }

        /// <summary>What the start printed: the screens shown and any faults.</summary>
        public string Output { get; private set; }

        public IMvxViewModel Current => Session.CurrentViewModel;

        public string Execute(string line) => Session.Execute(line);

        public void Restart()
        {
            Quit();
            Start();
        }

        /// <summary>
        /// As the phone ends the app: the timers of its background managers end with it, and the volume
        /// sliders' three-second split check, which reads the app's model, runs out before the next start replaces it.
        /// </summary>
        void Quit()
        {
            Gandalf.ADLManager adl;
            if (Mvx.TryResolve(out adl))
                adl.OnManagerSystemShutdown();
            Session.Dispose();
            Model.IHearingModel model;
            if (Mvx.TryResolve(out model) && model.CurrentHearingSystem != null)
                Thread.Sleep(3500);
        }

        void Start()
        {
            Mvx.Reset();
            Singleton.Reset();
            // The geofence plugin's state is the process's: a new start finds it uninitialized and monitoring nothing.
            typeof(CrossGeofence).GetProperty("IsInitialized").SetValue(null, false);
            ((System.Collections.IDictionary)typeof(GeofenceImplementation).GetField("regions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CrossGeofence.Current)).Clear();
            Session = new Presenter();
            // Program.Start's steps, with the static demo-mode helper bound to this start's model as a new process would.
            Output = Session.Run(() =>
            {
                new Gandalf.Droid.Setup(new Context(Folder, Program.PackageName)).Initialize();
                var flags = BindingFlags.NonPublic | BindingFlags.Static;
                var helper = typeof(DemoModeHelper);
                var model = Mvx.GetSingleton<Model.IHearingModel>();
                helper.GetField("hearingModel", flags).SetValue(null, model);
                helper.GetField("persistenceManager", flags).SetValue(null, Singleton.Get<IPersistenceManager>().Result);
                model.PropertyChanged += (PropertyChangedEventHandler)helper.GetMethod("Hm_PropertyChanged", flags).CreateDelegate(typeof(PropertyChangedEventHandler));
                DemoModeHelper.Refresh();
                Mvx.RegisterSingleton<Gandalf.IGNPresenter>(Session);
                Mvx.Resolve<IMvxAppStart>().Start();
            });
        }

        public void Dispose()
        {
            Quit();
        }
    }
}
