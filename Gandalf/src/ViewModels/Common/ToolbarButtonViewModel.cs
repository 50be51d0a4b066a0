/*
 * Adds toolbar placement to a button: horizontal alignment, icon alignment and a button type.
 * HeaderViewModel uses the Cancel type to find its close button. The file also defines a command
 * that ties a view model to execute and can-execute delegates. ToolbarButtonCommand passes the
 * view model it was built with to both delegates and ignores any command parameter. It rejects
 * null delegates when it is constructed.
 */
using MvvmCross.Core.ViewModels;
using System;
using System.Windows.Input;
using Common;

namespace Gandalf.ViewModels.Common
{
    public class ToolbarButtonViewModel : ButtonViewModel
    {
        /// <summary>
        /// Gets or sets the horizontal alignment.
        /// </summary>
        /// <value>The horizontal alignment.</value>
        public Alignment HorizontalAlignment { get; set; }
        /// <summary>
        /// Cancel marks a header's close button and Navigation its back button; footer bold buttons
        /// use Standard.
        /// </summary>
        public ToolbarButtonType ButtonType { get; set; }

        public Alignment IconHorizontalAlignment { get; set; }
    }

    /// <summary>
    /// Implements both IMvxCommand and ICommand so it can be bound by MvvmCross or used as a plain
    /// ICommand.
    /// </summary>
    public class ToolbarButtonCommand<T> : IMvxCommand, ICommand where T : MvxViewModel
    {
        private readonly Action<T> execute;

        private Func<T, bool> canExecute;

        private T viewModel;

        /// <summary>
        /// Both delegates are checked here so CanExecute and Execute can call them without null
        /// checks; the model itself is not checked and is passed on as given.
        /// </summary>
        public ToolbarButtonCommand(T model, Action<T> execute, Func<T, bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            if (canExecute == null)
            {
                throw new ArgumentNullException("canExecute");
            }

            this.canExecute = canExecute;
            this.execute = execute;
            viewModel = model;
        }

        #region ICommand event handling

        /// <summary>
        /// The ICommand overloads drop the parameter and forward to the parameterless ones, so the
        /// bound parameter never reaches the delegates.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return CanExecute();
        }

        public void Execute(object parameter)
        {
            Execute();
        }

        #region IMvxCommand implementation

        #region ICommand implementation

        public event EventHandler CanExecuteChanged;

        public bool CanExecute()
        {
            return canExecute(viewModel);
        }

        public void Execute()
        {
            execute(viewModel);
        }


        #endregion

        /// <summary>
        /// CanExecuteChanged is raised only from here; callers must invoke this after anything that
        /// canExecute depends on changes, or a bound control keeps its old enabled state.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged.Raise(this);
        }

        #endregion
        #endregion
    }
}
