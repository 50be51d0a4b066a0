using System;
using System.Linq;
using Android.App;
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
            // The phone's screen and notification shade: what the app opens or posts there is printed.
            context.ActivityStarted += intent => session.Say("phone: opens " + intent.Action);
            ((NotificationManager)context.GetSystemService(Context.NotificationService)).Posted += n => session.Say("phone: notification " + n.Title + ": " + n.Text);
            new Gandalf.Droid.Setup(context).Initialize();
            Mvx.RegisterSingleton<Gandalf.IGNPresenter>((Gandalf.IGNPresenter)session);
            Mvx.Resolve<IMvxAppStart>().Start();
        }
    }

    /// <summary>
    /// The view as the app's presenter: it knows the screen shown on top (a dialog floats over it)
    /// and tells the navigation flows what is shown and closed. Pages shown one above another, and
    /// view models shown inside a frame of their own part (a fitting-rating page in its parent), are
    /// one screen on a phone: closing the lower one closes those above it.
    /// </summary>
    public class Presenter : HostSession, Gandalf.IGNPresenter, Gandalf.IBrimeTor
    {
        Type Gandalf.IGNPresenter.CurrentShownViewModel => Screens.LastOrDefault(s => !(s is Gandalf.ViewModels.DialogViewModel))?.GetType();

        public event EventHandler<Gandalf.ViewModelChangedEventArgs> ShowViewModelCalled;
        public event EventHandler<Gandalf.ViewModelChangedEventArgs> CloseCalled;
        public event EventHandler<Gandalf.ViewModels.RefreshViewModelPresentationHint> RefreshViewModelCalled;

        public void OnDroidBackPressed(Type viewModelToClose) { }

        /// <summary>A page knows whether its view is on screen.</summary>
        protected override void OnShown(IMvxViewModel viewModel)
        {
            if (viewModel is Gandalf.ViewModels.Common.Pages.PageViewModelBase page)
                page.IsOnScreen = true;
            base.OnShown(viewModel);
            ShowViewModelCalled?.Invoke(this, new Gandalf.ViewModelChangedEventArgs(viewModel.GetType()));
        }

        protected override void OnClosed(IMvxViewModel viewModel)
        {
            if (viewModel is Gandalf.ViewModels.Common.Pages.PageViewModelBase page)
                page.IsOnScreen = false;
            CloseCalled?.Invoke(this, new Gandalf.ViewModelChangedEventArgs(viewModel.GetType()));
        }

        /// <summary>
        /// A refresh of a view model that is not on screen binds the screen of its type on top to
        /// it (the consent flow updates its progress dialog this way).
        /// </summary>
        protected override void Present(MvxPresentationHint hint)
        {
            if (hint is Gandalf.ViewModels.RefreshViewModelPresentationHint refresh)
            {
                var shown = Screens.LastOrDefault(s => s.GetType() == refresh.ViewModelToRefresh.GetType());
                if (shown != null && shown != refresh.ViewModelToRefresh)
                    Replace(shown, refresh.ViewModelToRefresh);
                RefreshViewModelCalled?.Invoke(this, refresh);
            }
            var closing = (hint as MvxClosePresentationHint)?.ViewModelToClose;
            var screens = Screens.ToList();
            var index = closing == null ? -1 : screens.IndexOf(closing);
            for (var i = screens.Count - 1; index >= 0 && i > index && (IsPage(closing) && IsPage(screens[i]) || screens[i].GetType().Namespace == closing.GetType().Namespace); i--)
                Close(screens[i]);
            base.Present(hint);
        }

        static bool IsPage(IMvxViewModel viewModel) => viewModel is Gandalf.ViewModels.Common.Pages.PageViewModelBase;
    }
}
