using System;
using System.Linq;
using Android.Content;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Host
{
    public static class Program
    {
        public const string PackageName = "com.example.hearing";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Host <data folder>");
                return 2;
            }
            var context = new Context(args[0], PackageName);
            using (var session = new Presenter())
            {
                Console.WriteLine(HostSession.Help);
                Console.WriteLine(session.Run(() => Start(session, context)));
                while (!session.Ended)
                {
                    Console.Write("> ");
                    var line = Console.ReadLine();
                    if (line == null)
                        break;
                    Console.WriteLine(session.Execute(line));
                }
            }
            return 0;
        }

        /// <summary>The start, run on the UI thread: the platform's setup, then the app's first screen.</summary>
        public static void Start(HostSession session, Context context)
        {
            new Gandalf.Droid.Setup(context).Initialize();
            Mvx.RegisterSingleton<Gandalf.IGNPresenter>((Gandalf.IGNPresenter)session);
            Mvx.Resolve<IMvxAppStart>().Start();
        }
    }

    /// <summary>The view as the app's presenter: it knows the screen shown on top (a dialog floats over it).</summary>
    public class Presenter : HostSession, Gandalf.IGNPresenter
    {
        Type Gandalf.IGNPresenter.CurrentShownViewModel => Screens.LastOrDefault(s => !(s is Gandalf.ViewModels.DialogViewModel))?.GetType();
    }
}
