using System;
using System.Threading.Tasks;
using MvvmCross.Core.ViewModels;
using Common;
using Common.ErrorHandling;

namespace Gandalf
{
    /// <summary>
    /// This class can be used to add functionality that is more complex than the MvxCommand class provides. It
    /// includes handling of the 'running' state of the command and automatic disabling of the command
    /// while it executes, and also a method to present errors that occur during a command's execution.
    /// </summary>
    public abstract class AbstractCommand<T> : IMvxCommand
    {
        /// <summary>
        /// While running, CanExecute returns false, which blocks repeated execution.
        /// </summary>
        private bool isRunning;

        protected T Model { get; set; }

        protected bool IsRunning
        {
            get { return isRunning; }
            set
            {
                // Raises CanExecuteChanged only on a real change of state.
                if (value == isRunning) return;
                isRunning = value;
                RaiseCanExecuteChanged();
            }
        }

        protected abstract bool CanExecuteImpl(T model);
        protected abstract void ExecuteImpl(T model);

        /// <summary>
        /// Stores the parameter as Model before asking, so the parameterless overloads use the last
        /// parameter given.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            SetModel(parameter);
            return CanExecute();
        }

        public void Execute(object parameter)
        {
            SetModel(parameter);
            Execute();
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged.Raise(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does not set running itself; subclasses call BeginRunning and StopRunning around their
        /// work.
        /// </summary>
        public void Execute()
        {
            ExecuteImpl(Model);
        }

        public bool CanExecute()
        {
            return !IsRunning && CanExecuteImpl(Model);
        }

        protected virtual void BeginRunning()
        {
            IsRunning = true;
        }

        protected virtual void StopRunning()
        {
            IsRunning = false;
        }

        protected async Task PresentErrorAsync(Exception ex, LogSource source, IMessagePresentingViewModel vm = null)
        {
            // A view model, when given, presents the error itself; otherwise it goes to the shared
            // log manager under the given source.
            if (vm != null)
            {
                await vm.PresentErrorAsync(ex);
                return;
            }
            LogManager lm = await Singleton.Get<LogManager>();
            lm.PresentException(ex, MessageLevel.Error, source);
        }

        private void SetModel(object parameter)
        {
            if (parameter == null)
            {
                Model = default(T);
            }
            else
            {
                // A parameter of the wrong type throws InvalidCastException here.
                Model = (T)parameter;
            }
        }
    }
}
