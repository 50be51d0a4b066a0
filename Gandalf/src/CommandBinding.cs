/*
 * Connects an IMvxCommand to an outside execute event and to a callback that receives whether the
 * command can run. The execute handler given to the public constructor is combined with an
 * internal handler that calls Command.Execute(Argument). Each CanExecuteChanged from the command
 * becomes a callback call with Command.CanExecute(Argument). Setup raises CanExecuteChanged once
 * during construction so the callback gets the starting state. After Dispose the binding detaches
 * from the command, and both handlers throw ObjectDisposedException.
 */
using System;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;

namespace Gandalf
{
    public class CommandBinding : IDisposable
    {
        private EventHandler executeHandler;
        private bool isDisposed = false;
        private const string DisposedMessage = "CommandBinding is disposed and cannot be used";

        /// <summary>
        /// Subscribes to the command before any derived constructor body runs. A derived class
        /// using this constructor must assign CanExecuteChangedAction itself, and until then the
        /// event handler skips the callback.
        /// </summary>
        protected CommandBinding(IMvxCommand command, object argument)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            Command = command;
            Argument = argument;
            Command.CanExecuteChanged += Command_CanExecuteChanged;
        }

        public CommandBinding(IMvxCommand command, object argument, EventHandler executeHandler, Action<bool> canExecuteChangedAction)
            : this(command, argument)
        {
            if (canExecuteChangedAction == null)
                throw new ArgumentNullException("canExecuteChangedAction");

            if (executeHandler == null)
                throw new ArgumentNullException("executeHandler");

            ExecuteHandler = executeHandler;
            CanExecuteChangedAction = canExecuteChangedAction;

            // Must come after CanExecuteChangedAction is assigned; raising the event earlier would
            // meet a null action and the initial state would be dropped.
            Setup();
        }

        protected EventHandler ExecuteHandler
        {
            get
            {
                return executeHandler;
            }
            // The stored delegate is the given handler combined with HandleExecuteEventHandler, so
            // invoking ExecuteHandler runs the caller's handler and then executes the command. The
            // getter returns that combined delegate, not the value that was set.
            set
            {
                if (executeHandler != null)
                {
                    executeHandler -= HandleExecuteEventHandler;
                }

                executeHandler = value;

                if (executeHandler != null)
                {
                    executeHandler += HandleExecuteEventHandler;
                }
            }
        }
        protected Action<bool> CanExecuteChangedAction { get; set; }
        protected object Argument { get; set; }
        protected IMvxCommand Command { get; set; }

        protected void HandleExecuteEventHandler(object sender, EventArgs e)
        {
            if (isDisposed) throw new ObjectDisposedException(DisposedMessage);
            Command.Execute(Argument);
        }

        private void Command_CanExecuteChanged(object sender, EventArgs e)
        {
            if (isDisposed) throw new ObjectDisposedException(DisposedMessage);
            if (CanExecuteChangedAction != null) CanExecuteChangedAction(Command.CanExecute(Argument));
        }

        protected void Setup()
        {
            Command.RaiseCanExecuteChanged();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false (the finalizer path) only the flag is set; the event unsubscription
        /// and the clearing of fields happen only through Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed) return;

            if (disposing)
            {
                Command.CanExecuteChanged -= Command_CanExecuteChanged;
                Command = null;
                executeHandler -= HandleExecuteEventHandler;
                executeHandler = null;
            }

            isDisposed = true;
        }

        ~CommandBinding()
        {
            Dispose(false);
        }
    }

}
