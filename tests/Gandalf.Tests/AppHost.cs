using System;
using System.IO;
using Android.Content;
using Common;
using Host;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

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

        /// <summary>As the phone ends the app: the timers of its background managers end with it.</summary>
        void Quit()
        {
            Gandalf.ADLManager adl;
            if (Mvx.TryResolve(out adl))
                adl.OnManagerSystemShutdown();
            Session.Dispose();
        }

        void Start()
        {
            Mvx.Reset();
            Singleton.Reset();
            Session = new Presenter();
            Output = Session.Run(() => Program.Start(Session, new Context(Folder, Program.PackageName)));
        }

        public void Dispose()
        {
            Quit();
        }
    }
}
