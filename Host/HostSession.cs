using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Platform.Core;

namespace Host
{
    /// <summary>
    /// The phone's view: one UI thread with its own SynchronizationContext, the main-thread and view
    /// dispatcher of the app, and a stack of the view models shown (dialogs included). Building one
    /// makes it MvxSingleton&lt;IMvxMainThreadDispatcher&gt;.Instance. Typed lines go to Execute.
    /// </summary>
    public partial class HostSession : MvxMainThreadDispatcher, IMvxViewDispatcher, IDisposable
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly List<IMvxViewModel> stack = new List<IMvxViewModel>();
        readonly List<string> messages = new List<string>();
        readonly Thread thread;
        int pending, loading;
        long lastActivity = Stopwatch.GetTimestamp();

        public HostSession()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        /// <summary>The app has settled when nothing was posted or shown for this long...</summary>
        public TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(300);

        /// <summary>...or when this much time has passed.</summary>
        public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(5);

        public bool IsUiThread => Thread.CurrentThread == thread;

        public bool Ended { get; private set; }

        public IReadOnlyList<IMvxViewModel> Screens { get { lock (stack) return stack.ToArray(); } }

        public IMvxViewModel CurrentViewModel { get { lock (stack) return stack.LastOrDefault(); } }

        public Type CurrentShownViewModel => CurrentViewModel?.GetType();

        public void Dispose() => queue.CompleteAdding();

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                Guard(action);
                Interlocked.Decrement(ref pending);
                Touch();
            }
        }

        void Touch() => Interlocked.Exchange(ref lastActivity, Stopwatch.GetTimestamp());

        public void Post(Action action)
        {
            Interlocked.Increment(ref pending);
            Touch();
            try { queue.Add(action); }
            catch (InvalidOperationException) { Interlocked.Decrement(ref pending); }
        }

        /// <summary>Runs the action on the UI thread and waits for it; what it throws is thrown here.</summary>
        public void Invoke(Action action) => Invoke(action, Timeout.InfiniteTimeSpan);

        bool Invoke(Action action, TimeSpan timeout)
        {
            if (IsUiThread)
            {
                action();
                return true;
            }
            Exception error = null;
            var done = new ManualResetEventSlim();
            Post(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            if (!done.Wait(timeout))
                return false;
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return true;
        }

        /// <summary>Waits until nothing was posted or shown for Quiet and nothing is queued, at most MaxWait.</summary>
        public void Settle()
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < MaxWait && !IsUiThread)
            {
                var quiet = Stopwatch.GetElapsedTime(Interlocked.Read(ref lastActivity));
                if (Volatile.Read(ref pending) == 0 && quiet >= Quiet)
                    return;
                Thread.Sleep(10);
            }
        }

        /// <summary>Runs the action on the UI thread, waits for the app to settle, and answers with what happened and the screen.</summary>
        public string Run(Action action)
        {
            try
            {
                if (!Invoke(action, MaxWait))
                    Say("! still running after " + MaxWait.TotalSeconds + " s");
            }
            catch (Exception e)
            {
                Report(e);
            }
            Settle();
            return Render();
        }

        public void Say(string message)
        {
            lock (messages) messages.Add(message);
        }

        public void Report(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                e = e.InnerException;
            var at = e.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            Say("! " + e.GetType().Name + ": " + e.Message + (at == null ? "" : " (" + at + ")"));
        }

        /// <summary>Takes the lines said since the last call.</summary>
        public string TakeMessages()
        {
            lock (messages)
            {
                var text = string.Concat(messages.Select(m => m + Environment.NewLine));
                messages.Clear();
                return text;
            }
        }

        void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Report(e); }
        }

        public override bool RequestMainThreadAction(Action action, bool maskExceptions = true)
        {
            if (!IsUiThread)
                Post(action);
            else if (maskExceptions)
                Guard(action);
            else
                action();
            return true;
        }

        /// <summary>On the UI thread at once, unless a view model is being built (then right after).</summary>
        void View(Action action)
        {
            if (IsUiThread && loading == 0)
                Guard(action);
            else
                Post(action);
        }

        public virtual bool ShowViewModel(MvxViewModelRequest request)
        {
            View(() =>
            {
                IMvxViewModel viewModel;
                loading++;
                try { viewModel = MvxViewModelLoader.LoadViewModel(request); }
                finally { loading--; }
                lock (stack) stack.Add(viewModel);
                Touch();
                Say("== " + viewModel.GetType().Name);
                OnShown(viewModel);
            });
            return true;
        }

        public virtual bool ChangePresentation(MvxPresentationHint hint)
        {
            View(() => Present(hint));
            return true;
        }

        /// <summary>
        /// Closes the hint's view model (MvxClosePresentationHint or any hint with a ViewModelToClose),
        /// then runs the parameterless callbacks the hint carries; a refresh needs nothing; any other
        /// hint is reported and ignored.
        /// </summary>
        protected virtual void Present(MvxPresentationHint hint)
        {
            var properties = hint.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var toClose = (hint as MvxClosePresentationHint)?.ViewModelToClose
                ?? properties.FirstOrDefault(p => p.Name == "ViewModelToClose")?.GetValue(hint) as IMvxViewModel;
            var callbacks = properties.Where(p => typeof(Delegate).IsAssignableFrom(p.PropertyType))
                .Select(p => p.GetValue(hint) as Delegate).Where(d => d != null && d.Method.GetParameters().Length == 0).ToList();
            if (toClose != null)
                Close(toClose);
            foreach (var callback in callbacks)
                callback.DynamicInvoke();
            if (toClose == null && callbacks.Count == 0 && !properties.Any(p => p.Name == "ViewModelToRefresh"))
                Say("~ ignored " + hint.GetType().Name);
        }

        protected bool Close(IMvxViewModel viewModel)
        {
            lock (stack)
            {
                var index = stack.LastIndexOf(viewModel);
                if (index < 0)
                    return false;
                stack.RemoveAt(index);
            }
            Touch();
            Say("-- closed " + viewModel.GetType().Name);
            OnClosed(viewModel);
            // The page's view is destroyed, and with it the view model it disposes.
            (viewModel as IDisposable)?.Dispose();
            return true;
        }

        /// <summary>Shows a view model in place of one on screen (a view bound to another view model).</summary>
        protected void Replace(IMvxViewModel shown, IMvxViewModel viewModel)
        {
            lock (stack)
                stack[stack.IndexOf(shown)] = viewModel;
            Touch();
            Say("== " + viewModel.GetType().Name);
        }

        /// <summary>
        /// What a phone's view does when it appears: it builds the menu and loads the page of the
        /// view model (InitMenu, LoadDataAsync), and of the tabs that the view model holds.
        /// </summary>
        protected virtual void OnShown(IMvxViewModel viewModel)
        {
            Appear(viewModel);
            foreach (var tab in viewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (typeof(IMvxViewModel).IsAssignableFrom(tab.PropertyType) && tab.GetIndexParameters().Length == 0 && tab.GetValue(viewModel) is IMvxViewModel child)
                    Appear(child);
        }

        void Appear(IMvxViewModel viewModel)
        {
            foreach (var name in new[] { "InitMenu", "LoadDataAsync" })
                ReportFault(viewModel.GetType().GetMethod(name, Type.EmptyTypes)?.Invoke(viewModel, null));
        }

        /// <summary>What a called method returns: a task that fails later is reported when it does.</summary>
        void ReportFault(object result)
        {
            if (result is Task task)
                task.ContinueWith(t => Report(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        protected virtual void OnClosed(IMvxViewModel viewModel) { }

        sealed class UiContext : SynchronizationContext
        {
            readonly HostSession session;

            public UiContext(HostSession session) => this.session = session;

            public override void Post(SendOrPostCallback d, object state) => session.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => session.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
