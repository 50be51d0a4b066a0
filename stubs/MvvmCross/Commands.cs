// Stands in for MvvmCross 5's commands (MvvmCross.Core.ViewModels): IMvxCommand, MvxCommand and
// MvxCommand<T>. Execute runs the action only when CanExecute allows it; CanExecuteChanged is raised
// on the calling thread. MvxCommand<T> converts a parameter that is not a T (such as text typed
// into the host) to T.
using System;
using System.Windows.Input;
using MvvmCross.Platform.Platform;

namespace MvvmCross.Core.ViewModels
{
    public interface IMvxCommand : ICommand
    {
        void RaiseCanExecuteChanged();
        void Execute();
        bool CanExecute();
    }

    public abstract class MvxCommandBase
    {
        public bool ShouldAlwaysRaiseCECOnUserInterfaceThread { get; set; } = true;

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class MvxCommand : MvxCommandBase, IMvxCommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public MvxCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute();

        public bool CanExecute() => CanExecute(null);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                execute();
        }

        public void Execute() => Execute(null);
    }

    public class MvxCommand<T> : MvxCommandBase, IMvxCommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        public MvxCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute((T)MvxSimpleValue.ConvertTo(parameter, typeof(T)));

        public bool CanExecute() => CanExecute(null);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                execute((T)MvxSimpleValue.ConvertTo(parameter, typeof(T)));
        }

        public void Execute() => Execute(null);
    }
}
